/*
 * Drives the calculator window the way a user would, through keypad buttons, typed characters,
 * command keys, menu items and modal dialogs. Each test checks what results: the display and
 * status labels, the tape, the clipboard or saved files. Each test goes through Ui.Run, which
 * builds the window on its own STA thread and keeps app data in a temporary folder. Ui.Answer must
 * be armed before the action that opens a dialog, because ShowDialog blocks until that dialog is
 * answered. Tests that check persistence pass fresh: false so they reuse the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace QuareDex.Tests
{
    //  ジョブごとに、ユーザーがするように App を動かす。
    public class AppTests
    {
        [Fact]
        public void Start_ShowsMenusAndKeypad_AndKeysCalculate()
        {
            Ui.Run(app =>
            {
                Assert.Equal(new[] { "テープ", "設定", "使い方" }, app.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
                // The keypad has 25 buttons in all, found by searching through nested containers.
                Assert.Equal(25, Ui.Controls(app).OfType<Button>().Count());
                // After +, 10% adds ten percent of the running 1000, so = gives 1,100.
                app.Press("1", "0", "0", "0", "+", "1", "0", "%", "=");
                Assert.Equal("1,100", app.Display());
            });
        }

        [Fact]
        public void Start_Second_ShowsMessageAndOpensNoWindow()
        {
            string shown = null;
            bool opened = false;
            // Holding the named mutex makes Main see an instance already running. The timer then
            // closes whatever form appears, recording whether it was the main window or else
            // capturing its message text.
            using (new Mutex(true, "QuareDexCalc_1"))
                Ui.Sta(() =>
                {
                    var t = new System.Windows.Forms.Timer { Interval = 100 };
                    t.Tick += (s, e) =>
                    {
                        foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                        {
                            if (f is App) opened = true;
                            else shown = Ui.Text(f);
                            f.Close();
                        }
                    };
                    t.Start();
                    // Main is private and static, so it is invoked through reflection; it returns
                    // once the timer has closed the message box.
                    typeof(App).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
                    t.Dispose();
                });
            Assert.False(opened);
            Assert.Contains("ネコテープ電卓はもう開いています。", shown);
        }

        [Fact]
        public void EnterNumber_DigitLimitZerosPointAndBackspace()
        {
            Ui.Run(app =>
            {
                // Double zero on an empty entry still shows a single 0, and a point on an empty
                // entry gets a leading 0.
                app.Press("00");
                Assert.Equal("0", app.Display());
                app.Press("C", ".");
                Assert.Equal("0.", app.Display());
                app.Press("C");
                // Sixteen digits are typed but only fifteen are taken, so the final 6 is dropped.
                app.Type("1234567890123456");
                Assert.Equal("123,456,789,012,345", app.Display());
                // Backspace from the keyboard and the ⌫ button each remove one digit, leaving
                // 1234567890123 before .5 is added.
                app.Key(Keys.Back);
                app.Press("⌫");
                app.Type(".5");
                Assert.Equal("1,234,567,890,123.5", app.Display());
                app.Key(Keys.Escape);
                Assert.Equal("0", app.Display());
            });
        }

        [Fact]
        public void Calculate_RunningValuesCountTotalsAndDivideByZero()
        {
            Ui.Run(app =>
            {
                // After 2+3+ the status counts two entries.
                app.Type("2+3+");
                Assert.StartsWith("2 件", app.Status());
                // x is typed for ×, so (2+3+4) × 4 = 36 once Return is pressed.
                app.Type("4x4");
                app.Key(Keys.Return);
                Assert.Equal("36", app.Display());
                app.Key(Keys.Return);
                // The second Return leaves five lines on the tape.
                Assert.Equal(5, app.Tape().Count);
                // 5 ÷ 0 fails on the 7th line (index 6). The = line at index 7 then has no running
                // value and prints as an error.
                app.Type("5/0=");
                Assert.Equal("⚠ 7行目: 0 でわれません", app.Status());
                var res = app.Field<Result>("res");
                Assert.Equal("エラー  =", Tape.Show(app.Tape()[7], res.Running[7], -1));
            });
        }

        [Fact]
        public void GT_SumsTotalsAndCarriesOn()
        {
            Ui.Run(app =>
            {
                app.Press("GT");
                Assert.Equal("GT は = の答えの合計です", app.Status());
                // Two = totals of 3 and 3 make GT 6, and typing +1= after GT continues from 6 to
                // 7.
                app.Type("1+2=3=");
                app.Press("GT");
                Assert.Equal("6", app.Display());
                app.Type("+1=");
                Assert.Equal("7", app.Display());
            });
        }

        [Fact]
        public void Percent_TimesAndDivideForms_AndHintWithoutNumber()
        {
            Ui.Run(app =>
            {
                // After ×, 8% takes eight percent of 1000. After ÷, 36% gives the number of which
                // 9 is 36 percent: 9 / 0.36 = 25.
                app.Type("1000*8%=");
                Assert.Equal("80", app.Display());
                app.Type("9/36%=");
                Assert.Equal("25", app.Display());
                // Pressing % with no number entered only shows a hint.
                app.Press("%");
                Assert.StartsWith("数を打ってから % を押します", app.Status());
            });
        }

        [Fact]
        public void Tax_AddsShowsAmountAndCarriesTotalAtChosenRate()
        {
            Ui.Run(app =>
            {
                // t adds tax at the default 10%, so 1000 becomes 1,100. The 税込 button then shows
                // the tax part alone, 100.
                app.Type("1000t");
                Assert.Equal("1,100", app.Display());
                app.Press("税込");
                Assert.Equal("100", app.Display());
                app.Type("=");
                // After switching to 8%, 税込 with no number entered applies to the previous answer
                // (1,100 × 1.08 = 1,188), and that line is noted as the previous answer.
                app.Menu("8%");
                app.Press("税込");
                Assert.Equal("1,188", app.Display());
                Assert.Equal("前の答え", app.Tape()[3].Note);
            });
        }

        [Fact]
        public void Rounding_DigitsAndModeChangeDisplayAndStatus()
        {
            Ui.Run(app =>
            {
                // 10/3 shows ten decimals by default. Choosing 2 digits and then round-up changes
                // only what is shown, first 3.33 and then 3.34, and the status names the setting.
                app.Type("10/3=");
                Assert.Equal("3.3333333333", app.Display());
                app.Menu("2");
                Assert.Equal("3.33", app.Display());
                app.Menu("切り上げ");
                Assert.Equal("3.34", app.Display());
                Assert.Contains("2けた・切り上げ", app.Status());
            });
        }

        [Fact]
        public void Edit_LineValueOpAndNote_RefusesJunk_MemoKeyOnlyNote()
        {
            Ui.Run(app =>
            {
                app.Type("100+200=");
                app.Field<ListBox>("list").SelectedIndex = 1;
                Ui.Answer("2行目を直す", f =>
                {
                    Ui.Controls(f).OfType<ComboBox>().Single().SelectedItem = "-";
                    var boxes = Ui.Controls(f).OfType<TextBox>().OrderBy(b => b.Top).ToList();
                    // Fullwidth digits are accepted, so changing +200 to -50 gives 100 - 50 = 50.
                    boxes[0].Text = "５０"; boxes[1].Text = "値引き";
                    Ui.Ok(f);
                });
                app.Key(Keys.F2);
                Assert.Equal("50", app.Display());
                Assert.Equal("値引き", app.Tape()[1].Note);

                // A value that does not parse leaves the line at 50 and reports the problem in the
                // status.
                Ui.Answer("2行目を直す", f => { Ui.Controls(f).OfType<TextBox>().OrderBy(b => b.Top).First().Text = "abc"; Ui.Ok(f); });
                app.Key(Keys.F2);
                Assert.Equal("数として読めませんでした", app.Status());
                Assert.Equal(50m, app.Tape()[1].Val);

                // With the entry cleared by Escape, the memo button notes the last line without
                // changing its operator.
                app.Key(Keys.Escape);
                Ui.Answer("メモ", f => { Ui.Controls(f).OfType<TextBox>().Single(b => b.Visible).Text = "合計"; Ui.Ok(f); });
                app.Press("メモ");
                Assert.Equal("合計", app.Tape()[2].Note);
                Assert.Equal("=", app.Tape()[2].Op);
            });
        }

        [Fact]
        public void DeleteUndoClear_AndSelectionKeys()
        {
            Ui.Run(app =>
            {
                var list = app.Field<ListBox>("list");
                app.Type("1+2+3=");
                list.SelectedIndex = 1;
                // Deleting +2 from 1+2+3 leaves 4, and undo brings 6 back. Undo also restores all
                // four lines after AC.
                app.Key(Keys.Delete);
                Assert.Equal("4", app.Display());
                app.Key(Keys.Control | Keys.Z);
                Assert.Equal("6", app.Display());
                app.Press("AC");
                Assert.Empty(app.Tape());
                app.Key(Keys.Control | Keys.Z);
                Assert.Equal(4, app.Tape().Count);
                list.ClearSelected();
                // With nothing selected, Up starts from the last line (index 3) and then moves to
                // 2. Down past the last line clears the selection to -1.
                app.Key(Keys.Up);
                app.Key(Keys.Up);
                Assert.Equal(2, list.SelectedIndex);
                app.Key(Keys.Down);
                app.Key(Keys.Down);
                Assert.Equal(-1, list.SelectedIndex);
                app.Menu("テープを全部消す");
                Assert.Empty(app.Tape());
            });
        }

        [Fact]
        public void Undo_KeepsNewestHundredOnceOverTwoHundred()
        {
            Ui.Run(app =>
            {
                // Each of the 201 entries of 1+ adds one line. One undo from the menu and 99 from
                // the keyboard succeed, taking the tape from 200 to 101 lines. The next undo is
                // refused, so only the newest hundred steps were kept.
                for (int i = 0; i < 201; i++) app.Type("1+");
                app.Menu("もとに戻す (Ctrl+Z)");
                Assert.Equal(200, app.Tape().Count);
                for (int i = 0; i < 99; i++) app.Key(Keys.Control | Keys.Z);
                Assert.Equal(101, app.Tape().Count);
                app.Key(Keys.Control | Keys.Z);
                Assert.Equal("もどせる物がありません", app.Status());
            });
        }

        [Fact]
        public void Paste_AddsColumn_SubtractsAfterMinus_OneNumberFillsEntry()
        {
            Ui.Run(app =>
            {
                // A pasted column is added line by line. Fullwidth digits and commas, the yen
                // sign, 円 and a trailing minus are all read, and the non-number line is skipped:
                // 1000 + 2000 - 500 = 2500.
                Clipboard.SetText("１，０００\r\n¥2,000円\r\n500-\r\nメモ");
                app.Key(Keys.Control | Keys.V);
                app.Type("=");
                Assert.Equal("2,500", app.Display());
                // After 10-, both tab-separated pasted values are subtracted: 10 - 1 - 2 = 7.
                app.Type("10-");
                Clipboard.SetText("1\t2");
                app.Key(Keys.Control | Keys.V);
                app.Type("=");
                Assert.Equal("7", app.Display());
                // A single pasted number only fills the entry, so the tape stays at eight lines.
                Clipboard.SetText("42");
                app.Key(Keys.Control | Keys.V);
                Assert.Equal("42", app.Display());
                Assert.Equal(8, app.Tape().Count);
            });
        }

        [Fact]
        public void Copy_AnswerTapeAndExcel_EmptyTapeSaysSo()
        {
            Ui.Run(app =>
            {
                // Ctrl+Shift+C copies the tape as text, and on an empty tape it only reports that.
                app.Key(Keys.Control | Keys.Shift | Keys.C);
                Assert.Equal("テープが空です", app.Status());
                app.Type("1234.5+1000=");
                // Ctrl+C copies the answer without group separators.
                app.Key(Keys.Control | Keys.C);
                Assert.Equal("2234.5", Clipboard.GetText());
                app.Key(Keys.Control | Keys.Shift | Keys.C);
                Assert.Contains("2,234.5  =", Clipboard.GetText());
                // A note starting with = gets an apostrophe in the Excel copy so it is not read as
                // a formula.
                app.Tape()[0].Note = "=1+1";
                app.Menu("Excel に貼れる形でコピー");
                Assert.StartsWith("記号\t数\t途中の答え\tメモ\r\n+\t1234.5\t1234.5\t'=1+1\r\n", Clipboard.GetText());
            });
        }

        [Fact]
        public void Save_TextAndCsvThroughSaveDialog()
        {
            string txt = Path.Combine(Ui.Data, "テープ.txt"), csv = Path.Combine(Ui.Data, "テープ.csv");
            Ui.Run(app =>
            {
                // The save dialog's file-name box starts with a default name beginning テープ_. The
                // helper replaces it with the target path and presses Save.
                Action<string> saveAs = path => Ui.Answer("Save As", f => { Ui.Controls(f).OfType<ComboBox>().Single(c => c.Text.StartsWith("テープ_")).Text = path; Ui.Ok(f, "Save"); });
                app.Type("1000-250=");
                saveAs(txt);
                // Each Answer is armed before its command, since the dialog blocks until answered.
                app.Key(Keys.Control | Keys.S);
                saveAs(csv);
                app.Menu("Excel 用 CSV で保存…");
            });
            // The CSV must start with the three-byte UTF-8 byte-order mark, which is checked apart
            // from the text after it.
            var utf8 = new System.Text.UTF8Encoding(true);
            Assert.Equal("1,000  +\r\n250  -\r\n----------\r\n750  =\r\n".Replace("\r\n", Environment.NewLine), File.ReadAllText(txt));
            var bytes = File.ReadAllBytes(csv);
            Assert.Equal(utf8.GetPreamble(), bytes.Take(3));
            Assert.Equal("記号,数,途中の答え,メモ\r\n+,1000,1000,\r\n-,250,750,\r\n=,,750,\r\n", utf8.GetString(bytes, 3, bytes.Length - 3));
        }

        [Fact]
        public void Print_DateAndTapeReachThePrinter_PageAfterPage()
        {
            // Expects a printer that writes PDF files into HOME/PDF. Files present before the test
            // are excluded when looking for the new one.
            string pdfDir = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            var before = Directory.Exists(pdfDir) ? Directory.GetFiles(pdfDir, "*.pdf") : new string[0];
            Ui.Run(app =>
            {
                Clipboard.SetText(string.Join("\n", Enumerable.Range(1, 70)));
                app.Key(Keys.Control | Keys.V);
                app.Type("=");
                Ui.Answer("Print", f => Ui.Ok(f));
                app.Key(Keys.Control | Keys.P);
            });
            string pdf = null;
            // Polls up to 100 times at 200 ms, about 20 seconds, for the PDF. It then waits a
            // further half second before converting the file with pdftotext.
            for (int i = 0; i < 100 && pdf == null; i++)
            {
                Thread.Sleep(200);
                pdf = Directory.Exists(pdfDir) ? Directory.GetFiles(pdfDir, "*.pdf").Except(before).FirstOrDefault() : null;
            }
            Assert.NotNull(pdf);
            Thread.Sleep(500);
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", "\"" + pdf + "\" -") { RedirectStandardOutput = true, UseShellExecute = false });
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Contains(DateTime.Now.ToString("yyyy/MM/dd"), text);
            Assert.Contains("35 +", text);
            Assert.Contains("2,485 =", text);
            // A form feed that remains after trailing ones are trimmed means the text spans more
            // than one page.
            Assert.Contains("\f", text.TrimEnd('\f'));
        }

        [Fact]
        public void AlwaysOnTop_TogglesTicksAndSaves()
        {
            Ui.Run(app =>
            {
                // The setting is written to settings.txt at once, as top=True.
                app.Menu("いつも手前に表示");
                Assert.True(app.TopMost);
                Assert.True(app.Field<ToolStripMenuItem>("topItem").Checked);
                Assert.Contains("top=True", File.ReadAllText(Ui.File("settings.txt")));
            });
        }

        [Fact]
        public void Help_ShowsUsage()
        {
            string text = null;
            Ui.Run(app =>
            {
                // The usage window is captured and closed by the timer, since the menu opens it
                // modally.
                Ui.Answer("ネコテープ電卓の使い方", f => { text = Ui.Text(f); f.Close(); });
                app.Menu("使い方");
            });
            Assert.Contains("Ctrl+Alt+C でどこからでも呼び出せます", text);
        }

        [Fact]
        public void Keep_TapeAndSettingsComeBack_BadSettingsIgnored()
        {
            // The first run sets up the tape and settings. Later runs pass fresh: false, so they
            // read the same data folder back.
            Ui.Run(app => { app.Type("5+6="); app.Menu("2"); app.Menu("8%"); });
            Ui.Run(app =>
            {
                Assert.Equal(3, app.Tape().Count);
                // 11 with 2 digits shows as 11.00.
                Assert.Equal("11.00", app.Display());
                Assert.EndsWith("2けた・四捨五入　税 8%", app.Status());
            }, fresh: false);
            // Bad values are ignored. tax=100 leaves the rate at 10%, and top=yes leaves the
            // window not on top. The off-screen position puts the window 60 pixels below the top
            // of the working area.
            File.WriteAllText(Ui.File("settings.txt"), "digits=7\nmode=Up\ntax=100\ntop=yes\nop=%\npos=-9000,-9000,340,600\njunk");
            Ui.Run(app =>
            {
                Assert.EndsWith("F　税 10%", app.Status());
                Assert.False(app.TopMost);
                var wa = Screen.PrimaryScreen.WorkingArea;
                Assert.Equal(wa.Top + 60, app.Top);
            }, fresh: false);
            // A position on screen is used as given.
            File.WriteAllText(Ui.File("settings.txt"), "pos=20,30,350,500");
            Ui.Run(app => Assert.Equal(new System.Drawing.Point(20, 30), app.Location), fresh: false);
        }

        [Fact]
        public void Hotkey_BringsMinimizedWindowBack()
        {
            Ui.Run(app =>
            {
                // Minimizing and restoring are waited for, since the window manager answers
                // asynchronously.
                app.WindowState = FormWindowState.Minimized;
                Ui.Wait(() => app.WindowState == FormWindowState.Minimized);
                Assert.Equal(FormWindowState.Minimized, app.WindowState);
                // The message is passed straight to the private WndProc, and the window must
                // return to Normal.
                var m = Message.Create(app.Handle, 0x0312, (IntPtr)1, IntPtr.Zero);
                app.Call("WndProc", m);
                Ui.Wait(() => app.WindowState == FormWindowState.Normal);
                Assert.Equal(FormWindowState.Normal, app.WindowState);
            });
        }
    }
}
