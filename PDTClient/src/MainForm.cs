/*
 * Runs the full-screen terminal window. MainForm_Load reads settings.xml, then creates the device
 * module, the provider connection and the handler that draws screens and takes input. Key presses
 * go to the device and then to the handler, and the device's barcode scans are passed on to the
 * handler. The form keeps its own battery, input-mode and WiFi indicators as tips drawn over the
 * handler's output, all painted into one off-screen bitmap that is then copied to the window.
 * Holding a press in the screen's centre reveals an info panel and an exit button, and closing the
 * form stops and releases whatever Load created.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PDTClient
{
    public class MainForm : Form
    {
        private IContainer components;

        // Methods
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Win32 call used in Load to size the form; indices 0 and 1 return the screen width and
        /// height.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("coredll.dll", EntryPoint = "GetSystemMetrics")]
        private static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// Shell call that switches the window's full-screen state; Load and Closed pass opposite
        /// flag pairs.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("aygshell.dll", EntryPoint = "SHFullScreen")]
        private static extern bool SHFullScreen(IntPtr hwndRequester, uint dwState);

        /// <summary>
        /// Builds the controls: the info panel and exit button start hidden, the power and close
        /// timers tick every 5000 ms and the network timer every 1000 ms. KeyPreview lets the
        /// form's key handlers see keys before any child control. The sizes (234 wide, button at y
        /// 296) fit the 240 by 320 design client area until Load resizes the form.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager manager = new ComponentResourceManager(typeof(MainForm));
            this.btnClose = new Button();
            this.PowerTimer = new Timer();
            this.CloseTimer = new Timer();
            this.pnlInfo = new Panel();
            this.lblVer = new Label();
            this.lblIP = new Label();
            this.lblID = new Label();
            this.LANTimer = new Timer();
            this.pnlInfo.SuspendLayout();
            base.SuspendLayout();
            this.btnClose.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.btnClose.Font = new Font("Tahoma", 8f, FontStyle.Bold);
            this.btnClose.Location = new Point(3, 0x128);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(0xea, 0x15);
            this.btnClose.TabIndex = 0;
            this.btnClose.TabStop = false;
            this.btnClose.Text = "выход";
            this.btnClose.Visible = false;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            this.PowerTimer.Interval = 0x1388;
            this.PowerTimer.Tick += new EventHandler(this.PowerTimer_Tick);
            this.CloseTimer.Interval = 0x1388;
            this.CloseTimer.Tick += new EventHandler(this.CloseTimer_Tick);
            this.pnlInfo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.pnlInfo.BackColor = Color.PowderBlue;
            this.pnlInfo.Controls.Add(this.lblVer);
            this.pnlInfo.Controls.Add(this.lblIP);
            this.pnlInfo.Controls.Add(this.lblID);
            this.pnlInfo.Location = new Point(3, 3);
            this.pnlInfo.Name = "pnlInfo";
            this.pnlInfo.Size = new Size(0xea, 0x48);
            this.pnlInfo.Visible = false;
            this.lblVer.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lblVer.BackColor = Color.PowderBlue;
            this.lblVer.Font = new Font("Tahoma", 12f, FontStyle.Bold);
            this.lblVer.Location = new Point(0, 3);
            this.lblVer.Name = "lblVer";
            this.lblVer.Size = new Size(0xea, 20);
            this.lblVer.Text = "1.0.0000.0";
            this.lblVer.TextAlign = ContentAlignment.TopCenter;
            this.lblIP.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lblIP.BackColor = Color.PowderBlue;
            this.lblIP.Font = new Font("Tahoma", 12f, FontStyle.Bold);
            this.lblIP.Location = new Point(0, 0x31);
            this.lblIP.Name = "lblIP";
            this.lblIP.Size = new Size(0xea, 20);
            this.lblIP.Text = "0.0.0.0";
            this.lblIP.TextAlign = ContentAlignment.TopCenter;
            this.lblID.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lblID.BackColor = Color.PowderBlue;
            this.lblID.Font = new Font("Tahoma", 12f, FontStyle.Bold);
            this.lblID.Location = new Point(0, 0x1a);
            this.lblID.Name = "lblID";
            this.lblID.Size = new Size(0xea, 20);
            this.lblID.Text = "00000000-00000000";
            this.lblID.TextAlign = ContentAlignment.TopCenter;
            this.LANTimer.Interval = 0x3e8;
            this.LANTimer.Tick += new EventHandler(this.LANTimer_Tick);
            base.AutoScaleDimensions = new SizeF(96f, 96f);
            base.AutoScaleMode = AutoScaleMode.Dpi;
            base.AutoScroll = true;
            this.BackColor = SystemColors.Window;
            base.ClientSize = new Size(240, 320);
            base.ControlBox = false;
            base.Controls.Add(this.pnlInfo);
            base.Controls.Add(this.btnClose);
            this.Font = new Font("Tahoma", 8f, FontStyle.Regular);
            base.FormBorderStyle = FormBorderStyle.None;
            base.Icon = (Icon) manager.GetObject("$this.Icon");
            base.KeyPreview = true;
            base.Name = "MainForm";
            this.Text = "LEAD WMS PDT Client";
            base.TopMost = true;
            base.Load += new EventHandler(this.MainForm_Load);
            base.MouseUp += new MouseEventHandler(this.MainForm_MouseUp);
            base.Paint += new PaintEventHandler(this.MainForm_Paint);
            base.Closed += new EventHandler(this.MainForm_Closed);
            base.MouseDown += new MouseEventHandler(this.MainForm_MouseDown);
            base.KeyPress += new KeyPressEventHandler(this.MainForm_KeyPress);
            base.KeyUp += new KeyEventHandler(this.MainForm_KeyUp);
            base.KeyDown += new KeyEventHandler(this.MainForm_KeyDown);
            this.pnlInfo.ResumeLayout(false);
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Fields get non-null defaults before InitializeComponent, so the length checks in Load
        /// and the draw callbacks never meet null strings; ReplaceKeys is filled later from
        /// settings.
        /// </summary>
        public MainForm()
        {
            this.DeviceDll = string.Empty;
            this.DeviceId = string.Empty;
            this.ProviderDll = string.Empty;
            this.ProviderUrl = string.Empty;
            this.AlphaMode = string.Empty;
            this.IP = "0.0.0.0";
            this.InitializeComponent();
            this.ReplaceKeys = new System.Collections.Generic.Dictionary<char, char>(5);
        }

        /// <summary>
        /// Reads settings, then builds the device, tips, power monitor, provider and handler in
        /// that order. Each required step that fails shows a message and closes the form, leaving
        /// later fields null, which is why MainForm_Closed null-checks them. ProviderTimeout stays
        /// 90 unless settings give a Response timeout.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            int ProviderTimeout = 90;
            this.lblVer.Text = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string AssemblyFolder = System.IO.Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
            // The first settings.xml found in these four folders overwrites the copy beside the
            // assembly; if none exists, the copy already there is loaded.
            if (System.IO.File.Exists("\\Application\\settings.xml"))
            {
                System.IO.File.Copy("\\Application\\settings.xml", AssemblyFolder + "\\settings.xml", true);
            }
            else if (System.IO.File.Exists("\\System\\settings.xml"))
            {
                System.IO.File.Copy("\\System\\settings.xml", AssemblyFolder + "\\settings.xml", true);
            }
            else if (System.IO.File.Exists("\\Flash Disk\\settings.xml"))
            {
                System.IO.File.Copy("\\Flash Disk\\settings.xml", AssemblyFolder + "\\settings.xml", true);
            }
            else if (System.IO.File.Exists("\\FlashDisk\\settings.xml"))
            {
                System.IO.File.Copy("\\FlashDisk\\settings.xml", AssemblyFolder + "\\settings.xml", true);
            }
            string Decoders = string.Empty;
            bool Success = true;
            System.Xml.XmlDocument Settings = new System.Xml.XmlDocument();
            try
            {
                Settings.Load(AssemblyFolder + "\\settings.xml");

                // One try covers the whole Device loop, so a value that fails to convert skips
                // itself and every attribute after it, keeping the values read before it.
                try
                {
                    foreach (System.Xml.XmlAttribute Attr in Settings.SelectSingleNode("/settings/Device").Attributes)
                    {
                        switch (Attr.Name)
                        {
                            case "dll":
                                this.DeviceDll = Attr.Value;
                                break;
                            case "id":
                                this.DeviceId = Attr.Value;
                                break;
                            case "resolution":
                                PDTClient.PDTUI.XYKoeff = Convert.ToInt32(Attr.Value);
                                break;
                            case "char":
                                PDTClient.PDTUI.CharWidth = Convert.ToInt32(Attr.Value);
                                break;
                            case "line":
                                PDTClient.PDTUI.LineCount = Convert.ToInt32(Attr.Value);
                                break;
                            case "decoders":
                                Decoders = Attr.Value;
                                break;
                        }
                    }
                }
                catch { }
                // Provider has no inner try: a missing node or a missing dll or url attribute
                // throws to the outer catch and marks the settings as failed.
                System.Xml.XmlNode node = Settings.SelectSingleNode("/settings/Provider");
                this.ProviderDll = node.Attributes["dll"].Value;
                this.ProviderUrl = node.Attributes["url"].Value;
                try
                {
                    string fName = string.Empty;
                    float fSize = 0f;
                    FontStyle fStyle = FontStyle.Regular;
                    foreach (System.Xml.XmlAttribute Attr in Settings.SelectSingleNode("/settings/Font").Attributes)
                    {
                        switch (Attr.Name)
                        {
                            case "name":
                                fName = Attr.Value;
                                break;
                            case "size":
                                fSize = Convert.ToSingle(Attr.Value);
                                break;
                            case "style":
                                if (Attr.Value == "Bold")
                                    fStyle = FontStyle.Bold;
                                break;
                        }
                    }
                    // A font is built only when a name and a positive size are both given;
                    // otherwise DefFont stays null when passed to PDTUI.Load.
                    if (fName.Length > 0 && fSize > 0)
                        this.DefFont = new Font(fName, fSize, fStyle);
                }
                catch { }
                try
                {
                    System.Xml.XmlNode timeoutsNode = Settings.SelectSingleNode("/settings/Timeouts");
                    // Each timeout element has its own try, so a bad entry is skipped without
                    // losing the others; only the names Response and KeyPress are used.
                    foreach (System.Xml.XmlNode Attr in timeoutsNode.ChildNodes)
                    {
                        try
                        {
                            switch (Attr.Attributes["name"].Value)
                            {
                                case "Response":
                                    ProviderTimeout = Convert.ToInt32(Attr.Attributes["value"].Value);
                                    break;
                                case "KeyPress":
                                    PDTClient.PDTUI.KeyPressTimeout = Convert.ToInt32(Attr.Attributes["value"].Value);
                                    break;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
                try
                {
                    System.Xml.XmlNode replaceKeysNode = Settings.SelectSingleNode("/settings/ReplaceKeys");
                    foreach (System.Xml.XmlNode Attr in replaceKeysNode.ChildNodes)
                    {
                        try
                        {
                            // Only the first character of source and target is used. An empty
                            // value, or a source already added, throws and that entry is skipped,
                            // so the first mapping for a key wins.
                            this.ReplaceKeys.Add(Attr.Attributes["source"].Value[0], Attr.Attributes["target"].Value[0]);
                        }
                        catch { }
                    }
                }
                catch { }
            }
            catch
            {
                Success = false;
            }
            // Provider dll and url are required; every other settings section is optional.
            if ((!Success) || (this.ProviderDll.Length == 0) || (this.ProviderUrl.Length == 0))
            {
                MessageBox.Show("Ошибка чтения файла конфигурации, возможно неверный формат файла.\nПриложение будет закрыто...", "LEAD WMS Клиент ТСД", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                base.Close();
            }
            else
            {
                // Errors from the native call are ignored, so the form still starts if full-screen
                // switching is unavailable.
                try { SHFullScreen(this.Handle, 2 | 8); }
                catch { }
                PDTClient.PDTUI.Load(this.DefFont);
                base.Left = 0;
                base.Top = 0;
                // Sizes the form to the whole screen; this must come before the Shapshot bitmap is
                // created so the buffer matches the form.
                base.Width = GetSystemMetrics(0);
                base.Height = GetSystemMetrics(1);
                // Keeps the exit button one tip height (XYKoeff * 24) above the bottom: with
                // XYKoeff 1 and height 320 it lands at 296, the designer position.
                this.btnClose.Top = base.Height - (PDTClient.PDTUI.XYKoeff * 0x18);
                this.PDTDevice = new PDTClient.PDTDevice(this.DeviceDll);
                if (!this.PDTDevice.Initialize())
                {
                    MessageBox.Show("Ошибка загрузки модуля устройства.\nПриложение будет закрыто...", "LEAD WMS Клиент ТСД", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    base.Close();
                }
                else
                {
                    // Decoders from settings are passed on only when non-empty.
                    if (Decoders.Length > 0)
                    {
                        this.PDTDevice.Decoder(Decoders, true);
                    }
                    // An id from settings wins; otherwise the one from CoreDll.Management is used.
                    if (this.DeviceId.Length == 0)
                    {
                        this.DeviceId = CoreDll.Management.GetDeviceID();
                    }
                    // Back buffer of the full form size that each paint draws into before copying
                    // to the window.
                    this.Shapshot = new Bitmap(base.Width, base.Height);
                    this.Tips = new PDTClient.PDTTips(PDTClient.PDTUI.XYKoeff * 0x18, PDTClient.PDTUI.XYKoeff * 14);
                    this.Power = new CoreDll.Power();
                    // State fields are set before each tip is added and updated, since the draw
                    // callbacks read them.
                    this.BatteryLifePercent = this.Power.State.BatteryLifePercent;
                    this.BatteryTip = this.Tips.Add(new DrawTipHandler(this.DrawBattery));
                    this.BatteryTip.Update();
                    this.AlphaMode = this.PDTDevice.AlphaMode;
                    this.AlphaTip = this.Tips.Add(new DrawTipHandler(this.DrawAlpha));
                    this.AlphaTip.Update();
                    this.WLAN = this.PDTDevice.WLANActive;
                    this.WiFiTip = this.Tips.Add(new DrawTipHandler(this.DrawWiFi));
                    this.WiFiTip.Update();
                    // Timers start and device events are hooked before the provider opens, so the
                    // alpha and scan handlers may run before PDTHandler exists.
                    this.PowerTimer.Enabled = true;
                    this.LANTimer.Enabled = true;
                    this.PDTDevice.AlphaPressEvent += new EventHandler<AlphaPressArgs>(this.OnAlphaPress);
                    this.PDTDevice.BarcodeScanEvent += new EventHandler<BarcodeScanArgs>(this.OnBarcodeScan);
                    this.PDTProvider = new PDTClient.PDTProvider(this.ProviderDll);
                    if (!this.PDTProvider.Open(this.DeviceId, this.ProviderUrl, ProviderTimeout))
                    {
                        MessageBox.Show("Ошибка загрузки модуля провайдера.\nПриложение будет закрыто...", "LEAD WMS Клиент ТСД", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                        base.Close();
                    }
                    else
                    {
                        // PDTHandler is created last, only when the provider opened; key and paint
                        // handlers call it without a null check, the scan handler skips a scan
                        // that comes while the provider's error is shown.
                        this.PDTHandler = new PDTClient.PDTHandler(this, this.PDTDevice, this.PDTProvider, new EventHandler(this.OnTimerTick));
                    }
                }
            }
        }

        /// <summary>
        /// Restores the shell's full-screen state with the opposite flags, then stops and frees
        /// each object Load may have created; the null checks cover a Load that closed early.
        /// </summary>
        private void MainForm_Closed(object sender, EventArgs e)
        {
            try { SHFullScreen(base.Handle, 1 | 4); }
            catch { }
            if (this.PDTHandler != null)
            {
                this.PDTHandler.Stop();
            }
            if (this.PDTDevice != null)
            {
                this.PDTDevice.Terminate();
            }
            if (this.Power != null)
            {
                this.Power.Close();
            }
            if (this.Tips != null)
            {
                this.Tips.Dispose();
            }
            if (this.Shapshot != null)
            {
                this.Shapshot.Dispose();
            }
            PDTClient.PDTUI.Dispose();
        }

        private void OnAlphaPress(object sender, AlphaPressArgs e)
        {
            // Device events are marshalled onto the form's thread with Invoke, which waits for the
            // lambda; the tip is redrawn only when the mode actually changed.
            base.Invoke(new Action
            (
                () =>
                {
                    if (this.AlphaMode != e.AlphaMode)
                    {
                        this.AlphaMode = e.AlphaMode;
                        this.AlphaTip.Update();
                        base.Invalidate();
                    }
                }
            ));
        }

        private void OnBarcodeScan(object sebder, BarcodeScanArgs e)
        {
            // Runs on the form's thread, like the key and paint handlers, before touching
            // PDTHandler.
            base.Invoke(new Action
            (
                () =>
                {
                    if (this.PDTHandler != null)
                        this.PDTHandler.DoBarcodeScan(e.Barcode);
                }
            ));
        }

        private void MainForm_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Marks every key as handled so child controls do not get it. The replacement from
            // settings is applied before both the device and the handler see the key; for example,
            // a source "*" with target "#" turns a * press into '#' for both.
            e.Handled = true;
            char ch = e.KeyChar;
            if ((this.ReplaceKeys.ContainsKey(ch)))
                ch = this.ReplaceKeys[ch];
            this.PDTDevice.DoKeyPress(ch);
            this.PDTHandler.DoKeyPress(ch);
        }

        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyDown and KeyUp pass the raw key code without the ReplaceKeys mapping, to the
            // device first and then the handler.
            e.Handled = true;
            this.PDTDevice.DoKeyDown(e.KeyCode);
            this.PDTHandler.DoKeyDown(e.KeyCode);
        }

        private void MainForm_KeyUp(object sender, KeyEventArgs e)
        {
            e.Handled = true;
            this.PDTDevice.DoKeyUp(e.KeyCode);
            this.PDTHandler.DoKeyUp(e.KeyCode);
        }

        /// <summary>
        /// Passed to PDTHandler's constructor; the cast requires that it be wired only to
        /// Timer.Tick events.
        /// </summary>
        private void OnTimerTick(object sender, EventArgs e)
        {
            this.PDTHandler.DoTimerTick((Timer)sender);
        }

        /// <summary>
        /// Left empty so the window is not cleared before MainForm_Paint copies the full buffer,
        /// which covers every pixel.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        private void MainForm_Paint(object sender, PaintEventArgs e)
        {
            // The handler draws the screen into the buffer, the tips are drawn on top at the top
            // right (x = 240 - 24 - 3 = 213 with width 240 and XYKoeff 1), then the whole buffer
            // is copied in one DrawImage.
            using (Graphics Graph = Graphics.FromImage(this.Shapshot))
            {
                this.PDTHandler.DoPaint(Graph);
                this.Tips.Paint(Graph, base.Width - (PDTClient.PDTUI.XYKoeff * 0x18) - 3, 2);
                e.Graphics.DrawImage(this.Shapshot, 0, 0);
            }
        }

        /// <summary>
        /// Fires every 5000 ms and repaints only when the battery percentage changed.
        /// </summary>
        private void PowerTimer_Tick(object sender, EventArgs e)
        {
            if (this.BatteryLifePercent != this.Power.State.BatteryLifePercent)
            {
                this.BatteryLifePercent = this.Power.State.BatteryLifePercent;
                this.BatteryTip.Update();
                base.Invalidate();
            }
        }

        private void LANTimer_Tick(object sender, EventArgs e)
        {
            if (this.Tips.GoOut())
            {
                base.Invalidate();
            }
            string newIP = this.IP;
            bool newWLAN = this.PDTDevice.WLANActive;
            if (!newWLAN)
            {
                newIP = "0.0.0.0";
            }
            else
            {
                try
                {
                    newIP = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList[0].ToString();
                }
                catch { }
            }
            if ((this.IP != newIP) || (this.WLAN != newWLAN))
            {
                this.IP = newIP;
                this.WLAN = newWLAN;
                this.WiFiTip.Update();
                base.Invalidate();
            }
        }

        /// <summary>
        /// A press strictly inside the middle third of the form starts the 5000 ms CloseTimer; on
        /// 240 by 320, dx is 80 and dy is 106, so X must be 81 to 159 and Y 107 to 213.
        /// </summary>
        private void MainForm_MouseDown(object sender, MouseEventArgs e)
        {
            int dx = base.Width / 3;
            int dy = base.Height / 3;
            if ((e.X > dx) && (e.X < (base.Width - dx)) && (e.Y > dy) && (e.Y < (base.Height - dy)) && (!this.btnClose.Visible))
            {
                this.CloseTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Lifting before the first tick cancels the hold; once the panel is shown, the timer is
        /// left running.
        /// </summary>
        private void MainForm_MouseUp(object sender, MouseEventArgs e)
        {
            if (!this.btnClose.Visible)
                this.CloseTimer.Enabled = false;
        }

        /// <summary>
        /// The first tick shows the device id, address and exit button. The timer keeps running, so
        /// the next tick 5000 ms later hides them again and stops it.
        /// </summary>
        private void CloseTimer_Tick(object sender, EventArgs e)
        {
            if (this.btnClose.Visible)
            {
                this.pnlInfo.Visible = false;
                this.btnClose.Visible = false;
                this.CloseTimer.Enabled = false;
            }
            else
            {
                this.lblID.Text = this.DeviceId;
                this.lblIP.Text = this.IP;
                this.pnlInfo.Visible = true;
                this.btnClose.Visible = true;
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            base.Close();
        }

        /// <summary>
        /// Battery tip colours: green above 20 up to 100, yellow at 20 or below or above 100, and
        /// red with inverted text at 10 or below. For example, 15 gives yellow "15", 5 gives red
        /// "5", and 255 gives yellow "???". GoOut is always false here.
        /// </summary>
        private void DrawBattery(out string Text, out Font Font, out Brush BackColor, out Brush ForeColor, out bool GoOut)
        {
            Font = PDTUI.FontTip;
            GoOut = false;
            ForeColor = PDTUI.ForeColor;
            BackColor = PDTUI.BackGreenColor;
            if ((this.BatteryLifePercent <= 20) || (this.BatteryLifePercent > 100))
            {
                BackColor = PDTUI.BackYellowColor;
            }
            if (this.BatteryLifePercent <= 10)
            {
                ForeColor = PDTUI.ForeInvColor;
                BackColor = PDTUI.BackRedColor;
            }
            Text = (this.BatteryLifePercent > 100) ? "???" : this.BatteryLifePercent.ToString();
        }

        /// <summary>
        /// Empty or digit-leading modes use numeric colours with GoOut true. "F" is checked before
        /// the digit test and gets function colours, and any other non-digit first character gets
        /// alpha colours; both of these clear GoOut.
        /// </summary>
        private void DrawAlpha(out string Text, out Font Font, out Brush BackColor, out Brush ForeColor, out bool GoOut)
        {
            Font = PDTUI.FontTip;
            GoOut = true;
            Text = this.AlphaMode;
            ForeColor = PDTUI.ForeColor;
            BackColor = PDTUI.BackNumericMode;
            if (Text.Length > 0)
            {
                if (Text == "F")
                {
                    GoOut = false;
                    ForeColor = PDTUI.ForeInvColor;
                    BackColor = PDTUI.BackFuncMode;
                }
                else if (!Char.IsNumber(Text[0]))
                {
                    GoOut = false;
                    ForeColor = PDTUI.ForeInvColor;
                    BackColor = PDTUI.BackAlphaMode;
                }
            }
        }

        private void DrawWiFi(out string Text, out Font Font, out Brush BackColor, out Brush ForeColor, out bool GoOut)
        {
            Font = PDTUI.FontTip;
            GoOut = true;
            Text = "WiFi";
            ForeColor = PDTUI.ForeColor;
            BackColor = PDTUI.BackGreenColor;
            if ((this.IP == "0.0.0.0") || (this.IP == "127.0.0.1"))
            {
                GoOut = false;
                BackColor = PDTClient.PDTUI.BackYellowColor;
            }
            if (!this.WLAN)
            {
                GoOut = false;
                ForeColor = PDTClient.PDTUI.ForeInvColor;
                BackColor = PDTClient.PDTUI.BackRedColor;
            }
        }

        /// <summary>
        /// Stays null unless settings give both a font name and a positive size.
        /// </summary>
        private Font DefFont;
        private string DeviceDll;
        private string DeviceId;
        private string ProviderDll;
        private string ProviderUrl;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Panel pnlInfo;
        private System.Windows.Forms.Label lblVer;
        private System.Windows.Forms.Label lblIP;
        private System.Windows.Forms.Label lblID;
        public Timer PowerTimer;
        public Timer CloseTimer;
        public Timer LANTimer;
        private CoreDll.Power Power;
        /// <summary>
        /// Last percentage read: PowerTimer compares against it to detect a change, and DrawBattery
        /// formats it.
        /// </summary>
        private byte BatteryLifePercent;
        /// <summary>
        /// AlphaMode, WLAN and IP hold the last reported state; the tip callbacks draw from them,
        /// and the events and timers compare new values against them.
        /// </summary>
        private string AlphaMode;
        private bool WLAN;
        private string IP;
        private Bitmap Shapshot;
        private PDTTips Tips;
        private PDTTip BatteryTip;
        private PDTTip AlphaTip;
        private PDTTip WiFiTip;
        private PDTDevice PDTDevice;
        private PDTProvider PDTProvider;
        private PDTHandler PDTHandler;
        /// <summary>
        /// Key replacements from settings, one target per source character.
        /// </summary>
        private System.Collections.Generic.Dictionary<char, char> ReplaceKeys;
    }
}
