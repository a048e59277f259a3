/*
 * Drives the client from end to end: each test opens a Terminal, queues replies on its test
 * server, presses or types keys or sends scans, and then checks both the requests the server
 * received and what the form shows. Field and Call reach private members of MainForm, the step
 * handler and the device by reflection. Tests can therefore read state such as InputField or
 * TopMenuItem, and they can call paint, timer and mouse handlers directly instead of waiting for
 * them. The last test drives PDTProvider alone against a Server, with no form.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PDTClient;
using Xunit;
using static PDTClient.Tests.Terminal;

namespace PDTClient.Tests
{
    /// <summary>
    /// Each task of the client, run through MainForm as a user runs it.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// A menu step whose items have the ids 0..Count-1.
        /// </summary>
        public static string[] Menu(bool ExitOption, int Count)
        {
            // Builds the directives in the order a menu needs them: the header and exit flag
            // first, then one ITEM_ID/ITEM_NAME pair per item, and last the variable that takes
            // the choice and the command that runs the menu. Menu(false, 2) gives 2 + 4 + 2 = 8
            // directives.
            return new[] { "STARTMENU\tMenu", "EXITOPTION\t" + (ExitOption ? 1 : 0) }
                .Concat(Enumerable.Range(0, Count).SelectMany(i => new[] { "ITEM_ID\t" + i, "ITEM_NAME\tItem " + i }))
                .Concat(new[] { "VARIABLE\tCHOICE", "EXECUTEMENU\tCHOICE" }).ToArray();
        }

        [Fact]
        public void Start_SendsTheScreenSizeThenAsksForTheFirstStep()
        {
            using (Terminal t = new Terminal())
            {
                // At start the client reports its screen in characters, 24 columns by 15 rows,
                // before it asks for the first step with an empty marker.
                Assert.Equal("@@PDTCX=24", t.Server.Next());
                Assert.Equal("@@PDTCY=15", t.Server.Next());
                Assert.Equal("NEXT ", t.Server.Next());
                // The connecting message is shown on row 10 while the first step is awaited.
                Assert.Equal("ПОДКЛЮЧЕНИЕ К СИСТЕМЕ", t.Text(10));
                // The form keeps the terminal's 240 by 320 pixel size.
                Assert.Equal(new Size(240, 320), t.Form.Size);
                // The id the server saw has the shape GetDeviceID builds: two hex halves of eight
                // digits each, joined by a dash.
                Assert.Matches("^[0-9A-F]{8}-[0-9A-F]{8}$", t.Server.Terminals.Single());
            }
        }

        /// <summary>
        /// There are two bad settings: an empty provider url, and a device library that does not
        /// exist. The expected error text names the failing part, configuration or device
        /// respectively.
        /// </summary>
        [Theory]
        [InlineData("<Device dll=\"PDTDevice.SM\"/><Provider dll=\"PDTProvider\" url=\"\"/>", "конфигурации")]
        [InlineData("<Device dll=\"Missing\"/><Provider dll=\"PDTProvider\" url=\"{0}\"/>", "устройства")]
        public void Start_WithBadSettings_ShowsTheErrorAndCloses(string Settings, string Error)
        {
            using (Terminal t = new Terminal(Settings, false))
            {
                Form Box = null;
                // The message box is the only open form that is not MainForm, so the test waits
                // until such a form appears.
                Until(() => (Box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainForm))) != null);
                // msgbox_text is a private field of the box and is read by reflection.
                Assert.Contains(Error, (string)Field(Box, "msgbox_text"));
                // Close runs on the box's own UI thread through Invoke.
                Box.Invoke(new Action(Box.Close));
                // Closing the box must end the client, and because start failed, no request ever
                // reached the server.
                Assert.True(t.Closed());
                Assert.Empty(t.Server.Requests);
            }
        }

        [Fact]
        public void Print_PlacesStyledTextAndScrollsClippedText()
        {
            using (Terminal t = new Terminal())
            {
                // Three PRINT commands: ABC at column 2 of row 3, inverse, in a field 6 wide; MID
                // on row 4, centred, in red on #00FF00; and 60 W's on row 5, which is wider than
                // the 24-column screen. WAITKEY keeps the screen up for the checks.
                t.Show("PRINTMODE\tCLSCR", "XCOOR\t2", "YCOOR\t3", "LENGTH\t6", "PRINTMODE\tINVERSE", "TEXT\tABC", "METHOD\tPRINT",
                    "PRINTMODE\tCLEAR", "YCOOR\t4", "PRINTMODE\tCENTERED", "FOREGROUND\tred", "BACKGROUND\t#00FF00", "TEXT\tMID", "METHOD\tPRINT",
                    "PRINTMODE\tCLEAR", "YCOOR\t5", "TEXT\t" + new string('W', 60), "METHOD\tPRINT", "METHOD\tWAITKEY");
                PDTField Inverse = t.Screen.Single(f => f.Text == "ABC");
                Assert.Equal(new[] { 2, 3, 6 }, new[] { Inverse.X, Inverse.Y, Inverse.Length });
                // Inverse text uses the shared inverse background brush itself, which is why
                // Assert.Same is used.
                Assert.Same(PDTUI.BackInvColor, Inverse.BackColor);
                PDTField Colored = t.Screen.Single(f => f.Text == "MID");
                Assert.Equal(StringAlignment.Center, Colored.Alignment);
                Assert.Equal(Color.Red.ToArgb(), ((SolidBrush)Colored.ForeColor).Color.ToArgb());
                // #00FF00 equals the named colour Lime.
                Assert.Equal(Color.Lime.ToArgb(), ((SolidBrush)Colored.BackColor).Color.ToArgb());
                PDTField Long = t.Screen.Single(f => f.Y == 5);
                Assert.True(Long.Clipped);
                // Right, Right, Left scrolls the clipped field 0 → 1 → 2 → 1, so its offset ends
                // at 1.
                t.Press(Keys.Right, Keys.Right, Keys.Left);
                Assert.Equal(1, Long.Offset);
            }
        }

        [Fact]
        public void Menu_SendsTheChosenItemId()
        {
            using (Terminal t = new Terminal())
            {
                t.Show(Menu(false, 3));
                // Row 0 holds the title and items start on row 2, so item 1 is on row 3.
                Assert.Equal("Menu", t.Text(0));
                Assert.Equal("Item 1", t.Text(3));
                // Down moves the selection from item 0 to item 1, and Enter sends that item's id.
                t.Press(Keys.Down, Keys.Enter);
                Assert.Equal("CHOICE=1", t.Server.Next("CHOICE"));
            }
        }

        [Fact]
        public void Entry_EditsTheDefaultAndSendsTheNumber()
        {
            using (Terminal t = new Terminal())
            {
                t.Show("INPUTMODE\tNUMERIC", "DEFAULT\t7", "VARIABLE\tQTY", "METHOD\tINPUT");
                // Backspace removes the default 7, so the typed text starts afresh.
                t.Press(Keys.Back);
                // In numeric mode a typed comma is stored as the decimal point.
                t.Type("1,5");
                Assert.Equal("1.5", ((PDTField)Field(t.Handler, "InputField")).Text);
                t.Press(Keys.Enter);
                Assert.Equal("QTY=1.5", t.Server.Next("QTY"));
            }
        }

        [Fact]
        public void Scan_SendsTheScannedCodeAndAppendsItToAnEntry()
        {
            using (Terminal t = new Terminal())
            {
                // In a WAITSCAN step the scanned code itself is sent under the step's variable.
                t.Show("VARIABLE\tCODE", "METHOD\tWAITSCAN");
                Scan("4601234567893");
                Assert.Equal("CODE=4601234567893", t.Server.Next("CODE"));
                // During an entry a scan is appended to the field's text instead of being sent.
                t.Show("DEFAULT\tA", "VARIABLE\tQTY", "METHOD\tINPUT");
                Scan("42");
                // Waits up to 100 × 50 ms = 5 s for the scan to turn A into A42 before Enter sends
                // it.
                for (int i = 0; i < 100 && ((PDTField)Field(t.Handler, "InputField")).Text == "A"; i++) Thread.Sleep(50);
                t.Press(Keys.Enter);
                Assert.Equal("QTY=A42", t.Server.Next("QTY"));
            }
        }

        [Fact]
        public void KeyWait_ShowsThePressedKeyAndSendsIt()
        {
            using (Terminal t = new Terminal())
            {
                t.Show("VARIABLE\tKEY", "METHOD\tWAITKEY");
                t.Type("7");
                // The handler keeps the last pressed character in KeyPressChar.
                Assert.Equal('7', (char)Field(t.Handler, "KeyPressChar"));
                Assert.Equal("KEY=7", t.Server.Next("KEY"));
            }
        }

        [Fact]
        public void Timer_EndsTheWaitAndAsksForTheTimerStep()
        {
            using (Terminal t = new Terminal())
            {
                // With TIMER_VALUE set, the wait ends without any key and the client asks for a
                // TIMER step instead of NEXT.
                t.Show("TIMER_VALUE\t300", "VARIABLE\tKEY", "METHOD\tWAITKEY");
                Assert.StartsWith("TIMER ", t.Server.Next("TIMER"));
            }
        }

        [Fact]
        public void BeepAndDecoders_LeaveTheScannerWorking()
        {
            // The decoders attribute limits the scanner to EAN13 from the start.
            using (Terminal t = new Terminal("<Device dll=\"PDTDevice.SM\" decoders=\"EAN13\"/><Provider dll=\"PDTProvider\" url=\"{0}\"/>"))
            {
                object Device = Field(Field(t.Form, "PDTDevice"), "pdtDevice");
                // Reads the stub reader's private set of enabled decoder types by reflection.
                Func<string> Decoders = () => string.Join(",", (IEnumerable<Symbol.Barcode.DecoderTypes>)Field(((Symbol.Barcode.Reader)Field(Device, "Reader")).Decoders, "Enabled"));
                Assert.Equal("EAN13", Decoders());
                // BEEP, DECODERON UPCA and DECODEROFF with an unknown name all run before the
                // WAITSCAN, and the scan must still be sent.
                t.Show("BEEP\t1", "DECODERON\tUPCA", "DECODEROFF\tBOGUS", "VARIABLE\tCODE", "METHOD\tWAITSCAN");
                Scan("123");
                Assert.Equal("CODE=123", t.Server.Next("CODE"));
                // DECODEROFF enables every decoder it does not name (as RuleTests shows), and
                // BOGUS names none, so every decoder type ends up enabled.
                Assert.Equal(Enum.GetNames(typeof(Symbol.Barcode.DecoderTypes)).Length, Decoders().Split(',').Length);
            }
        }

        [Fact]
        public void Error_RetriesReturnsToTheMenuOrExits()
        {
            using (Terminal t = new Terminal())
            {
                t.Show("TEXT\tstep", "METHOD\tPRINT", "VARIABLE\tV", "METHOD\tWAITKEY");
                // The next request is answered with error -1, which the client shows as code B1 on
                // row 8.
                t.Server.Replies.Add(Server.Fail(-1));
                // Typing a sends V=a and then NEXT; that NEXT gets the failing reply.
                t.Type("a");
                Until(() => t.Text(8) == "код B1");
                t.WaitInput();
                // Retry replays the last step without a request.
                t.Type("1");
                // Option 1 on the error screen brings the step back, and its printed text returns
                // to row 0.
                Until(() => t.Text(0) == "step");
                t.WaitInput();
                t.Type("b");
                // The marker rises by one per request, so the failed NEXT 4 follows V=a, and after
                // the retry the V=b set takes 5 and its NEXT carries 6.
                Assert.Equal("V=a", t.Server.Next("V="));
                Assert.Equal("NEXT 4", t.Server.Next());
                Assert.Equal("V=b", t.Server.Next());
                Assert.Equal("NEXT 6", t.Server.Next());
                // When the next request fails as well, option 3 returns to the menu, which is sent
                // as NEXT with marker 0.
                t.Server.Replies.Add(Server.Fail(-1));
                Until(() => t.Text(8) == "код B1");
                t.WaitInput();
                t.Type("3");
                Assert.Equal("NEXT 0", t.Server.Next());
                // That request also fails, and option 0 exits the program.
                t.Server.Replies.Add(Server.Fail(-1));
                t.WaitInput();
                t.Type("0");
                Assert.True(t.Closed());
            }
        }

        [Fact]
        public void Exit_CommandClosesTheClient()
        {
            using (Terminal t = new Terminal())
            {
                // A COMMAND EXIT directive closes the client with no key pressed.
                t.Server.Replies.Add(Server.Step("COMMAND\tEXIT"));
                Assert.True(t.Closed());
            }
        }

        [Fact]
        public void Exit_LongPressShowsTheInfoPanelWithItsExitButton()
        {
            using (Terminal t = new Terminal())
            {
                t.Server.Next();
                // A press at the centre of the form starts CloseTimer. Its tick, called directly
                // here rather than waited for, opens the info panel.
                t.Call(t.Form, "MainForm_MouseDown", t.Form, new MouseEventArgs(MouseButtons.Left, 1, 120, 160, 0));
                Assert.True(((System.Windows.Forms.Timer)Field(t.Form, "CloseTimer")).Enabled);
                t.Call(t.Form, "CloseTimer_Tick", t.Form, EventArgs.Empty);
                Assert.True(((Panel)Field(t.Form, "pnlInfo")).Visible);
                // The panel's lblID shows the same terminal id the server received.
                Assert.Equal(t.Server.Terminals.Single(), ((Label)Field(t.Form, "lblID")).Text);
                t.Call(t.Form, "btnClose_Click", t.Form, EventArgs.Empty);
                Assert.True(t.Closed());
            }
        }

        /// <summary>
        /// Calls a private Draw method with five out parameters, whose values land in Args. In the
        /// order of PDTTips' delegate, index 0 is the text, 2 the background brush and 4 the GoOut
        /// flag.
        /// </summary>
        private static object[] Tip(Terminal t, string Draw)
        {
            object[] Args = new object[5];
            t.Call(t.Form, Draw, Args);
            return Args;
        }

        [Fact]
        public void Tips_ShowBatteryKeyboardAndWiFiTranslucent()
        {
            using (Terminal t = new Terminal())
            {
                // Battery levels: 80 is green, 15 yellow and 5 red, while no value at all shows
                // ??? in yellow.
                foreach (var Level in new[] { Tuple.Create("80", "80", PDTUI.BackGreenColor), Tuple.Create("15", "15", PDTUI.BackYellowColor),
                    Tuple.Create("5", "5", PDTUI.BackRedColor), Tuple.Create((string)null, "???", PDTUI.BackYellowColor) })
                {
                    // Setting the variable to null removes it, which is the unknown-level case.
                    Environment.SetEnvironmentVariable("PDT_BATTERY", Level.Item1);
                    t.Call(t.Form, "PowerTimer_Tick", t.Form, EventArgs.Empty);
                    object[] Battery = Tip(t, "DrawBattery");
                    Assert.Equal(Level.Item2, Battery[0]);
                    Assert.Same(Level.Item3, Battery[2]);
                }
                object[] Alpha = Tip(t, "DrawAlpha");
                // The keypad starts in 123 mode, and its tip is allowed to fade.
                Assert.Equal(new object[] { "123", true }, new[] { Alpha[0], Alpha[4] });
                foreach (var Link in new[] { Tuple.Create("10.0.0.5", true, PDTUI.BackGreenColor), Tuple.Create("0.0.0.0", true, PDTUI.BackYellowColor),
                    Tuple.Create("0.0.0.0", false, PDTUI.BackRedColor) })
                {
                    // IP and WLAN are form fields, so they are set on the UI thread.
                    t.Form.Invoke(new Action(() => { Field(t.Form, "IP", Link.Item1); Field(t.Form, "WLAN", Link.Item2); }));
                    Assert.Same(Link.Item3, Tip(t, "DrawWiFi")[2]);
                }
                using (Bitmap Shot = new Bitmap(240, 320))
                using (Graphics g = Graphics.FromImage(Shot))
                {
                    // The form paints into an offscreen bitmap, so single pixels can be read back.
                    t.Call(t.Form, "MainForm_Paint", t.Form, new PaintEventArgs(g, new Rectangle(0, 0, 240, 320)));
                    // The yellow ??? tip blends with the white screen under it.
                    Assert.InRange(Shot.GetPixel(215, 4).B, 30, 200);
                }
            }
        }

        [Fact]
        public void ReplaceKeys_MapsTheTypedCharacterFirstMappingWins()
        {
            // Two mappings share the source a; only the first, to 7, must take effect.
            using (Terminal t = new Terminal(Standard + "<ReplaceKeys><Key source=\"a\" target=\"7\"/><Key source=\"a\" target=\"8\"/></ReplaceKeys>"))
            {
                t.Show("VARIABLE\tKEY", "METHOD\tWAITKEY");
                t.Type("a");
                Assert.Equal("KEY=7", t.Server.Next("KEY"));
            }
        }

        [Fact]
        public void Device_ReportsKeypadModesAndScansWithOnePendingRead()
        {
            // Runs Terminal's type initializer for its shared setup, since this test creates no
            // Terminal.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Terminal).TypeHandle);
            PDTDevice Device = new PDTDevice("PDTDevice.SM");
            Assert.True(Device.Initialize());
            try
            {
                // A new device reports numeric mode 123 and an active WLAN.
                Assert.Equal("123", Device.AlphaMode);
                Assert.True(Device.WLANActive);
                List<string> Modes = new List<string>();
                // Each keypad report adds one mode. The key state accumulates as 0, then 32, then
                // 32|128 = 160, giving АБВ, ГДЕ and F.
                Device.AlphaPressEvent += (s, e) => Modes.Add(e.AlphaMode);
                Symbol.Keyboard.KeyPad KeyPad = (Symbol.Keyboard.KeyPad)Field(Field(Device, "pdtDevice"), "KeyPad");
                KeyPad.AlphaMode = true;
                KeyPad.SetKeyState(32, 0, true);
                KeyPad.SetKeyState(128, 0, true);
                Assert.Equal(new[] { "АБВ", "ГДЕ", "F" }, Modes);

                BlockingCollection<string> Codes = new BlockingCollection<string>();
                Device.BarcodeScanEvent += (s, e) => Codes.Add(e.Barcode);
                // No read is armed yet, so the stub scanner drops this line; the pause lets it be
                // consumed before any read is armed.
                Scan("dropped");
                Thread.Sleep(300);
                // Arming twice must still leave one read. The first scan completes it, and the
                // second finds nothing armed and is dropped.
                Device.WaitBarcodeScan();
                Device.WaitBarcodeScan();
                Scan("first");
                Scan("second");
                string Code;
                Assert.True(Codes.TryTake(out Code, 5000));
                Assert.Equal("first", Code);
                // No second event arrives within 300 ms.
                Assert.False(Codes.TryTake(out Code, 300));
            }
            finally
            {
                // Terminate runs in finally, so the device is released even when an assert fails.
                Device.Terminate();
            }
        }

        [Fact]
        public void Provider_SendsMarkersInBase64AndReplaysTheLastStepOnRetry()
        {
            using (Server s = new Server())
            {
                PDTProvider Provider = new PDTProvider("PDTProvider");
                // Opens terminal T1 on the test server with a five-second timeout.
                Assert.True(Provider.Open("T1", s.Url, 5));
                string Name, Value;
                // The directive's value comes back unchanged, plus sign included.
                s.Replies.Add(Server.Step("TEXT\tA+B"));
                Assert.True(Provider.Execute(ExecuteModes.Root));
                Assert.True(Provider.Read(out Name, out Value));
                Assert.Equal("TEXT A+B", Name + " " + Value);
                // The reply held one directive, so a second Read reports the end.
                Assert.False(Provider.Read(out Name, out Value));
                // >>> encodes in base64 as Pj4+, and a + read as a form becomes a space; ё needs
                // UTF-8. The set must still arrive as V=>>> ё.
                Assert.True(Provider.SetVariable("V", ">>> ё"));
                s.Replies.Add(Server.Step());
                Assert.True(Provider.Execute(ExecuteModes.Next));
                s.Replies.Add(Server.Step());
                Assert.True(Provider.Execute(ExecuteModes.Stable));
                s.Replies.Add(Server.Step("TEXT\tlast"));
                Assert.True(Provider.Execute(ExecuteModes.Timer));
                // Next carries marker 2 and Timer marker 3, while Stable sends 0.
                Assert.Equal(new[] { "NEXT ", "V=>>> ё", "NEXT 2", "NEXT 0", "TIMER 3" }, Enumerable.Range(0, 5).Select(i => s.Next()));
                Assert.True(Provider.Read(out Name, out Value));
                // Retry re-reads the last reply, TEXT last, without a new request, so no request
                // is left on the server.
                Assert.True(Provider.Execute(ExecuteModes.Retry));
                Assert.True(Provider.Read(out Name, out Value));
                Assert.Equal("last", Value);
                Assert.Empty(s.Requests);
            }
        }
    }
}
