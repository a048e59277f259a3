/*
 * Client for a remote terminal service reached over HTTP GET through an Execute.ashx endpoint.
 * Execute sends a NEXT or TIMER request and, on success, keeps the tag list from the reply for
 * Read to walk one entry at a time. SetVariable sends a single name/value pair. Both requests
 * share the Marker counter, and both turn a numeric error code or a transport failure into the
 * ErrorCode and ErrorMessage properties.
 */
using System;
using System.Text;
using System.Net;
using System.IO;

namespace PDTProvider
{
    /// <summary>
    /// Retry sends no request. Root, Next, Timer and Stable differ in the Marker and Method values
    /// they send.
    /// </summary>
    public enum ExecuteModes
    {
        Root,
        Next,
        Retry,
        Stable,
        Timer
    }

    public class PDTProvider
    {
        /// <summary>
        /// Placeholders are base URL, terminal id, marker, method, and the wait time taken from
        /// Timeout. Each value goes between quote characters.
        /// </summary>
        private const string GetUri = "{0}/Execute.ashx?Terminal=\"{1}\"&Marker=\"{2}\"&Method=\"{3}\"&Wait=\"{4}\"";
        private const string SetUri_64 = "{0}/Execute.ashx?Terminal=\"{1}\"&Marker=\"{2}\"&Method=\"SET_64\"&Name=\"{3}\"&Value=\"{4}\"&Wait=\"{5}\"";

        private string PDTId = String.Empty;
        private string URL = String.Empty;
        private int Timeout;
        /// <summary>
        /// Shared counter, pre-incremented by Next, Timer and SetVariable, so consecutive calls
        /// send 1, 2, 3 and so on. Root and Stable never change it.
        /// </summary>
        private int Marker;

        /// <summary>
        /// Index of the next entry in Tags for Read to return. Execute resets it to 0.
        /// </summary>
        private int iTag;
        /// <summary>
        /// Entries from the reply's second section, each a tab-separated name and value. It is
        /// replaced only after a reply with error code 0.
        /// </summary>
        private string[] Tags;

        private string errorCode;
        private string errorMessage;

        /// <summary>
        /// Timeout is in seconds. It is sent as the Wait value and also, times 1000, used as the
        /// request timeout in milliseconds.
        /// </summary>
        public PDTProvider(string PDTId, string URL, int Timeout)
        {
            this.PDTId = PDTId;
            this.URL = URL;
            this.Timeout = Timeout;
        }

        /// <summary>
        /// Returns true only when a reply arrives and its error code is 0. On any failure the
        /// previous Tags stay in place, and ErrorCode and ErrorMessage describe the failure.
        /// </summary>
        public bool Execute(ExecuteModes Modes)
        {
            // Rewinds Read to the first tag of the last successful reply without contacting the
            // server.
            if (Modes == ExecuteModes.Retry)
            {
                iTag = 0;
                return true;
            }

            String sMarker = String.Empty;
            String sMethod = String.Empty;

            switch (Modes)
            {
                case ExecuteModes.Root: sMarker = ""; sMethod = "NEXT"; break;
                case ExecuteModes.Next: sMarker = (++Marker).ToString(); sMethod = "NEXT"; break;
                case ExecuteModes.Timer: sMarker = (++Marker).ToString(); sMethod = "TIMER"; break;
                // Stable always sends marker "0" rather than a new counter value.
                case ExecuteModes.Stable: sMarker = "0"; sMethod = "NEXT"; break;
            }

            bool Result = false;

            WebRequest myRequest = null;
            WebResponse myResponse = null;
            Stream dataStream = null;
            StreamReader sr = null;

            try
            {
                myRequest = WebRequest.Create(String.Format(GetUri, URL, PDTId, sMarker, sMethod, Timeout));
                myRequest.Credentials = CredentialCache.DefaultCredentials;
                myRequest.Method = "GET";
                // With Timeout 30 the request waits up to 30000 ms.
                myRequest.Timeout = Timeout * 1000;
                myResponse = myRequest.GetResponse();
                dataStream = myResponse.GetResponseStream();
                sr = new StreamReader(dataStream, Encoding.UTF8);
                string Response = sr.ReadToEnd();
                // The reply splits into sections on '\f'. In the first section, the second '\v'
                // field holds tab-separated values, and the second of these is the integer error
                // code. A reply with too few parts throws and ends up in the general catch.
                String[] Sections = Response.Split('\f');
                String[] Sect1 = Sections[0].Split('\v');
                String[] Data = Sect1[1].Split('\t');
                int EC = Convert.ToInt32(Data[1]);
                SetError(EC);
                if (EC == 0)
                {
                    iTag = 0;
                    Tags = Sections[1].Split('\v');
                    Result = true;
                }
            }
            catch (System.Net.WebException ex)
            {
                // Only a timeout status maps to A3. Every other WebException status maps to A1.
                if (ex.Status == System.Net.WebExceptionStatus.Timeout)
                {
                    errorCode = "A3";
                    errorMessage = "Ошибка ожидания ответа";
                }
                else
                {
                    errorCode = "A1";
                    errorMessage = "Ошибка связи";
                }
            }
            catch
            {
                // Also covers parse failures such as a missing section or a non-numeric code.
                errorCode = "---";
                errorMessage = "Неизвестная ошибка связи";
            }
            finally
            {
                // The reader, the stream and then the response are closed, whether the call
                // succeeded or failed.
                if (sr != null) sr.Close();
                if (dataStream != null) dataStream.Close();
                if (myResponse != null) myResponse.Close();
            }

            return Result;
        }

        /// <summary>
        /// Returns one tag per call. Reading stops at the first entry whose name is empty or once
        /// the list is exhausted. For example, "Code\t42" gives Name "Code" and Value "42".
        /// </summary>
        public bool Read(out string Name, out string Value)
        {
            Name = String.Empty;
            Value = String.Empty;

            if (iTag < Tags.Length)
            {
                // An entry without a tab yields a name and an empty value.
                String[] Item = Tags[iTag++].Split('\t');
                if (Item.Length > 0) Name = Item[0];
                if (Item.Length > 1) Value = Item[1];
            }

            if (Name.Length != 0) return true;
            return false;
        }

        public bool SetVariable(string Name, string Value)
        {
            bool Result = false;

            // Uses the same counter as Execute, so a SetVariable call shifts the marker that the
            // next Next or Timer request sends.
            String sMarker = (++Marker).ToString();

            WebRequest myRequest = null;
            WebResponse myResponse = null;
            Stream dataStream = null;
            StreamReader sr = null;

            // The value is sent as Base64 of its UTF-8 bytes to match the SET_64 method, escaped so
            // that '+' and '/' reach the server unchanged. The name goes into the query string as
            // it is.
            byte[] buffer = Encoding.UTF8.GetBytes(Value);
            Value = Uri.EscapeDataString(Convert.ToBase64String(buffer));

            try
            {
                myRequest = WebRequest.Create(String.Format(SetUri_64, URL, PDTId, sMarker, Name, Value, Timeout));
                myRequest.Credentials = CredentialCache.DefaultCredentials;
                myRequest.Method = "GET";
                myRequest.Timeout = Timeout * 1000;
                myResponse = myRequest.GetResponse();
                dataStream = myResponse.GetResponseStream();
                sr = new StreamReader(dataStream, Encoding.UTF8);
                string Response = sr.ReadToEnd();
                String[] Sections = Response.Split('\f');
                String[] Sect1 = Sections[0].Split('\v');
                String[] Data = Sect1[1].Split('\t');
                int EC = Convert.ToInt32(Data[1]);
                SetError(EC);
                if (EC == 0)
                {
                    Result = true;
                }
            }
            catch (System.Net.WebException ex)
            {
                if (ex.Status == System.Net.WebExceptionStatus.Timeout)
                {
                    errorCode = "A3";
                    errorMessage = "Ошибка ожидания ответа";
                }
                else
                {
                    errorCode = "A1";
                    errorMessage = "Ошибка связи";
                }
            }
            catch
            {
                errorCode = "---";
                errorMessage = "Неизвестная ошибка связи";
            }
            finally
            {
                if (sr != null) sr.Close();
                if (dataStream != null) dataStream.Close();
                if (myResponse != null) myResponse.Close();
            }

            return Result;
        }

        public String ErrorCode { get { return errorCode; } }

        public String ErrorMessage { get { return errorMessage; } }

        /// <summary>
        /// Maps the server's integer code to a code and message. Code 0 clears both values.
        /// </summary>
        private void SetError(int iErrorCode)
        {
            switch (iErrorCode)
            {
                case +0: errorCode = ""; errorMessage = ""; break;
                case -1: errorCode = "B1"; errorMessage = "Ошибка выполнения"; break;
                case -2: errorCode = "A2"; errorMessage = "Ошибка связи"; break;
                case -3: errorCode = "B2"; errorMessage = "Ошибка выполнения"; break;
                case -4: errorCode = "B3"; errorMessage = "Ошибка ожидания выполнения"; break;
                case -5: errorCode = "B4"; errorMessage = "Ошибка выполнения"; break;
                // Any code not listed above becomes "E" followed by the code minus one. For
                // example, 5 gives "E4" and -10 gives "E-11".
                default: errorCode = "E" + (iErrorCode - 1).ToString(); errorMessage = "Ошибка выполнения"; break;
            }
        }
    }
}
