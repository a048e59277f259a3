/*
 * Wraps a handheld terminal's barcode scanner, keypad and wireless adapter behind one object and
 * turns their notifications into two events. Initialize creates the devices and hooks their
 * handlers, and Terminate releases them. A scan result flows from the reader's ReadNotify through
 * OnReadNotify to BarcodeScanEvent. Keypad state changes update the IsFunc and IsNumLock flags,
 * which the AlphaMode property reads before AlphaPressEvent is raised. Wireless signal changes are
 * only stored, and WLANActive reads them.
 */
using System;
using System.Text;

using Symbol;
using Symbol.Barcode;
using Symbol.Keyboard;
using Symbol.Fusion;
using Symbol.Fusion.WLAN;

namespace PDTDevice {
    #region EventArgs
    public class BarcodeScanArgs : EventArgs {
        private string barcode;
        public BarcodeScanArgs(string Barcode) {
            barcode = Barcode;
        }
        public string Barcode { get { return barcode; } }
    }

    public class AlphaPressArgs : EventArgs {
        private string alpha_mode;
        public AlphaPressArgs(string AlphaMode) {
            alpha_mode = AlphaMode;
        }
        public string AlphaMode { get { return alpha_mode; } }
    }
    #endregion

    public class PDTDevice {
        private Reader Reader;
        private ReaderData ReaderData;
        private KeyPad KeyPad;
        private WLAN WLAN;

        /// <summary>
        /// Starts at POOR rather than NONE, so WLANActive is true once the adapter hook succeeds,
        /// even before any signal change arrives.
        /// </summary>
        private Adapter.SignalQualityRange SignalQuality = Adapter.SignalQualityRange.POOR;

        private bool IsFunc;
        private bool IsNumLock;

        #region Init/Term
        /// <summary>
        /// The return value reflects only the scanner setup. A keypad failure is ignored, and a
        /// wireless failure only sets SignalQuality to NONE. No read is started here, so
        /// WaitBarcodeScan or Decoder must be called before scans arrive.
        /// </summary>
        public Boolean Initialize() {
            Boolean rc = true;

            try {
                Reader = new Reader();
                ReaderData = new ReaderData(ReaderDataTypes.Text, 200);

                Reader.Actions.Enable();

                Reader.Decoders.EnableAll();
                Reader.Decoders.I2OF5.MinimumLength = 0;
                Reader.Decoders.I2OF5.MaximumLength = 50;

                Reader.ReadNotify += new EventHandler(OnReadNotify);
            } catch {
                rc = false;
            }
            try {
                KeyPad = new KeyPad();
                KeyPad.AlphaMode = false;
                KeyPad.SetKeyState(1, 0, true);
                KeyPad.AlphaNotify +=new KeyPad.KeyboardEventHandler(OnAlphaNotify);
                KeyPad.KeyStateNotify += new KeyPad.KeyboardEventHandler(OnKeyStateNotify);
            } catch {
            }
            try {
                WLAN = new WLAN(FusionAccessType.THIN);
                // Only the first adapter is watched. If there is none, the signal is NONE and
                // WLANActive reports false.
                WLAN.Adapters[0].SignalQualityChanged += new Adapter.SignalQualityHandler(OnSignalChanged);
            } catch { 
                SignalQuality = Adapter.SignalQualityRange.NONE;
            }
            return rc;
        }

        /// <summary>
        /// Each device field is nulled after disposal, so a second call does nothing. The scanner's
        /// actions are disabled before the reader is disposed.
        /// </summary>
        public void Terminate() {
            if (WLAN != null) {
                WLAN.Dispose();
                WLAN = null;
            }
            if (KeyPad != null) {
                KeyPad.Dispose();
                KeyPad = null;
            }
            if (Reader != null) {
                Reader.Actions.Disable();
                Reader.Dispose();
                Reader = null;
            }
            if (ReaderData != null) {
                ReaderData.Dispose();
                ReaderData = null;
            }
        }
        #endregion

        #region Property
        /// <summary>
        /// The checks run in priority order: the function flag wins over num lock, which wins over
        /// the keypad's alpha mode. The result is empty when the keypad could not be created.
        /// </summary>
        public string AlphaMode {
            get {
                string am = string.Empty;
                if (KeyPad != null) {
                    if (IsFunc) {
                        am = "F";
                    }
                    else if (IsNumLock) {
                        am = "ГДЕ";
                    }
                    else {
                        am = (KeyPad.AlphaMode) ? "АБВ" : "123";
                    }
                }
                return am;
            }
        }

        public bool WLANActive {
            get {
                return (SignalQuality == Adapter.SignalQualityRange.NONE) ? false : true;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// With a specific list, everything is first set to the opposite state and then each listed
        /// type is set. For example, two names with Enabled true leave only those two decoders on.
        /// ReadNotify is detached during the flush and restart, and a pending read is started again
        /// at the end.
        /// </summary>
        public void Decoder(string Name, bool Enabled) {
            Reader.Actions.Flush();
            Reader.ReadNotify -= OnReadNotify;
            Reader.Actions.Disable();
            Reader.Actions.Enable();
            try {
                // A null Name throws here and is swallowed by the outer catch. The decoders then
                // stay as they were, but the lengths, read and handler below are still reapplied.
                if (Name == "" || Name.ToUpper() == "ALL") {
                    if (Enabled) {
                        Reader.Decoders.EnableAll();
                    }
                    else {
                        Reader.Decoders.DisableAll();
                    }
                }
                else {
                    if (Enabled) {
                        Reader.Decoders.DisableAll();
                    }
                    else {
                        Reader.Decoders.EnableAll();
                    }
                    // Names are matched to DecoderTypes ignoring case and spaces. An unknown name
                    // throws and is skipped; the names after it still apply.
                    foreach (string buf in Name.Split(new Char[] { ',' })) {
                        try {
                            Reader.Decoders.SetEnabled((DecoderTypes)Enum.Parse(typeof(DecoderTypes), buf.Trim(), true), Enabled);
                        } catch {
                        }
                    }
                }
            }
            catch { 
            }
            // These are reapplied after every decoder change, with the same limits as in
            // Initialize.
            Reader.Decoders.I2OF5.MinimumLength = 0;
            Reader.Decoders.I2OF5.MaximumLength = 50;

            Reader.Actions.Read(ReaderData);

            Reader.ReadNotify += new EventHandler(OnReadNotify);
        }

        /// <summary>
        /// Throws if Initialize failed before ReaderData was created. The IsPending check keeps a
        /// second read from being queued on the same buffer.
        /// </summary>
        public void WaitBarcodeScan() {
            if (!ReaderData.IsPending) {
                Reader.Actions.Read(ReaderData);
            }
        }

        public void StopBarcodeScan() {
            if (ReaderData.IsPending) {
                Reader.Actions.CancelRead(ReaderData);
            }
        }
        #endregion

        #region Event
        /// <summary>
        /// Both events are declared with plain EventArgs, so subscribers must cast to
        /// BarcodeScanArgs or AlphaPressArgs to reach the data.
        /// </summary>
        public event EventHandler<EventArgs> BarcodeScanEvent;
        public event EventHandler<EventArgs> AlphaPressEvent;

        /// <summary>
        /// Only SUCCESS results are forwarded, and other results are dropped silently. The read is
        /// not re-armed here, so the caller must call WaitBarcodeScan again to get the next scan.
        /// </summary>
        void OnReadNotify(object sender, EventArgs e) {
            string data = ReaderData.Text;
            Results result = ReaderData.Result;

            if (result == Results.SUCCESS) {
                if (BarcodeScanEvent != null) {
                    BarcodeScanEvent(this, new BarcodeScanArgs(data));
                }
            }
        }

        void OnAlphaNotify(object sender, KeyboardEventArgs e) {
            if (AlphaPressEvent != null) {
                AlphaPressEvent(this, new AlphaPressArgs(AlphaMode));
            }
        }

        void OnKeyStateNotify(object sender, KeyboardEventArgs e) {
            // Bit 128 of the key state sets IsFunc and bit 32 sets IsNumLock. For example, a state
            // of 160 sets both, and AlphaMode then reports the function value.
            IsFunc = ((e.KeyState & 128) == 128) ? true : false;
            IsNumLock = ((e.KeyState & 32) == 32) ? true : false;
            if (AlphaPressEvent != null) {
                AlphaPressEvent(this, new AlphaPressArgs(AlphaMode));
            }
        }

        void OnSignalChanged(object sender, StatusChangeArgs e) {
            SignalQuality = e.SignalQuality;
        }
        #endregion

    }
}
