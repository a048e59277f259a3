/*
 * Checks, one at a time, the rules the client's tasks rest on: how the provider maps server error
 * codes and transport failures to display codes, how entry, menu paging, Escape and the error
 * screen's options behave, and how the screen, colour, tip and decoder helpers act on their own.
 * Terminal-based tests go through a running client. PDTScreen, PDTUI.GetColor and PDTTips are
 * called directly. The device test reads the stubbed reader's decoder set by reflection.
 */
using System;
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
    /// The rules, branches and error paths that the client's tasks rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Provider_MapsErrorCodesAndFailures()
        {
            Server s = new Server();
            PDTProvider Provider = new PDTProvider("PDTProvider");
            // A one-second timeout makes the unanswered request below fail quickly.
            Assert.True(Provider.Open("T1", s.Url, 1));
            // Server codes -1 to -5 each have their own display code, and the positive code 7
            // gives E6.
            foreach (var Code in new[] { Tuple.Create(-1, "B1"), Tuple.Create(-2, "A2"), Tuple.Create(-3, "B2"),
                Tuple.Create(-4, "B3"), Tuple.Create(-5, "B4"), Tuple.Create(7, "E6") })
            {
                s.Replies.Add(Server.Fail(Code.Item1));
                Assert.False(Provider.Execute(ExecuteModes.Next));
                Assert.Equal(Code.Item2, Provider.ErrorCode);
            }
            // A reply without sections is reported as ---.
            s.Replies.Add("no sections");
            Assert.False(Provider.Execute(ExecuteModes.Next));
            Assert.Equal("---", Provider.ErrorCode);
            // No reply within the one-second timeout.
            Assert.False(Provider.Execute(ExecuteModes.Next));
            Assert.Equal("A3", Provider.ErrorCode);
            // Once the server is disposed, the connection itself fails, and a set reports A1.
            s.Dispose();
            Assert.False(Provider.SetVariable("V", "1"));
            Assert.Equal("A1", Provider.ErrorCode);
        }

        [Fact]
        public void NumericEntry_TakesDigitsAndOneDecimalPointAfterADigit()
        {
            using (Terminal t = new Terminal())
            {
                // .1a,2.3 gives 1.23: the leading point is refused because no digit precedes it, a
                // is ignored, the comma becomes the point, and the second point is refused.
                t.Show("INPUTMODE\tNUMERIC", "VARIABLE\tQTY", "METHOD\tINPUT");
                t.Type(".1a,2.3");
                t.Press(Keys.Enter);
                Assert.Equal("QTY=1.23", t.Server.Next("QTY"));
                // In a plain entry the comma stays and the letter comes out upper case, so a,
                // gives A,.
                t.Show("PRINTMODE\tCLEAR", "VARIABLE\tNAME", "METHOD\tINPUT");
                t.Type("a,");
                t.Press(Keys.Enter);
                Assert.Equal("NAME=A,", t.Server.Next("NAME"));
            }
        }

        [Fact]
        public void Menu_MovesAndPagesWithinBothEnds()
        {
            using (Terminal t = new Terminal())
            {
                // Reads the menu's top item and selected item as "top selected".
                Func<string> Position = () => Field(t.Handler, "TopMenuItem") + " " + Field(t.Handler, "SelMenuItem");
                t.Show(ClientTests.Menu(false, 20));
                // Up on item 0 and D2 on the first page move nothing.
                t.Press(Keys.Up, Keys.D2);
                Assert.Equal("0 0", Position());
                // 20 items: with 13 fitting on a page, D5 can move the top no further than 20 − 13
                // = 7, and the selection moves by the same 7.
                t.Press(Keys.D5);
                Assert.Equal("7 7", Position());
                Assert.Equal("Item 7", t.Text(2));
                // On the last page D5 changes nothing, and Down moves only the selection.
                t.Press(Keys.D5, Keys.Down, Keys.Down);
                Assert.Equal("7 9", Position());
                // Eleven Downs from 9 stop at the last item, 19.
                t.Press(Enumerable.Repeat(Keys.Down, 11).ToArray());
                Assert.Equal("7 19", Position());
                // D2 moves the top back by 7 to 0 and the selection by the same 7, from 19 to 12.
                t.Press(Keys.D2);
                Assert.Equal("0 12", Position());
                t.Press(Keys.Up);
                Assert.Equal("0 11", Position());
                t.Press(Keys.Enter);
                Assert.Equal("CHOICE=11", t.Server.Next("CHOICE"));
            }
        }

        [Fact]
        public void Escape_LeavesTheMenuOnlyWithItsExitItemClearsAnEntryAndAnswersXToAScan()
        {
            using (Terminal t = new Terminal())
            {
                t.Show(ClientTests.Menu(false, 2));
                // Without an exit item, Escape leaves the menu in place, and Enter still sends id
                // 0.
                t.Press(Keys.Escape);
                Assert.Equal(InputMode.Menu, (InputMode)Field(t.Handler, "InputMode"));
                t.Press(Keys.Enter);
                Assert.Equal("CHOICE=0", t.Server.Next("CHOICE"));
                t.Show(ClientTests.Menu(true, 2));
                // With the exit option, the exit line follows the two items on row 4.
                Assert.Equal("Выход", t.Text(4));
                t.Press(Keys.Escape);
                // Escape picks the exit line, and it is sent as -1.
                Assert.Equal("CHOICE=-1", t.Server.Next("CHOICE"));
                t.Show("DEFAULT\t5", "VARIABLE\tQTY", "METHOD\tINPUT");
                // Escape empties the entry, and an empty entry is sent as a single NUL.
                t.Press(Keys.Escape, Keys.Enter);
                Assert.Equal("QTY=\0", t.Server.Next("QTY"));
                t.Show("VARIABLE\tCODE", "METHOD\tWAITSCAN");
                // Escape during a scan wait answers X.
                t.Press(Keys.Escape);
                Assert.Equal("CODE=X", t.Server.Next("CODE"));
            }
        }

        [Fact]
        public void Error_OnTheFirstStepOrWithAnACode_OffersNoReturnToTheMenu()
        {
            using (Terminal t = new Terminal())
            {
                // The very first request fails, before any step has been shown.
                t.Server.Replies.Add(Server.Fail(-1));
                Until(() => t.Text(8) == "код B1");
                // Row 11 offers only exit, option 0.
                Assert.Equal("<0> - Выход из программы", t.Text(11));
                t.WaitInput();
                // With no menu to return to, option 3 is ignored. With no step to replay, option 1
                // sends the root request again, so two root NEXT requests arrive.
                t.Type("3");
                Thread.Sleep(500);
                t.Type("1");
                Assert.Equal("NEXT ", t.Server.Next("NEXT"));
                Assert.Equal("NEXT ", t.Server.Next("NEXT"));
                // After a step is shown, typing a sends V and NEXT, which fails with -2 and shows
                // code A2.
                t.Server.Replies.Add(Server.Step("VARIABLE\tV", "METHOD\tWAITKEY"));
                t.WaitInput();
                t.Server.Replies.Add(Server.Fail(-2));
                t.Type("a");
                Until(() => t.Text(8) == "код A2");
                t.WaitInput();
                // An A code also ignores option 3, and 0 then exits, so the return-to-menu request
                // NEXT 0 is never sent.
                t.Type("3");
                Thread.Sleep(500);
                t.Type("0");
                Assert.True(t.Closed());
                Assert.Equal("NEXT 4", t.Server.Next("NEXT"));
                Assert.DoesNotContain("NEXT 0", t.Server.Requests);
            }
        }

        /// <summary>
        /// Builds a field at column 0 of row 1 with length -1.
        /// </summary>
        private static PDTField Text(string Text)
        {
            return new PDTField(0, 1, -1, Text, StringAlignment.Near, SystemFonts.DefaultFont, Brushes.Black, null, null);
        }

        [Fact]
        public void Screen_CentresPaddedTextReplacesTheFieldAtTheSameColumnAndRestartsItsEnumeration()
        {
            PDTScreen Screen = new PDTScreen(240, 320, 24, 15, Brushes.White);
            // Text padded with one space on each side is trimmed and centred when added.
            PDTField Padded = Text(" Title ");
            // Padding on one side only leaves the text and its alignment as they are.
            PDTField Left = Text(" left");
            Screen.Add(Padded);
            Assert.Equal("Title", Padded.Text);
            Assert.Equal(StringAlignment.Center, Padded.Alignment);
            Screen.Add(Left);
            Assert.Equal(StringAlignment.Near, Left.Alignment);
            // Left took Padded's place at the same column of row 1; next, at column 5, is added
            // and listed first.
            Screen.Add(new PDTField(5, 1, -1, "next", StringAlignment.Near, SystemFonts.DefaultFont, Brushes.Black, null, null));
            Assert.Equal(new[] { "next", " left" }, Screen.Cast<PDTField>().Select(f => f.Text));
            // A second enumeration starts over and finds the same two fields.
            Assert.Equal(2, Screen.Cast<PDTField>().Count());
            Screen.Dispose();
        }

        [Fact]
        public void GetColor_ReadsNamesAndSixHexDigitsOnly()
        {
            // Orange reads as 255, 165, 0.
            Assert.Equal(Color.FromArgb(255, 165, 0), PDTUI.GetColor("Orange"));
            // Hex digits may be in either case.
            Assert.Equal(Color.FromArgb(0x1A, 0x2B, 0x3C), PDTUI.GetColor("#1a2B3C"));
            // Five digits or a non-hex digit give Color.Empty.
            Assert.True(PDTUI.GetColor("#12345").IsEmpty);
            Assert.True(PDTUI.GetColor("#GG0000").IsEmpty);
            // pink also gives Color.Empty, even though .NET knows it as a colour name.
            Assert.True(PDTUI.GetColor("pink").IsEmpty);
        }

        [Fact]
        public void Tips_FadeOutAfterThreeTicksUnlessAlarming()
        {
            bool Alarm = false;
            PDTTips Tips = new PDTTips(24, 14);
            // GoOut follows the Alarm flag, so the test can turn fading off.
            PDTTip Tip = Tips.Add((out string Text, out Font Font, out Brush Back, out Brush Fore, out bool GoOut) =>
            {
                Text = "tip"; Font = SystemFonts.DefaultFont; Back = Brushes.White; Fore = Brushes.Black; GoOut = !Alarm;
            });
            Tip.Update();
            // Three ticks each report a change, and after the third the tip is hidden.
            Assert.True(Tips.GoOut() && Tips.GoOut() && Tips.GoOut());
            Assert.False(Tip.Visible);
            // A fourth tick has nothing left to fade and returns false.
            Assert.False(Tips.GoOut());
            // A new text shows a hidden tip again, and it fades once more.
            Tip.Update();
            Assert.True(Tip.Visible && Tips.GoOut());
            // Once the delegate returns GoOut false, ticks leave the tip visible and report no
            // change.
            Alarm = true;
            Tip.Update();
            Assert.False(Tips.GoOut());
            Assert.True(Tip.Visible);
            Tips.Dispose();
        }

        [Fact]
        public void Device_SelectsDecodersByNameSkippingAnUnknownOne()
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Terminal).TypeHandle);
            PDTDevice Device = new PDTDevice("PDTDevice.SM");
            Assert.True(Device.Initialize());
            object Decoders = ((Symbol.Barcode.Reader)Field(Field(Device, "pdtDevice"), "Reader")).Decoders;
            Func<string> Enabled = () => string.Join(",", ((System.Collections.Generic.IEnumerable<Symbol.Barcode.DecoderTypes>)Field(Decoders, "Enabled")).OrderBy(d => d));
            // Names match whatever their case and despite spaces after commas; BOGUS is skipped,
            // and the other names still apply.
            Device.Decoder("upca, BOGUS, EAN13", true);
            Assert.Equal("UPCA,EAN13", Enabled());
            // ALL with false disables every decoder.
            Device.Decoder("ALL", false);
            Assert.Equal("", Enabled());
            // Disabling a list enables every other decoder, so all types except CODE39 and EAN8
            // end up enabled.
            Device.Decoder("code39,ean8", false);
            Assert.Equal(Enum.GetValues(typeof(Symbol.Barcode.DecoderTypes)).Length - 2, Enabled().Split(',').Length);
            Assert.DoesNotContain("CODE39", Enabled());
            Device.Terminate();
        }
    }
}
