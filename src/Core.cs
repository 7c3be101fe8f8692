/*
 * Replays a calculator tape held as a list of Line entries, each an operator, a value and a note.
 * Tape.Run folds the entries into a Result with the answer after each line, a subtotal at each "="
 * and the last error, rounding after every step. Fmt, Show, ToText and ToCsv render that result,
 * and each calls Run itself, so no state is kept between calls. Save and Load turn the lines into
 * tab-separated text and back, and ParseNum reads typed numbers, including full-width digits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QuareDex
{
    // =============================================================
    //  Core.cs  — 計算エンジン（WPF/Forms に依存しない）
    // =============================================================

    //  行。
    public class Line
    {
        public decimal Val;
        public string Op = "+";   //  "+" "-" "×" "÷" "+%" "-%" "×%" "÷%" "税込" "税抜" "="
        public string Note = "";

        public Line() { }
        public Line(String op, decimal v, String note = "")
        {
            Op = op; Val = v; Note = note ?? "";
        }
        public bool IsTotal { get { return Op == "="; } }
        public Line Copy() { return new Line(Op, Val, Note); }
    }

    public enum RoundMode { Cut, Half, Up }

    public class Rounding
    {
        public int Digits = -1;                 //  -1＝そのまま
        public RoundMode Mode = RoundMode.Half;

        /// <summary>
        /// Scales by 10^Digits, rounds the magnitude and restores the sign, so rounding is
        /// symmetric about zero: Cut goes toward zero and Up goes away from it. Example with
        /// Digits=1 and Half: -2.35 gives x=-23.5, Floor(23.5+0.5)=24, so the result is -2.4.
        /// </summary>
        public decimal Apply(decimal v)
        {
            if (Digits < 0) return v;
            decimal f = 1;
            for (int i = 0; i < Digits; i++) f *= 10;
            decimal x = v * f;
            decimal ax = Math.Abs(x);
            decimal r;
            if (Mode == RoundMode.Cut)      r = Math.Floor(ax);
            else if (Mode == RoundMode.Up)  r = Math.Ceiling(ax);
            else                            r = Math.Floor(ax + 0.5m);
            return (x < 0 ? -r : r) / f;
        }
    }

    public class Result
    {
        /// <summary>
        /// Has one slot per input line. A slot stays null when its line was skipped after an error,
        /// or when it is a "=" that closes a failed section.
        /// </summary>
        public decimal?[] Running;          //  行ごとの途中の答え（項目がないのは null）
        public decimal Current;             //  いまの表示
        public bool Pending;
        public List<decimal> Totals = new List<decimal>();
        public String Error = "";
        /// <summary>
        /// Counts only "+" and "-" entries since the last "=". Multiply, divide and percent steps
        /// are not counted.
        /// </summary>
        public int Count;
        public decimal GT { get { return Totals.Sum(); } }
    }

    public static class Tape
    {
        public static readonly String[] Ops = { "+", "-", "×", "÷",
                                         "+%", "-%", "×%", "÷%", "税込", "税抜", "=" };

        /// <summary>
        /// A null rounding means no rounding, because Digits defaults to -1. An unknown Op throws
        /// FormatException, which is not caught here, so it reaches the caller.
        /// </summary>
        public static Result Run(IList<Line> lines, Rounding rd)
        {
            if (rd == null) rd = new Rounding();
            var res = new Result();
            res.Running = new decimal?[lines.Count];

            decimal acc = 0;
            bool pending = false;
            bool fail = false;
            int cnt = 0;

            for (int i = 0; i < lines.Count; i++)
            {
                var l = lines[i];

                // A "=" closes a section and records acc as a subtotal unless the section failed.
                // It then resets every piece of state, so the next section starts from zero.
                if (l.IsTotal)
                {
                    if (!fail) { res.Totals.Add(acc); res.Running[i] = acc; }
                    acc = 0; pending = false; fail = false; cnt = 0;
                    continue;
                }
                // After an error, lines are skipped until the next "=".
                if (fail) continue;

                try
                {
                    switch (l.Op)
                    {
                        // While pending is false, the first entry of a section loads its value:
                        // "+5" sets 5, "-5" sets -5, and "×5" or "÷5" also set 5.
                        case "+":  acc = pending ? acc + l.Val : l.Val; cnt++; break;
                        case "-":  acc = pending ? acc - l.Val : -l.Val; cnt++; break;
                        case "×":  acc = pending ? acc * l.Val : l.Val; break;
                        case "÷":
                            if (l.Val == 0) throw new DivideByZeroException();
                            acc = pending ? acc / l.Val : l.Val; break;
                        // Percent steps act on acc even at the start of a section, where acc is 0
                        // and the result stays 0. Example: acc 200 with "+%" 10 gives 200+20=220,
                        // and acc 30 with "÷%" 50 gives 60.
                        case "+%": acc = acc + acc * l.Val / 100; break;
                        case "-%": acc = acc - acc * l.Val / 100; break;
                        case "×%": acc = acc * l.Val / 100; break;
                        case "÷%":
                            if (l.Val == 0) throw new DivideByZeroException();
                            acc = acc * 100 / l.Val; break;
                        // Example with rate 10: 税込 turns 1000 into 1100, and 税抜 turns 1100 back
                        // into 1000.
                        case "税込": acc = acc * (100 + l.Val) / 100; break;
                        case "税抜": acc = acc * 100 / (100 + l.Val); break;
                        default: throw new FormatException(l.Op);
                    }
                    // Rounding runs after every step, not just at totals, so each later step works
                    // on the rounded value.
                    acc = rd.Apply(acc);
                    pending = true;
                    res.Running[i] = acc;
                }
                catch (DivideByZeroException)
                {
                    // The message uses a 1-based line number. Error holds only the latest failure
                    // across all sections.
                    fail = true; res.Error = (i + 1) + "行目: 0 でわれません";
                }
                catch (OverflowException)
                {
                    fail = true; res.Error = (i + 1) + "行目: 数が大きすぎます";
                }
            }

            // If the last section failed, the display shows 0 and Pending stays true.
            res.Current = fail ? 0 : acc;
            res.Pending = pending || fail;
            res.Count = cnt;
            return res;
        }

        //  数の打ち出し（10桁まで）
        public static String Fmt(decimal v, int digits = -1)
        {
            var ci = CultureInfo.InvariantCulture;
            if (digits >= 0)
                return v.ToString("#,0" + (digits > 0 ? "." + new String('0', digits) : ""), ci);
            var r = Math.Round(v, 10).ToString("#,0.##########", ci);
            if (r == "-0") r = "0";
            return r;
        }

        //  全角数字・マイナス記号も受け取る。
        public static decimal? ParseNum(String s)
        {
            // Full-width digits, the full-width period and three minus-like characters are mapped
            // first. Commas, yen signs, 円 and spaces are then dropped. Because separators are
            // already gone, the parse needs no thousands style. Unparseable text gives null.
            if (s == null) return null;
            var sb = new StringBuilder();
            String st = s.Trim();
            for (int i = 0; i < st.Length; i++)
            {
                char c = st[i];
                char d;
                if (c >= '\uFF10' && c <= '\uFF19') d = (char)('0' + (c - '\uFF10'));
                else if (c == '\uFF0E') d = '.';
                else if (c == '\uFF0D' || c == '\u2212' || c == '\u30FC') d = '-';
                else d = c;
                switch (d)
                {
                    case ',': case '，': continue;
                    case '、': case '¥': case '￥': case '円': case ' ': case '　':
                        continue;
                    default: sb.Append(d); break;
                }
            }
            String t = sb.ToString();
            // A trailing minus moves to the front: "500-" becomes "-500". A lone "-" is left as it
            // is and fails to parse.
            if (t.EndsWith("-") && t.Length > 1 && !t.StartsWith("-")) t = "-" + t.Substring(0, t.Length - 1);
            decimal r;
            if (!decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                                     CultureInfo.InvariantCulture, out r)) return null;
            return r;
        }

        /// <summary>
        /// Display labels put % first for percent steps. CSV output uses these same labels.
        /// </summary>
        static String OpLabel(Line l)
        {
            switch (l.Op)
            {
                case "+%": return "%+";
                case "-%": return "%-";
                case "×%": return "%";
                case "÷%": return "÷%";
                default:   return l.Op;
            }
        }

        /// <summary>
        /// A total shows its subtotal, or "エラー" when its section failed. Tax lines put the operator
        /// before the rate; every other line puts the number before the label.
        /// </summary>
        public static String Show(Line l, decimal? running, int digits)
        {
            if (l.IsTotal)
                return (running.HasValue ? Fmt(running.Value, digits) : "エラー") + "  =";
            String num;
            if (l.Op == "税込" || l.Op == "税抜") num = l.Val + "%";
            else if (l.Op.EndsWith("%")) num = Fmt(l.Val) + "%";
            else num = Fmt(l.Val);
            if (l.Op == "税込" || l.Op == "税抜") return l.Op + " " + num;
            return num + "  " + OpLabel(l);
        }

        /// <summary>
        /// Percent and tax lines get "→" followed by the answer after them. A dashed rule precedes
        /// each total, GT appears only when there are at least two subtotals, and any error message
        /// comes last.
        /// </summary>
        public static String ToText(IList<Line> lines, Rounding rd)
        {
            var res = Run(lines, rd);
            var sb = new StringBuilder();
            for (int i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                String s = Show(l, res.Running[i], rd.Digits);
                if (l.Op == "税込" || l.Op == "税抜" || l.Op.EndsWith("%"))
                    s += "  → " + (res.Running[i].HasValue ? Fmt(res.Running[i].Value, rd.Digits) : "");
                if (l.IsTotal) sb.AppendLine("----------");
                sb.AppendLine(s + (l.Note.Length > 0 ? "    " + l.Note : ""));
            }
            if (res.Totals.Count > 1) sb.AppendLine("GT " + Fmt(res.GT, rd.Digits));
            if (res.Error.Length > 0) sb.AppendLine(res.Error);
            return sb.ToString();
        }

        //  CSV。先頭が = + - @ だと Excel が数式だと思うので ' を付ける。
        public static String ToCsv(IList<Line> lines, Rounding rd, char sep = ',')
        {
            var res = Run(lines, rd);
            StringBuilder sb = new StringBuilder(
                String.Join(sep.ToString(), new String[] { "記号", "数", "途中の答え", "メモ" }) + "\r\n");

            for (int i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                sb.Append(Csv(OpLabel(l))).Append(sep)
                  .Append(l.IsTotal ? "" : l.Val.ToString(CultureInfo.InvariantCulture)).Append(sep)
                  .Append(res.Running[i].HasValue ? res.Running[i].Value.ToString(CultureInfo.InvariantCulture) : "")
                  .Append(sep)
                  .Append(sep == '\t' ? (l.Note.Length > 0 && "=+-@".IndexOf(l.Note[0]) >= 0 ? "'" : "") + l.Note.Replace('\t', ' ') : Csv(l.Note))
                  .Append("\r\n");
            }
            return sb.ToString();
        }
        static String Csv(String s)
        {
            // The bare operator labels "+", "-", "=" and labels starting with "%" are left
            // unprefixed. Example: the note "-5 off" becomes "'-5 off". A field holding a comma,
            // quote or newline is wrapped in quotes, with inner quotes doubled.
            if (s.Length > 0 && "=+-@\t\r".IndexOf(s[0]) >= 0 && s != "+" && s != "-" && s != "=" && !s.StartsWith("%"))
                s = "'" + s;
            if (s.IndexOfAny(new char[] { ',', '"', '\n', '\r' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Tabs and line breaks in notes are replaced so that every line has exactly three
        /// tab-separated fields for Load.
        /// </summary>
        public static String Save(IList<Line> lines)
        {
            var sb = new StringBuilder();
            foreach (var l in lines)
                sb.Append(l.Op).Append('\t')
                  .Append(l.Val.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(l.Note.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '))
                  .Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Lines with fewer than two fields, an operator not in Ops, or a value that cannot be
        /// parsed are skipped. This includes the empty piece left after the final '\n'. Only the
        /// third field is kept as the note.
        /// </summary>
        public static List<Line> Load(String text)
        {
            var list = new List<Line>();
            if (String.IsNullOrEmpty(text)) return list;
            foreach (var line in text.Split('\n'))
            {
                String s = line.TrimEnd('\r');
                String[] f = s.Split('\t');
                if (f.Length < 2) continue;
                if (Array.IndexOf(Ops, f[0]) < 0) continue;
                decimal v;
                if (!decimal.TryParse(f[1], NumberStyles.Number, CultureInfo.InvariantCulture, out v)) continue;
                list.Add(new Line(f[0], v, f.Length > 2 ? f[2] : ""));
            }
            return list;
        }
    }
}
