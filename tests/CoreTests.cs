/*
 * Checks the calculation and text helpers directly, without a window. It covers Tape.Run over a
 * list of lines, Rounding.Apply, formatting and number parsing, and the text, CSV and save
 * formats. L turns alternating operator and value arguments into Line objects, so each expected
 * result can be traced by hand.
 */
using System.Collections.Generic;
using Xunit;

namespace QuareDex.Tests
{
    //  計算エンジンの決まりごと。
    public class CoreTests
    {
        /// <summary>
        /// Arguments must come in operator, value pairs.
        /// </summary>
        static List<Line> L(params object[] opVal)
        {
            var list = new List<Line>();
            for (int i = 0; i < opVal.Length; i += 2) list.Add(new Line((string)opVal[i], System.Convert.ToDecimal(opVal[i + 1])));
            return list;
        }

        [Fact]
        public void Run_GroupsPercentTaxAndItemCount()
        {
            // The first group is 1000 +10% = 1100, then tax-included 10% gives 1210. The second is
            // 220 -50% = 110, then tax-excluded 10% gives 100. GT adds the two totals to 1310. The
            // open group runs 2-1 = 1, ×3 = 3, ÷50% = 6 and has no = yet, so it is pending.
            var r = Tape.Run(L("+", 1000, "+%", 10, "税込", 10, "=", 0, "+", 220, "-%", 50, "税抜", 10, "=", 0, "+", 2, "-", 1, "×", 3, "÷%", 50), null);
            Assert.Equal(new decimal[] { 1210, 100 }, r.Totals);
            Assert.Equal(1310, r.GT);
            Assert.Equal(6, r.Current);
            Assert.True(r.Pending);
            Assert.Equal(2, r.Count);
            // ×% takes that percent of the running value: 100 × 20% = 20.
            Assert.Equal(20, Tape.Run(L("+", 100, "×%", 20), null).Current);
        }

        [Fact]
        public void Run_ErrorSkipsItsGroupOnly_AndLastErrorIsReported()
        {
            var r = Tape.Run(L("+", 5, "÷", 0, "+", 3, "=", 0, "+", 1, "=", 0, "+", 79228162514264337593543950335m, "+", 1), null);
            Assert.Equal(new decimal?[] { 5, null, null, null, 1, 1, 79228162514264337593543950335m, null }, r.Running);
            Assert.Equal(new decimal[] { 1 }, r.Totals);
            Assert.Equal("8行目: 数が大きすぎます", r.Error);
            Assert.Equal(0, r.Current);
            Assert.True(r.Pending);
            Assert.Equal("2行目: 0 でわれません", Tape.Run(L("+", 9, "÷%", 0), null).Error);
        }

        [Fact]
        public void Rounding_CutHalfUp_AwayFromZeroForNegatives()
        {
            // Each case gives the mode and its results for 2.341 and 2.345. The result for -2.345
            // mirrors the positive one, so Half and Up round away from zero.
            foreach (var c in new[] { (RoundMode.Cut, 2.34m, 2.34m), (RoundMode.Half, 2.34m, 2.35m), (RoundMode.Up, 2.35m, 2.35m) })
            {
                var rd = new Rounding { Digits = 2, Mode = c.Item1 };
                Assert.Equal(new[] { c.Item2, c.Item3, -c.Item3 }, new[] { rd.Apply(2.341m), rd.Apply(2.345m), rd.Apply(-2.345m) });
            }
            // A default Rounding leaves the value unchanged.
            Assert.Equal(1.23456m, new Rounding().Apply(1.23456m));
        }

        [Fact]
        public void Fmt_DigitsSeparatorsAndNegativeZero()
        {
            Assert.Equal("1,234.50", Tape.Fmt(1234.5m, 2));
            // -1234.5 at 0 digits rounds away from zero, to -1,235.
            Assert.Equal("-1,235", Tape.Fmt(-1234.5m, 0));
            // Without a digit count, ten decimals are shown.
            Assert.Equal("0.3333333333", Tape.Fmt(1m / 3));
            // A tiny negative that rounds to zero prints without a minus sign.
            Assert.Equal("0", Tape.Fmt(-0.00000000001m));
        }

        [Fact]
        public void ParseNum_FullwidthCurrencyTrailingMinusAndJunk()
        {
            // Fullwidth digits, comma and point are read, and surrounding spaces are ignored.
            Assert.Equal(12345.5m, Tape.ParseNum(" １２，３４５．５ "));
            Assert.Equal(1000m, Tape.ParseNum("¥1,000円"));
            Assert.Equal(-500m, Tape.ParseNum("500-"));
            // A minus sign character other than the ASCII hyphen also makes the number negative.
            Assert.Equal(-20m, Tape.ParseNum("−２０"));
            // Exponent notation, an inner minus, a lone sign, empty text and null all give null.
            foreach (var junk in new[] { "-", "abc", "1e5", "1-2", "", null }) Assert.Null(Tape.ParseNum(junk));
        }

        [Fact]
        public void ToText_PercentArrowGtAndErrorLines()
        {
            // The ÷0 group prints its = line as an error and is left out of GT, so GT is 1100 + 2
            // = 1102. The last error follows, and the text ends with a newline.
            var lines = L("+", 1000, "+%", 10, "=", 0, "+", 1, "÷", 0, "=", 0, "+", 2, "=", 0);
            lines[0].Note = "売上";
            Assert.Equal(string.Join(System.Environment.NewLine, "1,000  +    売上", "10%  %+  → 1,100", "----------", "1,100  =",
                "1  +", "0  ÷", "----------", "エラー  =", "2  +", "----------", "2  =", "GT 1,102", "5行目: 0 でわれません", ""),
                Tape.ToText(lines, new Rounding()));
        }

        [Fact]
        public void ToCsv_QuotesFormulaCells_TabsMarkNotesToo()
        {
            var lines = L("+", 5, "×%", 10, "=", 0);
            // Notes starting with =, @ or - get an apostrophe. The note holding a comma and quotes
            // is wrapped in quotes, with its own quotes doubled.
            lines[0].Note = "=SUM(A1)"; lines[1].Note = "@a,\"b\""; lines[2].Note = "-x\ty";
            Assert.Equal("記号,数,途中の答え,メモ\r\n+,5,5,'=SUM(A1)\r\n%,10,0.5,\"'@a,\"\"b\"\"\"\r\n=,,0.5,'-x\ty\r\n", Tape.ToCsv(lines, new Rounding()));
            // With a tab separator, a tab inside a note becomes a space.
            Assert.EndsWith("=\t\t0.5\t'-x y\r\n", Tape.ToCsv(lines, new Rounding(), '\t'));
        }

        [Fact]
        public void SaveLoad_RoundTripNotesWithTabs_SkipUnknownOps()
        {
            var lines = L("+", 1.5m, "税込", 8, "=", 0);
            lines[0].Note = "a\tb\nc";
            // Appended junk lines exercise Load. An unknown operator, an unreadable number and a
            // bare × are dropped, while a CRLF line holding 1,000 is read as 1000.
            var back = Tape.Load(Tape.Save(lines) + "?\t1\n+\tabc\n×\r\n-\t1,000\r\n");
            Assert.Equal(new[] { "+", "税込", "=", "-" }, back.ConvertAll(l => l.Op));
            Assert.Equal(new[] { 1.5m, 8, 0, 1000 }, back.ConvertAll(l => l.Val));
            // Tabs and newlines in a note come back as spaces.
            Assert.Equal("a b c", back[0].Note);
        }
    }
}
