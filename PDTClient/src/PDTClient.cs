/*
 * Loads a provider assembly by name at run time and drives it only through reflection, so this
 * client needs no compile-time reference to it. PDTProvider.Open resolves the provider's mode enum
 * fields, its Execute, Read and SetVariable methods and its error properties, then constructs the
 * provider instance. The other members forward calls to that cached instance, so Open must have
 * succeeded first. A local mode enum is mapped onto the provider's own enum values.
 */
namespace PDTClient
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;

    [Flags]
    public enum InputMode { None = 0, Scan = 1, Edit = 2, Menu = 4 }
    public delegate void DrawTipHandler(out string Text, out Font Font, out Brush BackColor, out Brush ForeColor, out bool GoOut);
    internal enum ExecuteModes { Root, Next, Retry, Stable, Timer }

    internal class PDTProvider
    {
        private string ProviderName;
        private string DllVersion;
        private object pdtProvider;
        private FieldInfo fRoot;
        private FieldInfo fNext;
        private FieldInfo fRetry;
        private FieldInfo fStable;
        private FieldInfo fTimer;

        private MethodInfo mExecute;
        private MethodInfo mRead;
        private MethodInfo mSetVariable;

        private PropertyInfo pErrCode;
        private PropertyInfo pErrMessage;

        public PDTProvider(string ProviderName)
        {
            this.ProviderName = ProviderName;
        }

        public bool Open(string PDTId, string URL, int Timeout)
        {
            bool rc = true;

            // Any exception, such as a missing assembly or a missing type causing a null
            // dereference, makes Open return false.
            try
            {
                Assembly a = Assembly.Load(ProviderName);
                DllVersion = a.GetName().Version.ToString();

                Type t0 = a.GetType("PDTProvider.ExecuteModes");
                fRoot = t0.GetField("Root");
                fNext = t0.GetField("Next");
                fRetry = t0.GetField("Retry");
                fStable = t0.GetField("Stable");
                fTimer = t0.GetField("Timer");
                // When the provider defines no Timer mode, Timer falls back to the Retry value.
                if (fTimer == null) fTimer = fRetry;

                // A missing member only clears rc; Open keeps going and still tries to construct
                // the instance.
                if (fRoot == null || fNext == null || fRetry == null || fStable == null) rc = false;

                Type t1 = a.GetType("PDTProvider.PDTProvider");
                mExecute = t1.GetMethod("Execute", new Type[] { t0 });
                // "System.String&" is the by-reference string type, matching out or ref string
                // parameters.
                mRead = t1.GetMethod("Read", new Type[] { Type.GetType("System.String&"), Type.GetType("System.String&") });
                mSetVariable = t1.GetMethod("SetVariable", new Type[] { typeof(string), typeof(string) });

                if (mExecute == null || mRead == null || mSetVariable == null) rc = false;

                pErrCode = t1.GetProperty("ErrorCode", typeof(string));
                pErrMessage = t1.GetProperty("ErrorMessage", typeof(string));

                if (pErrCode == null || pErrMessage == null) rc = false;

                // The provider must expose a constructor taking id, URL and timeout in that order.
                ConstructorInfo ci = t1.GetConstructor(new Type[] { typeof(string), typeof(string), typeof(int) });
                this.pdtProvider = ci.Invoke(new object[] { PDTId, URL, Timeout });

                if (pdtProvider == null) rc = false;
            }
            catch { rc = false; }

            return rc;
        }

        /// <summary>
        /// Translates the local mode into the provider's enum value by reading its static field; a
        /// value outside the switch passes null.
        /// </summary>
        public bool Execute(ExecuteModes Modes)
        {
            object obj = null;
            switch (Modes)
            {
                case ExecuteModes.Root: obj = fRoot.GetValue(null); break;
                case ExecuteModes.Next: obj = fNext.GetValue(null); break;
                case ExecuteModes.Timer: obj = fTimer.GetValue(null); break;
                case ExecuteModes.Retry: obj = fRetry.GetValue(null); break;
                case ExecuteModes.Stable: obj = fStable.GetValue(null); break;
            }

            return (bool)mExecute.Invoke(pdtProvider, new object[] { obj });
        }

        public bool Read(out string Name, out string Value)
        {
            // Both slots start null; Invoke writes the out values back into this array, so they
            // are read after the call.
            object[] pars = new object[2];

            bool rc = (bool)mRead.Invoke(pdtProvider, pars);

            Name = (string)pars[0];
            Value = (string)pars[1];

            return rc;
        }

        public bool SetVariable(string Name, string Value)
        {
            return (bool)mSetVariable.Invoke(pdtProvider, new object[] { Name, Value });
        }

        public string Version { get { return DllVersion; } }
        /// <summary>
        /// Error values are fetched from the live instance on every access, reflecting its latest
        /// call.
        /// </summary>
        public string ErrorCode { get { return (string)pErrCode.GetValue(pdtProvider, null); } }
        public string ErrorMessage { get { return (string)pErrMessage.GetValue(pdtProvider, null); } }
    }
}
