using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PDTClient;
using Xunit;

// One MainForm, one settings.xml and one scanner at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDTClient.Tests
{
    /// <summary>
    /// The test's own warehouse server on 127.0.0.1: it reads the query as a form, as the warehouse
    /// server does ('+' is a space), records each request and answers NEXT and TIMER with the
    /// replies queued by the test, SET_64 with success, or with an error when the value is not
    /// Base64.
    /// </summary>
    internal sealed class Server : IDisposable
    {
        private HttpListener Listener = new HttpListener();
        public readonly string Url;
        public readonly BlockingCollection<string> Requests = new BlockingCollection<string>();
        public readonly BlockingCollection<string> Replies = new BlockingCollection<string>();
        public readonly HashSet<string> Terminals = new HashSet<string>();

        public Server()
        {
            TcpListener Probe = new TcpListener(IPAddress.Loopback, 0);
            Probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)Probe.LocalEndpoint).Port;
            Probe.Stop();
            Listener.Prefixes.Add(Url + "/");
            Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static string Step(params string[] Directives)
        {
            return Fail(0) + string.Join("\v", Directives);
        }

        public static string Fail(int Code)
        {
            return "PDT\vRESULT\t" + Code + "\f";
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext Context;
                try { Context = Listener.GetContext(); }
                catch { return; }
                Dictionary<string, string> Query = Context.Request.RawUrl.Split('?')[1].Split('&')
                    .Select(p => p.Split(new[] { '=' }, 2))
                    .ToDictionary(p => p[0], p => WebUtility.UrlDecode(p[1]).Trim('"'));
                lock (Terminals) Terminals.Add(Query["Terminal"]);
                string Reply = Step();
                if (Query["Method"] == "SET_64")
                    try { Requests.Add(Query["Name"] + "=" + Encoding.UTF8.GetString(Convert.FromBase64String(Query["Value"]))); }
                    catch (FormatException) { Requests.Add(Query["Name"] + " rejected"); Reply = Fail(-1); }
                else
                {
                    Requests.Add(Query["Method"] + " " + Query["Marker"]);
                    Replies.TryTake(out Reply, 20000);
                }
                byte[] Bytes = Encoding.UTF8.GetBytes(Reply ?? Step());
                try { Context.Response.OutputStream.Write(Bytes, 0, Bytes.Length); Context.Response.Close(); }
                catch { }
            }
        }

        /// <summary>
        /// The next request that starts with Prefix, as "NEXT 3" or "NAME=value"; null when none
        /// comes.
        /// </summary>
        public string Next(string Prefix = "")
        {
            string Request;
            while (Requests.TryTake(out Request, 10000) && !Request.StartsWith(Prefix)) { }
            return Request;
        }

        public void Dispose()
        {
            Listener.Close();
        }
    }

    /// <summary>
    /// The client as a user starts it: MainForm on its own UI thread, with settings.xml beside
    /// PDTClient.exe pointing at the test's server, the device library over the SDK stand-in, and
    /// the stand-in scanner reading the lines given to Scan.
    /// </summary>
    internal sealed class Terminal : IDisposable
    {
        private static readonly BlockingCollection<string> ScanLines = new BlockingCollection<string>();
        public static readonly string Settings = Path.Combine(Path.GetDirectoryName(new Uri(typeof(MainForm).Assembly.CodeBase).LocalPath), "settings.xml");
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        public readonly Server Server = new Server();
        public MainForm Form;
        public Thread UI;
        private string Shipped = File.ReadAllText(Settings);

        private class ScanReader : TextReader
        {
            public override string ReadLine() { return ScanLines.Take(); }
        }

        static Terminal()
        {
            Console.SetIn(new ScanReader());
        }

        /// <summary>
        /// The settings' elements; {0} stands for the server's url.
        /// </summary>
        public const string Standard = "<Device dll=\"PDTDevice.SM\"/><Provider dll=\"PDTProvider\" url=\"{0}\"/>";

        public Terminal(string Elements = Standard, bool Loads = true)
        {
            File.WriteAllText(Settings, "<settings>" + string.Format(Elements, Server.Url) +
                "<Timeouts><Timeout name=\"Response\" value=\"5\"/></Timeouts></settings>");
            ManualResetEvent Loaded = new ManualResetEvent(!Loads);
            UI = new Thread(() =>
            {
                Form = new MainForm();
                Form.Load += (s, e) => Loaded.Set();
                Application.Run(Form);
            });
            UI.Start();
            Loaded.WaitOne(20000);
            while (Form == null) Thread.Sleep(10);
        }

        public static void Scan(string Barcode)
        {
            ScanLines.Add(Barcode);
        }

        public static object Field(object Owner, string Name)
        {
            return Owner.GetType().GetField(Name, Private).GetValue(Owner);
        }

        public static void Field(object Owner, string Name, object Value)
        {
            Owner.GetType().GetField(Name, Private).SetValue(Owner, Value);
        }

        public object Call(object Owner, string Name, params object[] Args)
        {
            return Form.Invoke(new Func<object>(() => Owner.GetType().GetMethod(Name, Private).Invoke(Owner, Args)));
        }

        public PDTHandler Handler { get { return (PDTHandler)Field(Form, "PDTHandler"); } }

        public List<PDTField> Screen { get { return ((PDTScreen)Field(Handler, "PDTScreen")).Cast<PDTField>().ToList(); } }

        public string Text(int Y)
        {
            return string.Join(" ", Screen.Where(f => f.Y == Y).OrderBy(f => f.X).Select(f => f.Text));
        }

        /// <summary>
        /// Queues the step and waits until the client waits for input on it.
        /// </summary>
        public void Show(params string[] Directives)
        {
            Server.Replies.Add(Server.Step(Directives));
            WaitInput();
        }

        public void WaitInput()
        {
            Until(() => (InputMode)Field(Handler, "InputMode") != InputMode.None);
        }

        public static void Until(Func<bool> Condition)
        {
            for (int i = 0; i < 200 && !Condition(); i++)
                Thread.Sleep(50);
        }

        public void Press(params Keys[] Keys)
        {
            foreach (Keys Key in Keys)
                Call(Form, "MainForm_KeyDown", Form, new KeyEventArgs(Key));
        }

        public void Type(string Text)
        {
            foreach (char Char in Text)
                Call(Form, "MainForm_KeyPress", Form, new KeyPressEventArgs(Char));
        }

        public bool Closed()
        {
            return UI.Join(10000);
        }

        public void Dispose()
        {
            try { Form.Invoke(new Action(Form.Close)); }
            catch { }
            UI.Join(10000);
            Server.Dispose();
            File.WriteAllText(Settings, Shipped);
        }
    }
}
