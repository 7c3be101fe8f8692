/*
 * Runs a single-window tape calculator: keypad buttons and typed characters go through Press, and
 * shortcut keys go either to Press or straight to the copy, edit, undo and file handlers. Most of
 * these append or change Line records in tape and then call Changed, which rebuilds res from the
 * whole tape through Tape.Run, resizes the owner-drawn list, refreshes the display and saves the
 * tape and settings to the application-data folder. Each action that alters the tape first calls
 * Snap, which pushes a serialized copy of the tape plus pendingOp for Undo to restore. The number
 * being typed lives only in entry, and its operator in pendingOp, until an operator, =, %, a tax
 * key or a paste commits it to the tape. A named mutex allows one running copy, and a global
 * Ctrl+Alt+C hotkey brings the window forward.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuareDex
{
    class App : Form
    {
        static readonly Color AMBER = Color.FromArgb(245, 158, 11);
        static readonly Color CREAM = Color.FromArgb(255, 250, 242);
        static readonly Color INK = Color.FromArgb(34, 34, 34);
        static readonly Color PAPER = Color.FromArgb(255, 253, 247);
        static readonly Color GRAY = Color.FromArgb(140, 130, 120);

        /// <summary>
        /// Folder holding tape.txt and settings.txt; it is created on each save if missing.
        /// </summary>
        readonly string dir;
        /// <summary>
        /// The tape is the source of truth: the list box only holds blank placeholders, and
        /// res.Running is indexed in step with this list.
        /// </summary>
        List<Line> tape = new List<Line>();
        readonly Stack<string> undo = new Stack<string>();  // テープの変更を取り消すための記録
        /// <summary>
        /// Digits -1 means no fixed rounding ("F"); 0 to 3 are decimal places, applied with Mode
        /// when results are formatted.
        /// </summary>
        Rounding rd = new Rounding();
        decimal taxRate = 10m;
        string entry = "", pendingOp = "+";                 // 今入力中の数、記号未確定の足し引き
        /// <summary>
        /// Rebuilt by every Changed call, so Totals, Running, GT and Error always describe the
        /// current tape; it is null until the first Changed or ShowDisplay.
        /// </summary>
        Result res;
        bool tapeUnread;                                    // あるのに読めなかった tape.txt は上書きしない

        ListBox list;
        Label disp, info, opMark;
        ToolStripMenuItem topItem;
        Timer toast;
        Font mono = new Font("Consolas", 11), monoB = new Font("Consolas", 11, FontStyle.Bold), small = new Font("Yu Gothic UI", 8.5f);

        public App()
        {
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuareDexCalc");
            Text = "ネコテープ電卓";
            Font = new Font("Yu Gothic UI", 9.5f);
            BackColor = CREAM;
            ClientSize = new Size(340, 600);
            MinimumSize = new Size(300, 480);
            KeyPreview = true;
            StartPosition = FormStartPosition.Manual;
            // Falls back to the default form icon if the executable's icon cannot be read.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var menu = new MenuStrip { BackColor = CREAM, Padding = new Padding(4, 1, 0, 1) };
            var tapeMenu = new ToolStripMenuItem("テープ");
            tapeMenu.DropDownItems.Add("答えをコピー (Ctrl+C)", null, (s, e) => CopyAnswer());
            tapeMenu.DropDownItems.Add("テープを文字でコピー (Ctrl+Shift+C)", null, (s, e) => CopyText());
            tapeMenu.DropDownItems.Add("Excel に貼れる形でコピー", null, (s, e) => CopyExcel());
            tapeMenu.DropDownItems.Add("テキストで保存…", null, (s, e) => SaveAs(false));
            tapeMenu.DropDownItems.Add("Excel 用 CSV で保存…", null, (s, e) => SaveAs(true));
            tapeMenu.DropDownItems.Add("印刷…", null, (s, e) => PrintTape());
            tapeMenu.DropDownItems.Add(new ToolStripSeparator());
            tapeMenu.DropDownItems.Add("もとに戻す (Ctrl+Z)", null, (s, e) => Undo());
            tapeMenu.DropDownItems.Add("テープを全部消す", null, (s, e) => ClearAll());

            var setMenu = new ToolStripMenuItem("設定");
            var digMenu = new ToolStripMenuItem("小数のけた");
            // -1 stands for the "F" setting, which leaves results unrounded; the same value range
            // is what LoadAll accepts from settings.txt.
            foreach (int d in new[] { -1, 0, 1, 2, 3 })
            {
                var mi = new ToolStripMenuItem(d < 0 ? "F（そのまま）" : d == 0 ? "0（整数）" : d.ToString()) { Tag = d };
                // Changed(false) recomputes and repaints every line under the new rounding without
                // scrolling the tape.
                mi.Click += (s, e) => { rd.Digits = d; Changed(false); };
                digMenu.DropDownItems.Add(mi);
            }
            var modeMenu = new ToolStripMenuItem("はした");
            foreach (var mode in new[] { RoundMode.Cut, RoundMode.Half, RoundMode.Up })
            {
                // The Tag is later matched by type in Ticks, so the digits items carry int, these
                // carry RoundMode and the tax items carry decimal.
                var mi = new ToolStripMenuItem(mode == RoundMode.Half ? "四捨五入" : mode == RoundMode.Cut ? "切り捨て" : "切り上げ") { Tag = mode };
                mi.Click += (s, e) => { rd.Mode = mode; Changed(false); };
                modeMenu.DropDownItems.Add(mi);
            }
            var taxMenu = new ToolStripMenuItem("税率");
            foreach (decimal tr in new[] { 10m, 8m })
            {
                var mi = new ToolStripMenuItem(tr + "%") { Tag = tr };
                mi.Click += (s, e) => { taxRate = tr; Changed(false); };
                taxMenu.DropDownItems.Add(mi);
            }
            // TopMost is saved at once, because nothing else triggers SaveAll until the tape or
            // another setting changes.
            topItem = new ToolStripMenuItem("いつも手前に表示", null, (s, e) => { TopMost = !TopMost; SaveAll(); Ticks(); });
            setMenu.DropDownItems.AddRange(new ToolStripItem[] { digMenu, modeMenu, taxMenu, topItem });
            // Check marks are refreshed each time the settings menu opens, so they follow values
            // loaded from disk or changed elsewhere.
            setMenu.DropDownOpening += (s, e) => Ticks();
            menu.Items.Add(tapeMenu);
            menu.Items.Add(setMenu);
            menu.Items.Add(new ToolStripMenuItem("使い方", null, (s, e) => MessageBox.Show(this,
                "・数を打って + − × ÷ を押すと、テープに1行ずつ残ります。= で答え、GT は = の答えの合計\n" +
                "・テープの行をダブルクリック（または F2）で数・記号・メモを直せます。合計も直ります\n" +
                "・Delete で行を消す、Ctrl+Z でもどす\n" +
                "・Excel などから数の列をコピーして Ctrl+V すると、まとめて足します\n" +
                "・%：1000 + 10 % で 1,100（割増）、1000 × 8 % で 80\n" +
                "・税込・税抜をもう一度押すと税額、9 ÷ 36 % で 25\n" +
                "・Ctrl+C で答えだけコピー、Ctrl+Shift+C でテープを文字でコピー\n" +
                "・Ctrl+Alt+C でどこからでも呼び出せます\n" +
                "・テープは自動で保存され、次に開いた時も残っています", "ネコテープ電卓の使い方")));
            // Ticks finds the settings menu as MainMenuStrip.Items[1], so the order of the two Add
            // calls above matters.
            MainMenuStrip = menu;

            // Owner-drawn with fixed 24-pixel rows; DrawLine paints each row from tape, and the
            // same height is used by Changed to work out how many rows fit.
            list = new ListBox
            {
                Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 24,
                BorderStyle = BorderStyle.None, BackColor = PAPER, IntegralHeight = false,
                SelectionMode = SelectionMode.One, TabStop = false
            };
            list.DrawItem += DrawLine;
            list.DoubleClick += (s, e) => EditLine(list.SelectedIndex);

            disp = new Label
            {
                Dock = DockStyle.Top, Height = 54, TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Consolas", 24, FontStyle.Bold), ForeColor = INK, BackColor = Color.White,
                Padding = new Padding(0, 0, 10, 0)
            };
            opMark = new Label
            {
                Width = 34, Height = 54, Dock = DockStyle.Left, TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Yu Gothic UI", 14, FontStyle.Bold), ForeColor = AMBER, BackColor = Color.White
            };
            // The operator mark sits inside the display label, docked to its left edge.
            disp.Controls.Add(opMark);
            info = new Label
            {
                Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft,
                Font = small, ForeColor = GRAY, Padding = new Padding(6, 0, 0, 0)
            };

            var pad = Keypad();
            // Docking runs from the last added control to the first, so info takes the top of the
            // panel, disp sits below it and the keypad fills the rest; on the form the menu docks
            // first, then the bottom panel, and the list fills what is left.
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 326 };
            pad.Dock = DockStyle.Fill;
            bottom.Controls.Add(pad);
            bottom.Controls.Add(disp);
            bottom.Controls.Add(info);
            Controls.Add(list);
            Controls.Add(bottom);
            Controls.Add(menu);

            // Created before LoadAll and RefreshAll because ShowDisplay reads toast.Enabled during
            // the first refresh.
            toast = new Timer { Interval = 2500 };
            // When a message expires, ShowDisplay rewrites the info line, which it skips while the
            // timer is running.
            toast.Tick += (s, e) => { toast.Stop(); ShowDisplay(); };

            // Settings must be loaded before the first Changed call, since that call formats with
            // rd and immediately saves whatever state is in memory.
            LoadAll();
            RefreshAll();
            FormClosing += (s, e) => SaveAll();
            // BeginInvoke delays the trim until the shown window has finished its first layout and
            // paint.
            Shown += (s, e) => BeginInvoke(new Action(Trim));
            Deactivate += (s, e) => Trim();
        }

        TableLayoutPanel Keypad()
        {
            // Twenty-five keys fill the 5×5 grid row by row, so their order here is their place on
            // screen.
            string[] keys = { "税込", "税抜", "GT", "%", "÷", "7", "8", "9", "×", "⌫", "4", "5", "6", "-", "C", "1", "2", "3", "+", "=", "0", "00", ".", "メモ", "AC" };
            var p = new TableLayoutPanel { ColumnCount = 5, RowCount = 5, Padding = new Padding(4), BackColor = CREAM };
            for (int i = 0; i < 5; i++) { p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20)); p.RowStyles.Add(new RowStyle(SizeType.Percent, 20)); }
            foreach (var k in keys)
            {
                // Counts "0"–"9", "00" and "." as number keys for the larger bold font and white
                // background.
                bool isNum = (k.Length <= 2 && char.IsDigit(k[0])) || k == ".";
                // The length check keeps the substring test from matching multi-character keys.
                bool isOp = "+-×÷=".Contains(k) && k.Length == 1;
                var b = new Button
                {
                    Text = k == "-" ? "−" : k, Dock = DockStyle.Fill, Margin = new Padding(3),
                    Font = new Font("Yu Gothic UI", isNum || isOp ? 14 : 10.5f, isNum || isOp ? FontStyle.Bold : FontStyle.Regular),
                    BackColor = k == "=" ? AMBER : isOp ? Color.FromArgb(255, 236, 200) : isNum ? Color.White : Color.FromArgb(246, 240, 230),
                    ForeColor = k == "=" ? Color.White : INK,
                    FlatStyle = FlatStyle.Flat, Tag = k, TabStop = false
                };
                b.FlatAppearance.BorderColor = Color.FromArgb(225, 214, 196);
                b.Click += (s, e) => Press((string)((Button)s).Tag);
                p.Controls.Add(b);
            }
            return p;
        }

        void Press(string k)
        {
            // Digit keys and "00" both land here; a leading "0" is replaced, so "0" then "5" gives
            // "5".
            if (k.Length == 1 && char.IsDigit(k[0]) || k == "00")
            {
                // Caps input at 15 digits, not counting sign or point: "-123.45" counts as 5.
                if (entry.Replace("-", "").Replace(".", "").Length < 15)
                    entry = (entry == "0" ? "" : entry) + k;
                // Pressing "00" on an empty entry gives "0" rather than a doubled zero.
                if (entry == "00") entry = "0";
            }
            else switch (k)
            {
                case ".":
                    // A point typed first becomes "0.", and a second point is ignored.
                    if (!entry.Contains(".")) entry = (entry.Length == 0 ? "0" : entry) + ".";
                    break;
                case "⌫":
                    if (entry.Length > 0) entry = entry.Substring(0, entry.Length - 1);
                    break;
                case "C":
                    entry = "";
                    break;
                case "AC":
                    ClearAll();
                    return;
                case "GT":
                    // GT places the grand total of all = answers into entry, so the next operator
                    // or = uses it like a typed number.
                    if (res.Totals.Count == 0) { Toast("GT は = の答えの合計です"); return; }
                    entry = res.GT.ToString(CultureInfo.InvariantCulture);
                    ShowDisplay();
                    Toast("GT " + Tape.Fmt(res.GT, rd.Digits) + "（続けて + などで使えます）");
                    return;
                case "メモ":
                    // The memo goes on the selected line, or on the last line when nothing is
                    // selected.
                    EditLine(list.SelectedIndex >= 0 ? list.SelectedIndex : tape.Count - 1, noteOnly: true);
                    return;
                case "+":
                case "-":
                case "×":
                case "÷":
                    Op(k);
                    return;
                case "=":
                    Equal();
                    return;
                case "%":
                    Percent();
                    return;
                case "税込":
                case "税抜":
                    Tax(k);
                    return;
                default:
                    return;
            }
            // Only the editing branches (digits, ".", ⌫, C) reach here; every other key returns
            // after its handler has updated the display.
            ShowDisplay();
        }

        decimal? Entry()
        {
            // A trailing point is parsed as ".0", so "12." reads as 12; an empty entry or a lone
            // "-" means no number.
            return entry.Length == 0 || entry == "-" ? (decimal?)null : Tape.ParseNum(entry.EndsWith(".") ? entry + "0" : entry);
        }

        bool AfterTotal() { return tape.Count > 0 && tape[tape.Count - 1].IsTotal; }

        /// <summary>
        /// After a total, the last answer is brought onto the tape as a "+" line noted as the
        /// previous answer, so a new calculation can continue from it.
        /// </summary>
        void Carry()
        {
            if (AfterTotal() && res.Totals.Count > 0)
                tape.Add(new Line("+", res.Totals.Last(), "前の答え"));
        }

        void Op(string op)
        {
            var e = Entry();
            // A typed number is committed with the operator chosen before it; the new operator
            // then waits in pendingOp for the next number.
            if (e != null) { Snap(); tape.Add(new Line(pendingOp, e.Value, "")); entry = ""; }
            else if (AfterTotal() && op != "+" && op != "-") { Snap(); Carry(); }
            pendingOp = op;
            Changed();
        }

        void Equal()
        {
            var e = Entry();
            // Ignores = when nothing is typed and there is either no tape or a total already ends
            // it, so = never adds two total lines in a row.
            if (e == null && (tape.Count == 0 || AfterTotal())) return;
            Snap();
            if (e != null) tape.Add(new Line(pendingOp, e.Value, ""));
            // The total line carries 0; its value shown on the tape comes from res.Running.
            tape.Add(new Line("=", 0, ""));
            entry = ""; pendingOp = "+";
            Changed();
        }

        void Percent()
        {
            var e = Entry();
            if (e == null) { Toast("数を打ってから % を押します（1000 + 10 % で 1,100）"); return; }
            Snap();
            // Turns the pending operator into a percent line: "+" gives "+%", "-" gives "-%", "÷"
            // gives "÷%", and anything else gives "×%".
            tape.Add(new Line(pendingOp == "+" ? "+%" : pendingOp == "-" ? "-%" : pendingOp == "÷" ? "÷%" : "×%", e.Value, ""));
            entry = "";
            pendingOp = "+";
            Changed();
        }

        void Tax(string k)
        {
            var e = Entry();
            int n = tape.Count;
            // Pressing the same tax key again with nothing typed shows the tax amount without
            // changing the tape: with running values of 1,000 and 1,100 on the last two lines, 100
            // is shown.
            if (e == null && n >= 2 && tape[n - 1].Op == k && res.Running[n - 1] != null && res.Running[n - 2] != null)
            {
                decimal diff = Math.Abs(res.Running[n - 1].Value - res.Running[n - 2].Value);
                disp.Text = Tape.Fmt(diff, rd.Digits);
                opMark.Text = "税";
                Toast("税額 " + Tape.Fmt(diff, rd.Digits) + "（" + k + " " + tape[n - 1].Val + "%）");
                return;
            }
            // With nothing typed and no earlier answer to carry, there is no amount to tax.
            if (e == null && (tape.Count == 0 || AfterTotal()) && res.Totals.Count == 0) { Toast("金額を打ってから押します"); return; }
            Snap();
            // A new amount typed after a total or on an empty tape starts with "+"; otherwise it
            // takes the pending operator. With no amount typed, Carry brings the last answer
            // forward.
            if (e != null) tape.Add(new Line(AfterTotal() || tape.Count == 0 ? "+" : pendingOp, e.Value, ""));
            else Carry();
            // The tax line stores the current tax rate as its value, so later rate changes do not
            // alter existing lines.
            tape.Add(new Line(k, taxRate, ""));
            entry = ""; pendingOp = "+";
            Changed();
        }

        void EditLine(int i, bool noteOnly = false)
        {
            // Also catches a SelectedIndex of -1 and an empty tape.
            if (i < 0 || i >= tape.Count) return;
            var l = tape[i];
            using (var f = new Form
            {
                Text = noteOnly ? "メモ" : (i + 1) + "行目を直す", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(300, noteOnly ? 90 : 150), Font = Font, BackColor = CREAM,
                ShowInTaskbar = false
            })
            {
                var ops = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 70, Top = 12, Width = 90 };
                ops.Items.AddRange(Tape.Ops);
                ops.SelectedItem = l.Op;
                // Total lines have no editable value, so the box starts empty.
                var val = new TextBox { Left = 70, Top = 44, Width = 210, Text = l.IsTotal ? "" : l.Val.ToString(CultureInfo.InvariantCulture), TextAlign = HorizontalAlignment.Right };
                var note = new TextBox { Left = 70, Top = noteOnly ? 14 : 76, Width = 210, Text = l.Note, MaxLength = 60 };
                var ok = new Button { Text = "OK", Left = 124, Top = noteOnly ? 50 : 110, Width = 75, DialogResult = DialogResult.OK };
                var no = new Button { Text = "やめる", Left = 205, Top = ok.Top, Width = 75, DialogResult = DialogResult.Cancel };
                if (!noteOnly)
                {
                    f.Controls.Add(new Label { Text = "記号", Left = 12, Top = 15, AutoSize = true });
                    f.Controls.Add(new Label { Text = "数", Left = 12, Top = 47, AutoSize = true });
                    f.Controls.Add(ops); f.Controls.Add(val);
                }
                f.Controls.Add(new Label { Text = "メモ", Left = 12, Top = noteOnly ? 17 : 79, AutoSize = true });
                f.Controls.Add(note); f.Controls.Add(ok); f.Controls.Add(no);
                f.AcceptButton = ok; f.CancelButton = no;
                f.Shown += (s, e) => { var t = noteOnly || l.IsTotal ? note : val; t.Focus(); t.SelectAll(); };
                // Cancelling returns before Snap, so it leaves no undo entry.
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // Memo-only edits and lines switched to "=" keep the old value; text that cannot
                // be parsed becomes decimal.MinValue, used here as a "not a number" marker.
                decimal num = noteOnly || (string)ops.SelectedItem == "=" ? l.Val : (Tape.ParseNum(val.Text) ?? decimal.MinValue);
                if (num == decimal.MinValue) { Toast("数として読めませんでした"); return; }
                // The snapshot is taken only after the input has been checked, so a rejected edit
                // leaves the undo stack unchanged.
                Snap();
                l.Note = note.Text.Trim();
                if (!noteOnly) { l.Op = (string)ops.SelectedItem; l.Val = num; }
                Changed();
                // Reselects the edited row, because Changed may have scrolled the list.
                list.SelectedIndex = i;
            }
        }

        void DeleteLine(int i)
        {
            if (i < 0 || i >= tape.Count) return;
            Snap();
            tape.RemoveAt(i);
            Changed();
            // Moves the selection to the line that took the deleted one's place, or to the new
            // last line.
            if (tape.Count > 0) list.SelectedIndex = Math.Min(i, tape.Count - 1);
            Toast("1行消しました（Ctrl+Z でもどす）");
        }

        void ClearAll()
        {
            // On an empty tape AC only clears the entry, with no snapshot and no message.
            if (tape.Count == 0) { entry = ""; ShowDisplay(); return; }
            Snap();
            tape.Clear();
            entry = ""; pendingOp = "+";
            Changed();
            Toast("全部消しました（Ctrl+Z でもどす）");
        }

        void Snap()
        {
            undo.Push(Tape.Save(tape) + "\u0001" + pendingOp);
            // Once there are more than 200 snapshots, keeps the 100 newest: Take reads from the
            // top of the stack, and Reverse restores the order so the newest is pushed last and
            // ends on top.
            if (undo.Count > 200) { var old = undo.Take(100).Reverse().ToList(); undo.Clear(); old.ForEach(undo.Push); }
        }

        void Undo()
        {
            if (undo.Count == 0) { Toast("もどせる物がありません"); return; }
            var s = undo.Pop().Split('\u0001');
            tape = Tape.Load(s[0]);
            // A snapshot without the separator restores "+" as the pending operator.
            pendingOp = s.Length > 1 ? s[1] : "+";
            Changed();
        }

        void PasteNumbers()
        {
            string cb = "";
            try { cb = Clipboard.GetText(); } catch { }
            // Splits the clipboard on line breaks and tabs, so a column or a row copied from a
            // spreadsheet both work; cells that do not parse are dropped.
            var nums = cb.Split(new[] { '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(x => Tape.ParseNum(x)).Where(x => x != null).Select(x => x.Value).ToList();
            if (nums.Count == 0) { Toast("貼れる数がありませんでした"); return; }
            // A single number is only put into entry, so it can still be edited or used with any
            // operator.
            if (nums.Count == 1) { entry = nums[0].ToString(CultureInfo.InvariantCulture); ShowDisplay(); return; }
            Snap();
            // A number already typed is committed first with its own operator, which also resets
            // pendingOp to "+".
            if (Entry() != null) { tape.Add(new Line(pendingOp, Entry().Value, "")); entry = ""; pendingOp = "+"; }
            // Pasted numbers are all subtracted when "-" is pending and otherwise all added,
            // including when × or ÷ is pending.
            foreach (var n in nums) tape.Add(new Line(pendingOp == "-" ? "-" : "+", n, ""));
            pendingOp = "+";
            Changed();
            Toast(nums.Count + " 個の数を足しました");
        }

        void Changed(bool scroll = true)
        {
            // Every change reruns the whole tape, so edits to earlier lines flow through to all
            // later running values and totals.
            res = Tape.Run(tape, rd);
            list.BeginUpdate();
            while (list.Items.Count < tape.Count) list.Items.Add("");
            while (list.Items.Count > tape.Count) list.Items.RemoveAt(list.Items.Count - 1);
            list.EndUpdate();
            list.Invalidate();
            // Scrolls so the last line is at the bottom: 30 lines in a 240-pixel list of 24-pixel
            // rows gives TopIndex 30 − 10 = 20.
            if (scroll && tape.Count > 0) list.TopIndex = Math.Max(0, tape.Count - list.ClientSize.Height / list.ItemHeight);
            ShowDisplay();
            // Saving on every change is what keeps the tape across restarts.
            SaveAll();
        }

        void RefreshAll() { Changed(); }

        void ShowDisplay()
        {
            // Covers calls made before the first Changed, when res is still null.
            if (res == null) res = Tape.Run(tape, rd);
            var e = Entry();
            disp.Text = entry.Length > 0
                ? (e != null ? Tape.Fmt(e.Value, -1) + (entry.EndsWith(".") ? "." : "") : entry)
                : Tape.Fmt(res.Pending ? res.Current : (res.Totals.Count > 0 ? res.Totals.Last() : 0), rd.Digits);
            // Shows the pending operator while a number or calculation is open, and "=" once the
            // tape ends in a total.
            opMark.Text = res.Pending || entry.Length > 0 ? (pendingOp == "-" ? "−" : pendingOp) : "=";
            // The status line is left alone while a toast message is still showing.
            if (!toast.Enabled)
            {
                info.Text = res.Error.Length > 0 ? "⚠ " + res.Error :
                    (res.Totals.Count > 0 ? "GT " + Tape.Fmt(res.GT, rd.Digits) + "　" : "") +
                    (res.Count > 0 ? res.Count + " 件　" : "") +
                    (rd.Digits < 0 ? "F" : rd.Digits + "けた・" + (rd.Mode == RoundMode.Cut ? "切り捨て" : rd.Mode == RoundMode.Half ? "四捨五入" : "切り上げ")) +
                    "　税 " + taxRate + "%";
            }
            info.ForeColor = res.Error.Length > 0 ? Color.Firebrick : GRAY;
        }

        /// <summary>
        /// Restarting the timer gives each message its full 2.5 seconds, even if another one was
        /// showing.
        /// </summary>
        void Toast(string t)
        {
            info.Text = t;
            info.ForeColor = Color.FromArgb(163, 95, 0);
            toast.Stop();
            toast.Start();
        }

        void Ticks()
        {
            // OfType skips separators; each option's Tag type decides which setting it is compared
            // with.
            foreach (var m in ((ToolStripMenuItem)MainMenuStrip.Items[1]).DropDownItems.OfType<ToolStripMenuItem>())
                foreach (var c in m.DropDownItems.OfType<ToolStripMenuItem>())
                    c.Checked = c.Tag is int ? (int)c.Tag == rd.Digits : c.Tag is RoundMode ? (RoundMode)c.Tag == rd.Mode : c.Tag is decimal && (decimal)c.Tag == taxRate;
            topItem.Checked = TopMost;
        }

        void DrawLine(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= tape.Count) return;
            var l = tape[e.Index];
            var g = e.Graphics;
            var r = e.Bounds;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            // Each row paints its own background, since owner drawing replaces the default
            // selection colour.
            using (var back = new SolidBrush(sel ? Color.FromArgb(255, 236, 200) : PAPER)) g.FillRectangle(back, r);
            // A thin rule above each total line separates it from the lines it sums.
            if (l.IsTotal) using (var pen = new Pen(Color.FromArgb(200, 190, 175))) g.DrawLine(pen, r.Left + 8, r.Top + 1, r.Right - 8, r.Top + 1);
            decimal? ans = res.Running[e.Index];
            string num = Tape.Show(l, ans, rd.Digits);
            // The number is right-aligned 10 pixels in from the edge; lines with no running value
            // turn red when the tape has an error, and subtraction lines are drawn in a darker
            // red.
            TextRenderer.DrawText(g, num, l.IsTotal ? monoB : mono, new Rectangle(r.Left, r.Top, r.Width - 10, r.Height),
                ans == null && !l.IsTotal && res.Error.Length > 0 ? Color.Firebrick : (l.Op == "-" || l.Op == "-%") ? Color.FromArgb(200, 60, 40) : INK,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            // Tax and percent lines also show the value they produce, after an arrow, ahead of the
            // note.
            string mid = (l.Op == "税込" || l.Op == "税抜" || l.Op.EndsWith("%")) && ans != null ? "→ " + Tape.Fmt(ans.Value, rd.Digits) + "　" : "";
            // The note area stops about 140 pixels short of the right edge so it stays clear of
            // the number, and long notes end in an ellipsis.
            TextRenderer.DrawText(g, mid + l.Note, small, new Rectangle(r.Left + 8, r.Top, r.Width - 150, r.Height), GRAY,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Shortcuts act only while this window is active, so keys typed into the edit dialog
            // reach its own controls.
            if (Form.ActiveForm != this) return base.ProcessCmdKey(ref msg, keyData);
            switch (keyData)
            {
                case Keys.Return: Press("="); return true;
                // Escape clears the entry and also drops the selection, so a later Delete clears
                // the entry instead of deleting a line.
                case Keys.Escape: Press("C"); list.ClearSelected(); return true;
                case Keys.Back: Press("⌫"); return true;
                case Keys.Delete:
                    if (list.SelectedIndex >= 0) DeleteLine(list.SelectedIndex);
                    else Press("C");
                    return true;
                // F2 edits the selected line, or the last one when nothing is selected.
                case Keys.F2: EditLine(list.SelectedIndex >= 0 ? list.SelectedIndex : tape.Count - 1); return true;
                case Keys.Up:
                    // Up moves to the last line when nothing (or the first line) is selected,
                    // otherwise to the line above.
                    if (tape.Count > 0) list.SelectedIndex = list.SelectedIndex <= 0 ? tape.Count - 1 : list.SelectedIndex - 1;
                    return true;
                case Keys.Down:
                    if (list.SelectedIndex >= 0)
                    {
                        // Down moves to the next line, and past the last one it drops the
                        // selection.
                        if (list.SelectedIndex < tape.Count - 1) list.SelectedIndex += 1;
                        else list.ClearSelected();
                    }
                    return true;
                case Keys.Control | Keys.C: CopyAnswer(); return true;
                case Keys.Control | Keys.Shift | Keys.C: CopyText(); return true;
                case Keys.Control | Keys.V: PasteNumbers(); return true;
                case Keys.Control | Keys.Z: Undo(); return true;
                case Keys.Control | Keys.S: SaveAs(false); return true;
                case Keys.Control | Keys.P: PrintTape(); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            char c = e.KeyChar;
            string k = null;
            // Typed characters become keypad keys: a comma also acts as a point, "*", "x" and "X"
            // multiply, and "t" or "T" adds tax.
            if (c >= '0' && c <= '9') k = c.ToString();
            else if (c == '.' || c == ',') k = ".";
            else if (c == '+') k = "+";
            else if (c == '-') k = "-";
            else if (c == '*' || c == 'x' || c == 'X') k = "×";
            else if (c == '/') k = "÷";
            else if (c == '%') k = "%";
            else if (c == '=') k = "=";
            else if (c == 't' || c == 'T') k = "税込";
            if (k != null) { Press(k); e.Handled = true; return; }
            base.OnKeyPress(e);
        }

        void CopyAnswer()
        {
            var e = Entry();
            // Copies the typed number if there is one, otherwise the same value the display shows.
            decimal v = e ?? (res.Pending ? res.Current : (res.Totals.Count > 0 ? res.Totals.Last() : 0));
            try
            {
                // With fixed digits the value is rounded and written without separators: "0.##"
                // with 2 digits turns 1234.5 into "1234.5", and with 0 digits "0." gives "1234."
                // before the trailing point is trimmed.
                Clipboard.SetText(rd.Digits >= 0
                    ? rd.Apply(v).ToString("0." + new string('#', Math.Max(rd.Digits, 0)), CultureInfo.InvariantCulture).TrimEnd('.')
                    : Tape.Fmt(v, -1).Replace(",", ""));
                Toast("答え " + Tape.Fmt(v, rd.Digits) + " をコピーしました（区切りなし）");
            }
            catch { Toast("コピーできませんでした"); }
        }

        void CopyExcel()
        {
            if (tape.Count == 0) { Toast("テープが空です"); return; }
            try { Clipboard.SetText(Tape.ToCsv(tape, rd, '\t')); Toast("Excel に貼れる形でコピーしました"); }
            catch { Toast("コピーできませんでした"); }
        }

        void CopyText()
        {
            if (tape.Count == 0) { Toast("テープが空です"); return; }
            try { Clipboard.SetText(Tape.ToText(tape, rd)); Toast("テープを文字でコピーしました"); }
            catch { Toast("コピーできませんでした"); }
        }

        void SaveAs(bool csv)
        {
            if (tape.Count == 0) { Toast("テープが空です"); return; }
            using (var dlg = new SaveFileDialog { Filter = csv ? "CSV (*.csv)|*.csv" : "テキスト (*.txt)|*.txt", FileName = "テープ_" + DateTime.Now.ToString("yyyyMMdd_HHmm") })
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // Both formats are written as UTF-8 with a byte-order mark.
                    try { File.WriteAllText(dlg.FileName, csv ? Tape.ToCsv(tape, rd, ',') : Tape.ToText(tape, rd), new System.Text.UTF8Encoding(true)); Toast("保存しました"); }
                    catch (Exception e) { MessageBox.Show(this, "保存できませんでした: " + e.Message, Text); }
                }
        }

        void PrintTape()
        {
            if (tape.Count == 0) { Toast("テープが空です"); return; }
            // The print header is the current date and time, followed by the same text as the text
            // copy.
            var text = DateTime.Now.ToString("yyyy/MM/dd HH:mm") + "\n" + Tape.ToText(tape, rd);
            using (var pd = new System.Drawing.Printing.PrintDocument { DocumentName = "ネコテープ電卓" })
            using (var printFont = new Font("MS Gothic", 10.5f))
            {
                var lines = text.Replace("\r", "").Split('\n');
                // Shared by every page event through the closure, so each new page continues from
                // the first line not yet printed.
                int at = 0;
                pd.PrintPage += (s, e) =>
                {
                    float y = e.MarginBounds.Top, lh = printFont.GetHeight(e.Graphics);
                    // Prints lines until the next one would cross the bottom margin, then asks for
                    // another page if any lines remain.
                    while (at < lines.Length && y + lh < e.MarginBounds.Bottom) { e.Graphics.DrawString(lines[at++], printFont, Brushes.Black, e.MarginBounds.Left, y); y += lh; }
                    e.HasMorePages = at < lines.Length;
                };
                using (var dlg = new PrintDialog { Document = pd, UseEXDialog = true })
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        try { pd.Print(); }
                        catch (Exception e) { MessageBox.Show(this, "印刷できませんでした: " + e.Message, Text); }
            }
        }

        void SaveAll()
        {
            try
            {
                Directory.CreateDirectory(dir);
                // If an existing tape.txt could not be read at startup, it is not overwritten, so
                // it stays on disk.
                if (!tapeUnread) File.WriteAllText(Path.Combine(dir, "tape.txt"), Tape.Save(tape), new System.Text.UTF8Encoding(false));
                // When the window is maximized or minimized, its normal-state bounds are stored,
                // so restoring it never reopens at full-screen size.
                var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                var set = string.Join("\n", new[]
                {
                    "digits=" + rd.Digits, "mode=" + rd.Mode, "tax=" + taxRate, "top=" + TopMost,
                    "pos=" + b.X + "," + b.Y + "," + b.Width + "," + b.Height, "op=" + pendingOp
                });
                File.WriteAllText(Path.Combine(dir, "settings.txt"), set, System.Text.Encoding.UTF8);
            }
            catch { }
        }

        void LoadAll()
        {
            try { tape = Tape.Load(File.ReadAllText(Path.Combine(dir, "tape.txt"), System.Text.Encoding.UTF8)); }
            catch { tape = new List<Line>(); tapeUnread = File.Exists(Path.Combine(dir, "tape.txt")); }
            var wa = Screen.PrimaryScreen.WorkingArea;
            // The default position is the top right of the primary screen's working area, used
            // when settings.txt has no usable position.
            Location = new Point(wa.Right - Width - 40, wa.Top + 60);
            try
            {
                foreach (var line in File.ReadAllLines(Path.Combine(dir, "settings.txt"), System.Text.Encoding.UTF8))
                {
                    // Splits only at the first "=", so a value may itself contain "=".
                    var kv = line.Split(new[] { '=' }, 2);
                    if (kv.Length < 2) continue;
                    // Each key is accepted only within its valid range (digits -1 to 3, tax from 0
                    // to below 100, op one of the four operators); anything else keeps the
                    // default.
                    if (kv[0] == "digits" && int.TryParse(kv[1], out int d) && d >= -1 && d <= 3) rd.Digits = d;
                    if (kv[0] == "mode" && Enum.TryParse(kv[1], out RoundMode m)) rd.Mode = m;
                    if (kv[0] == "tax" && decimal.TryParse(kv[1], out decimal tr) && tr >= 0 && tr < 100) taxRate = tr;
                    if (kv[0] == "top" && bool.TryParse(kv[1], out bool t)) TopMost = t;
                    if (kv[0] == "op" && new[] { "+", "-", "×", "÷" }.Contains(kv[1])) pendingOp = kv[1];
                    if (kv[0] == "pos")
                    {
                        // Any part that is not an integer becomes int.MinValue, which then rejects
                        // the whole rectangle.
                        var n = kv[1].Split(',').Select(x => int.TryParse(x, out int v) ? v : int.MinValue).ToArray();
                        var rc = n.Length == 4 && n.All(v => v != int.MinValue) ? new Rectangle(n[0], n[1], n[2], n[3]) : Rectangle.Empty;
                        // A saved position is used only if it is at least the minimum width and
                        // overlaps the working area of some connected screen, so the window cannot
                        // reopen off-screen.
                        if (rc.Width >= MinimumSize.Width && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(rc))) Bounds = rc;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Win32 modifier flags for Alt, Control and no auto-repeat, together with the virtual-key
        /// code for C.
        /// </summary>
        const uint MOD_CONTROL_ALT_NOREPEAT = 0x1 | 0x2 | 0x4000, VK_C = 0x43;
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
        [DllImport("kernel32.dll")] static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr min, IntPtr max);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Registered against the window handle with id 1, which OnHandleDestroyed unregisters.
            RegisterHotKey(Handle, 1, MOD_CONTROL_ALT_NOREPEAT, VK_C);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            UnregisterHotKey(Handle, 1);
            base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref Message m)
        {
            // 0x0312 is WM_HOTKEY: it restores a minimized window, shows it and brings it to the
            // front.
            if (m.Msg == 0x0312)
            {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Show();
                Activate();
                return;
            }
            base.WndProc(ref m);
        }

        static void Trim()
        {
            // Collects garbage, then passes -1 for both sizes, which asks Windows to trim the
            // process working set; any failure is ignored.
            try { GC.Collect(); SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1)); } catch { }
        }

        [STAThread]
        static void Main()
        {
            bool first;
            // The named mutex is held for the whole Application.Run, so a second launch sees first
            // as false, shows a notice and exits.
            using (new System.Threading.Mutex(true, "QuareDexCalc_1", out first))
            {
                if (!first) { MessageBox.Show("ネコテープ電卓はもう開いています。", "ネコテープ電卓"); return; }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new App());
            }
        }
    }
}
