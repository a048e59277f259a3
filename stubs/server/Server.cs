// Stand-in for the warehouse server that drives the terminals (not rebuilt): it answers
// PDTProvider's Execute.ashx requests with the steps of a plain text script.
//   mono PDTServer.exe http://127.0.0.1:8085/ script.txt
// A script is steps in order, each headed by a line [name], then one NAME<TAB>VALUE directive a
// line; {VAR} in a value is replaced by the last value set for VAR. A step whose directive is
// ERROR<TAB>code is answered with that error code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace PDTServer
{
    class Step
    {
        public string Name;
        public List<string[]> Directives = new List<string[]>();
    }

    static class Program
    {
        static List<Step> Steps = new List<Step>();
        static Dictionary<string, string> Variables = new Dictionary<string, string>();
        static int Served;
        static string LastSet = string.Empty;

        static void Main(string[] args)
        {
            foreach (string line in File.ReadAllLines(args[1], Encoding.UTF8))
            {
                if (line.StartsWith("["))
                    Steps.Add(new Step { Name = line.Trim('[', ']') });
                else if (line.Length > 0)
                    Steps[Steps.Count - 1].Directives.Add(line.Split(new char[] { '\t' }, 2));
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("listening on {0}, {1} steps", args[0], Steps.Count);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                byte[] reply = Encoding.UTF8.GetBytes(Answer(Query(context.Request.RawUrl)));
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The values arrive in double quotes and are read as a form, as the warehouse server reads
        /// them: a '+' is a space.
        /// </summary>
        static Dictionary<string, string> Query(string url)
        {
            Dictionary<string, string> query = new Dictionary<string, string>();
            int start = url.IndexOf('?');
            if (start >= 0)
                foreach (string pair in url.Substring(start + 1).Split('&'))
                {
                    string[] item = pair.Split(new char[] { '=' }, 2);
                    query[item[0]] = item.Length > 1 ? WebUtility.UrlDecode(item[1]).Trim('"') : string.Empty;
                }
            return query;
        }

        static string Get(Dictionary<string, string> query, string name)
        {
            string value;
            return query.TryGetValue(name, out value) ? value : string.Empty;
        }

        static string Answer(Dictionary<string, string> query)
        {
            string method = Get(query, "Method"), marker = Get(query, "Marker");
            string line = string.Format("{0} {1} {2}", Get(query, "Terminal"), marker, method);
            Step step = null;
            switch (method)
            {
                case "SET_64":
                    // An empty answer arrives as NUL and is kept as nothing.
                    LastSet = Encoding.UTF8.GetString(Convert.FromBase64String(Get(query, "Value"))).Replace("\0", "");
                    Variables[Get(query, "Name")] = LastSet;
                    line += string.Format(" {0}={1}", Get(query, "Name"), LastSet);
                    break;
                case "TIMER":
                    step = Steps[Served];
                    break;
                case "NEXT":
                    int named = Steps.FindIndex(s => s.Name == LastSet);
                    if (marker == "" || marker == "0") Served = 0;
                    else if (named >= 0) Served = named;
                    else Served = (Served + 1) % Steps.Count;
                    LastSet = string.Empty;
                    step = Steps[Served];
                    break;
            }
            string code = "0";
            StringBuilder directives = new StringBuilder();
            if (step != null)
            {
                line += " [" + step.Name + "]";
                foreach (string[] directive in step.Directives)
                {
                    string value = directive.Length > 1 ? directive[1] : string.Empty;
                    foreach (KeyValuePair<string, string> variable in Variables)
                        value = value.Replace("{" + variable.Key + "}", variable.Value);
                    if (directive[0] == "ERROR")
                    {
                        code = value;
                        directives.Length = 0;
                        break;
                    }
                    directives.Append(directive[0]).Append('\t').Append(value).Append('\v');
                }
            }
            Console.WriteLine(line + (code != "0" ? " error " + code : ""));
            // First section: a header record, then the record whose second field is the error code.
            return "PDT\t" + method + "\vRESULT\t" + code + "\f" + directives;
        }
    }
}
