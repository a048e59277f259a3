// Stand-in for the handheld's scanner, keypad and WLAN SDK, which no registry serves (a device,
// not rebuilt). It holds only what PDTDevice/src/Device.SM.cs calls. The scanner reads the
// process's standard input: each line is one scanned barcode.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Symbol {
    public enum Results { SUCCESS, CANCELED }
}

namespace Symbol.Barcode {
    public enum ReaderDataTypes { Text }

    public enum DecoderTypes {
        UPCA, UPCE0, UPCE1, EAN8, EAN13, CODE39, CODE93, CODE128, CODABAR, I2OF5, D2OF5, MSI,
        PDF417, DATAMATRIX, QRCODE
    }

    /// <summary>
    /// One read's buffer: pending from Read until a barcode or a cancel completes it.
    /// </summary>
    public class ReaderData : IDisposable {
        private int Size;
        public ReaderData(ReaderDataTypes Type, int Size) {
            this.Size = Size;
        }
        public string Text { get; private set; }
        public Symbol.Results Result { get; private set; }
        public bool IsPending { get; internal set; }

        internal void Complete(Symbol.Results Result, string Text) {
            this.Result = Result;
            this.Text = Text.Length > Size ? Text.Substring(0, Size) : Text;
            IsPending = false;
        }
        public void Dispose() {
        }
    }

    public class Reader : IDisposable {
        // One scanner per terminal: the read armed last is the one a line completes.
        internal static readonly object Lock = new object();
        internal static Reader Armed;
        private static Thread Scanner;

        internal ReaderData Pending;
        internal bool Enabled;
        public ReaderActions Actions;
        public ReaderDecoders Decoders;
        public event EventHandler ReadNotify;

        public Reader() {
            Actions = new ReaderActions(this);
            Decoders = new ReaderDecoders();
            lock (Lock) if (Scanner == null) {
                Scanner = new Thread(Scan);
                Scanner.IsBackground = true;
                Scanner.Start();
            }
        }

        /// <summary>
        /// A line completes the pending read and raises ReadNotify; with no read armed it is
        /// dropped.
        /// </summary>
        private static void Scan() {
            string line;
            while ((line = Console.In.ReadLine()) != null) {
                Reader reader;
                lock (Lock) {
                    reader = Armed;
                    if (reader == null) continue;
                    reader.Pending.Complete(Symbol.Results.SUCCESS, line);
                    reader.Pending = null;
                    Armed = null;
                }
                EventHandler handler = reader.ReadNotify;
                if (handler != null) handler(reader, EventArgs.Empty);
            }
        }

        internal void Cancel() {
            lock (Lock) if (Pending != null) {
                Pending.Complete(Symbol.Results.CANCELED, string.Empty);
                Pending = null;
                if (Armed == this) Armed = null;
            }
        }

        public void Dispose() {
            Cancel();
        }
    }

    public class ReaderActions {
        private Reader Reader;
        internal ReaderActions(Reader Reader) {
            this.Reader = Reader;
        }
        public void Enable() {
            Reader.Enabled = true;
        }
        public void Disable() {
            Reader.Cancel();
            Reader.Enabled = false;
        }
        public void Flush() {
            Reader.Cancel();
        }
        public void Read(ReaderData Data) {
            lock (Reader.Lock) if (Reader.Enabled) {
                if (Reader.Armed != null && Reader.Armed != Reader) Reader.Armed.Cancel();
                Reader.Pending = Data;
                Data.IsPending = true;
                Reader.Armed = Reader;
            }
        }
        public void CancelRead(ReaderData Data) {
            if (Reader.Pending == Data) Reader.Cancel();
        }
    }

    public class ReaderDecoders {
        private HashSet<DecoderTypes> Enabled = new HashSet<DecoderTypes>();
        public I2OF5Decoder I2OF5 = new I2OF5Decoder();

        public void EnableAll() {
            Enabled.UnionWith((DecoderTypes[])Enum.GetValues(typeof(DecoderTypes)));
        }
        public void DisableAll() {
            Enabled.Clear();
        }
        public void SetEnabled(DecoderTypes Decoder, bool Enable) {
            if (Enable) Enabled.Add(Decoder);
            else Enabled.Remove(Decoder);
        }
    }

    public class I2OF5Decoder {
        public int MinimumLength;
        public int MaximumLength;
    }
}

namespace Symbol.Keyboard {
    public class KeyboardEventArgs : EventArgs {
        public KeyboardEventArgs(int KeyState) {
            this.KeyState = KeyState;
        }
        public int KeyState { get; private set; }
    }

    /// <summary>
    /// There are no hardware keys here: the keypad keeps the state it is given and reports each
    /// change.
    /// </summary>
    public class KeyPad : IDisposable {
        public delegate void KeyboardEventHandler(object sender, KeyboardEventArgs e);
        public event KeyboardEventHandler AlphaNotify;
        public event KeyboardEventHandler KeyStateNotify;

        private bool alphaMode;
        private int keyState;

        public bool AlphaMode {
            get { return alphaMode; }
            set {
                alphaMode = value;
                if (AlphaNotify != null) AlphaNotify(this, new KeyboardEventArgs(keyState));
            }
        }

        /// <summary>
        /// Sets the bits of Set, clears those of Clear, and reports the new state when Notify is
        /// true.
        /// </summary>
        public void SetKeyState(int Set, int Clear, bool Notify) {
            keyState = (keyState & ~Clear) | Set;
            if (Notify && KeyStateNotify != null) KeyStateNotify(this, new KeyboardEventArgs(keyState));
        }

        public void Dispose() {
        }
    }
}

namespace Symbol.Fusion {
    public enum FusionAccessType { THIN }
}

namespace Symbol.Fusion.WLAN {
    public class StatusChangeArgs : EventArgs {
        public Adapter.SignalQualityRange SignalQuality { get; private set; }
    }

    /// <summary>
    /// This machine has no radio to watch, so SignalQualityChanged never fires.
    /// </summary>
    public class Adapter {
        public enum SignalQualityRange { NONE, POOR, FAIR, GOOD, VERYGOOD, EXCELLENT }
        public delegate void SignalQualityHandler(object sender, StatusChangeArgs e);
#pragma warning disable 67
        public event SignalQualityHandler SignalQualityChanged;
#pragma warning restore 67
    }

    public class WLAN : IDisposable {
        public Adapter[] Adapters = new Adapter[] { new Adapter() };
        public WLAN(FusionAccessType Access) {
        }
        public void Dispose() {
        }
    }
}
