/*
 * Tests for the StaffReport and RepTable styles and for StaffReport table layout. StaffReport
 * styles keep the first value given for a key. A cell's effective style is resolved from its own
 * values, then its row, then its column, then the table. The Grid, Wide and Widths helpers build a
 * three-column table and lay it out 300 wide, so each width case starts from the same grid.
 */
using System;
using System.Drawing;
using System.Linq;
using Xunit;
using SR = StaffReport;
using RT = RepTable;

namespace Print.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Only measures text for layout and printing; nothing drawn on this bitmap is checked.
        /// </summary>
        private readonly Graphics g_ = Graphics.FromImage(new Bitmap(10, 10));

        [Fact]
        public void StaffReportStyleFirstValueWins()
        {
            var s = new SR.Style("align:center;align:far;fontStyle:bold,italic");
            Assert.Equal(StringAlignment.Center, s.Format.Alignment);
            // The comma list "bold,italic" leaves this style's font style at Regular.
            Assert.Equal(FontStyle.Regular, s.FontStyle);
            s.ApplyStyle(new SR.Style("align:near;fontSize:14"));
            // Applying another style does not replace the alignment already set, but does add the
            // font size, which was still unset.
            Assert.Equal(StringAlignment.Center, s.Format.Alignment);
            Assert.Equal(14, s.FontSize);
            s.WidthPolicy = SR.Style.SizePolicy.Fixed;
            s.WidthPolicy = SR.Style.SizePolicy.Auto;
            Assert.Equal(SR.Style.SizePolicy.Auto, s.WidthPolicy);
            // An unrecognised wpolicy value yields Auto.
            Assert.Equal(SR.Style.SizePolicy.Auto, new SR.Style("wpolicy:wide").WidthPolicy);
            Assert.Throws<IndexOutOfRangeException>(() => new SR.Style("bold"));

            // A checkbox's own values win over the style given to Add.
            var t = new SR.Table();
            Assert.Equal(StringAlignment.Center, t.Add(true, "align:far", 0, 0).Style.Format.Alignment);
            // Effective style: own, then row before column, then the table.
            t.Style.ApplyStyle("fontFamily:Arial;fontSize:20");
            t.ColumnStyle(1).ApplyStyle("fontSize:12");
            t.RowStyle(1).ApplyStyle("fontSize:14");
            // Row 1's 14 wins over column 1's 12 and the table's 20, while the font family still
            // comes from the table.
            Assert.Equal(14, t.Add("x", 1, 1).RealStyle.FontSize);
            Assert.Equal("Arial", t.Cell(1, 1).RealStyle.FontFamilyName);
            Assert.Equal(9, t.Add("y", "fontSize:9", 1, 2).RealStyle.FontSize);
            // The default cell style applies, and the default column style does not beat a row's.
            t.DefaultCellStyle.ApplyStyle("align:far");
            t.DefaultColumnStyle.ApplyStyle("fontSize:11");
            Assert.Equal(StringAlignment.Far, t.Cell(1, 1).RealStyle.Format.Alignment);
            Assert.Equal(14, t.Cell(1, 1).RealStyle.FontSize);

            // Print aligns by the effective style, here the column's: nothing on the left half.
            var bmp = new Bitmap(210, 30);
            var p = new SR.Table();
            p.Style.Size = new SizeF(200, 0);
            p.ColumnStyle(0).ApplyStyle("align:far");
            p.Add("x", 0, 0);
            using (var pg = Graphics.FromImage(bmp)) p.Print(pg);
            // Scans inside a 2-pixel margin for any pixel with alpha; the leftmost inked x must
            // lie past the middle of the 200-wide table.
            var inked = from x in Enumerable.Range(2, 196) from y in Enumerable.Range(2, (int)p.RowHeight(0) - 3)
                        where bmp.GetPixel(x, y).A > 0 select x;
            Assert.True(inked.Min() > 100);
        }

        private static SR.Table Grid()
        {
            var t = new SR.Table();
            t.ColumnStyle(0).WidthPolicy = SR.Style.SizePolicy.Fixed;
            // Column 0 is fixed at 100, which leaves 200 of the 300 layout width for the two auto
            // columns, or 100 each.
            t.ColumnStyle(0).Size = new SizeF(100, 0);
            t.Add("a", 0, 0);
            t.Add("b", 0, 1);
            t.Add("c", 0, 2);
            return t;
        }

        private static void Wide(SR.Table t, int col, int span, float w)
        {
            // Puts the cell in row 1, below the one-letter cells of row 0.
            var c = t.Add("wide", 1, col);
            c.ColumnSpan = span;
            c.Style.WidthPolicy = SR.Style.SizePolicy.Fixed;
            c.Style.Size = new SizeF(w, 0);
        }

        private float[] Widths(SR.Table t)
        {
            t.CalculateWidth(g_, 300);
            return Enumerable.Range(0, t.ColumnCount).Select(t.ColumnWidth).ToArray();
        }

        [Fact]
        public void CalculateWidthSharesAroundFixedAndWideCells()
        {
            // A wide cell in the fixed column does not widen it.
            var t = Grid();
            Wide(t, 0, 1, 130);
            Assert.Equal(new[] { 100f, 100f, 100f }, Widths(t));
            // A cell needing 130 in one auto column takes the excess from the other.
            t = Grid();
            Wide(t, 1, 1, 130);
            // 130 for column 1 leaves 200 - 130 = 70 for column 2.
            Assert.Equal(new[] { 100f, 130f, 70f }, Widths(t));
            // Spanning every auto column: the excess is shared within the span only.
            t = Grid();
            Wide(t, 1, 2, 260);
            // 260 split over the two spanned columns gives 130 each, even though the total of 360
            // exceeds 300.
            Assert.Equal(new[] { 100f, 130f, 130f }, Widths(t));
            // A nested table is laid out with its parent, in the width of its column.
            t = Grid();
            var n = new SR.Table(t, 1, 1);
            n.Add("n", 0, 0);
            n.Add("m", 0, 1);
            Assert.Equal(new[] { 100f, 100f, 100f }, Widths(t));
            // The nested table fills its 100-wide column as two 50-wide columns.
            Assert.Equal(new[] { 50f, 50f }, new[] { n.ColumnWidth(0), n.ColumnWidth(1) });
            // Printing after layout only has to finish without throwing.
            t.Print(g_);
        }

        [Fact]
        public void RepTableStyleSeparatorAndAlignment()
        {
            var s = new RT.Style("align:right");
            // "-" marks a separator and keeps the right alignment set before it.
            s.ApplyStyle("-");
            Assert.True(s.Separator);
            Assert.Equal(StringAlignment.Far, s.Format.Alignment);
            Assert.False(new RT.Style("align:center").Separator);
            // With spaces around it, " - " is not taken as the separator and fails as a pair
            // without ':'.
            Assert.Throws<IndexOutOfRangeException>(() => new RT.Style(" - "));
            s.ApplyStyle((string)null);

            Assert.Equal(StringAlignment.Far, new RT.Style("align:far").Format.Alignment);
            // Here, too, the first align value wins: center, then left, then near.
            Assert.Equal(StringAlignment.Center, new RT.Style("align:center;align:right").Format.Alignment);
            Assert.Equal(StringAlignment.Near, new RT.Style("align:left;align:center").Format.Alignment);
            Assert.Equal(StringAlignment.Near, new RT.Style("align:near;align:right").Format.Alignment);
            // The unknown "wavy" is skipped, and the other names combine regardless of case.
            Assert.Equal(FontStyle.Bold | FontStyle.Italic, new RT.Style("fontStyle:Bold,wavy,italic").FontStyle);
        }
    }
}
