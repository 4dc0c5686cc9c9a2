using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using Print1;
using Xunit;

namespace Print.Tests
{
    public class Print1Tests
    {
        private readonly Graphics g_ = Graphics.FromImage(new Bitmap(10, 10));

        [Fact]
        public void StyleParsingPrecedenceAndPlus()
        {
            // Later value replaces, "far" is right, text after a second ':' is dropped.
            var s = new Style("fontStyle:bold,italic;fontSize:12;align:left;align:far;fontFamily:Arial:Narrow;valign:far");
            Assert.Equal(FontStyle.Bold | FontStyle.Italic, s.FontStyle);
            Assert.Equal(12, s.FontSize);
            Assert.Equal(Style.GAlignment.Right, s.Align);
            Assert.Equal(Style.VAlignment.Bottom, s.VAlign);
            Assert.Equal("Arial", s.FontFamilyName);
            s.ApplyStyle((string)null);
            Assert.Equal(12, s.FontSize);
            // Keys are not trimmed; a pair without ':' throws.
            Assert.Equal(10, new Style("a:b; fontSize:12").FontSize);
            Assert.Throws<IndexOutOfRangeException>(() => new Style("bold"));

            var a = new Style("fontSize:8;align:center");
            var c = a + new Style("fontSize:14");
            Assert.Equal(14, c.FontSize);
            Assert.Equal(Style.GAlignment.Center, c.Align);
            Assert.Equal(Style.GAlignment.Right, (a + "align:right").Align);
            Assert.Equal(8, a.FontSize);
            Assert.Equal(Style.GAlignment.Center, a.Align);
            // Builders copy, and a later font style replaces the earlier one.
            Assert.Equal(FontStyle.Italic, a.Bold.Italic.FontStyle);
            Assert.Equal(FontStyle.Regular, a.FontStyle);
            Assert.Equal(12, new Style().Resize(2).FontSize);
        }

        [Fact]
        public void AddWalksItsArguments()
        {
            var t = new Table();
            var r = t.Add(0, 0, "a", "b", true);
            Assert.Equal(new[] { 0, 1, 2 }, r.Keys.OrderBy(k => k));
            Assert.IsType<Text>(r[1]);
            Assert.IsType<Checkbox>(r[2]);

            // An int after an item is its span; after a null it jumps to that column.
            r = t.Add(0, 1, "a", 2, "b", null, 5, "c");
            Assert.Equal(2, r[0].ColSpan);
            Assert.Equal(2, r[2].Col);
            Assert.Equal(5, r[5].Col);
            r = t.Add(0, 2, "a", null, 3, "b");
            Assert.Equal(1, r[0].ColSpan);
            Assert.Equal(3, r[3].Col);

            // A style applies to the pending item only.
            r = t.Add(0, 3, new Style("align:center"), "a", new Style("align:right"));
            Assert.Equal(Style.GAlignment.Right, r[0].Style.Align);
            r = t.Add(0, 4, "a", new Style("align:center"), "b");
            Assert.Equal(Style.GAlignment.Left, r[1].Style.Align);

            // A policy with nothing pending sets the current column and moves on; after an item
            // it sets the item's column.
            var p = new Table();
            r = p.Add(0, 0, Table.Column.SizePolicy.Fixed, "a", Table.Column.SizePolicy.Grow);
            Assert.Equal(1, r[1].Col);
            Assert.Equal(Table.Column.SizePolicy.Fixed, p.Columns[0].WidthPolicy);
            Assert.Equal(Table.Column.SizePolicy.Grow, p.Columns[1].WidthPolicy);

            // Span, style and policy close the item, so a following int is a column again.
            r = p.Add(0, 1, "a", 2, new Style("fontSize:12"), Table.Column.SizePolicy.Autosize, 4, "b");
            Assert.Equal(2, r[0].ColSpan);
            Assert.Equal(4, r[4].Col);
            r = p.Add(0, 2, "a", 2, new Style("fontSize:12"), 4);
            Assert.Equal(4, r[0].ColSpan);

            // Two items on one start column collide.
            Assert.Throws<ArgumentException>(() => t.Add(0, 9, "a", null, 0, "b"));
            // Ready items follow one another; AddTable and AppendTable pass their ints on.
            r = t.Add(0, 10, new Text("a", ""), new Text("b", ""));
            Assert.Equal(1, r[1].Col);
            Assert.Equal(2, t.AddTable(0, 11, 2).ColSpan);
            Assert.Equal(3, t.AppendTable(3).ColSpan);
        }

        [Fact]
        public void ColumnWidthsFollowTheirPolicies()
        {
            // Percent: table 10, one Fixed 2, factors 1 and 3 give 2 and 6.
            var t = new Table { Width = 10 };
            t.SetColumnWidth(2, Table.Column.SizePolicy.Fixed, 0);
            t.AddColumns(2);
            t.Columns[2].ExtendFactor = 3;
            Assert.Equal(new[] { 2f, 2f, 6f }, t.Columns.Select(c => c.DrawedWidth(g_)));
            // Factor 0 counts 1 in the total but takes no share.
            t.ClearSizes();
            t.Columns[1].ExtendFactor = 0;
            Assert.Equal(new[] { 2f, 0f, 6f }, t.Columns.Select(c => c.DrawedWidth(g_)));

            // A 6-wide cell over Fixed 2 and two Autosize columns asks 2 from each.
            var a = new Table { Width = 20 };
            a.SetColumnWidth(2, Table.Column.SizePolicy.Fixed, 0);
            a.SetColumnWidth(Table.Column.SizePolicy.Autosize, 1, 2);
            a.Add(0, 0, new Text("wide", "") { Width = 6 }, 3);
            Assert.Equal(new[] { 2f, 2f, 2f }, a.Columns.Select(c => c.DrawedWidth(g_)));
            // A Grow column's base is taken off the cell and kept as its minimum.
            a.ClearSizes();
            a.SetColumnWidth(3, Table.Column.SizePolicy.Grow, 1);
            Assert.Equal(new[] { 2f, 3f, 0.5f }, a.Columns.Select(c => c.DrawedWidth(g_)));
            // With no indices the given policy still wins over the size's Fixed.
            a.SetColumnWidth(1, Table.Column.SizePolicy.Grow);
            a.SetRowHeight(1, Table.TableRow.SizePolicy.Grow);
            Assert.All(a.Columns, c => Assert.Equal(Table.Column.SizePolicy.Grow, c.WidthPolicy));
            Assert.Equal(Table.TableRow.SizePolicy.Grow, a.Rows[0].HeightPolicy);

            // A Grow table keeps its width as a minimum.
            var inner = new Table { Width = 10 }.AddTable(0, 0);
            inner.Width = 4;
            inner.WidthPolicy = Item.SizePolicy.Grow;
            inner.SetColumnWidth(1.6f, Table.Column.SizePolicy.Fixed, 0, 1);
            Assert.Equal(4, inner.DrawedWidth(g_));
            inner.ClearSizes();
            inner.SetColumnWidth(2.5f, Table.Column.SizePolicy.Fixed);
            Assert.Equal(5, inner.DrawedWidth(g_));
        }

        [Fact]
        public void ContentSizedTableRefusesPercentColumns()
        {
            foreach (var pol in new[] { Item.SizePolicy.Autosize, Item.SizePolicy.Grow })
            {
                var inner = new Table { Width = 10 }.AddTable(0, 0);
                inner.WidthPolicy = pol;
                inner.AddColumns(0);
                Assert.Contains("percentable", Assert.Throws<Exception>(() => inner.DrawedWidth(g_)).Message);
                Assert.Contains("column is table depended", Assert.Throws<Exception>(() => inner.Columns[0].DrawedWidth(g_)).Message);
            }
            // A content-sized column cannot size from an item that sizes from it.
            var t = new Table { Width = 10 };
            t.AddTable(0, 0);
            t.SetColumnWidth(Table.Column.SizePolicy.Autosize, 0);
            Assert.Contains("parent depended", Assert.Throws<Exception>(() => t.Columns[0].DrawedWidth(g_)).Message);
        }

        [Fact]
        public void SplitSlicesItemsByTopEdge()
        {
            var page = new PreparedPrint.Page();
            foreach (var top in new float[] { 10, 1050, 1051, 3500 })
                page.AddItem(new PreparedPrint.Rect { Rectangle = new RectangleF(5, top, 20, 10) });
            // Top 50, Height 1000: slices (0,1050], (1050,2050], ...; later pages keep the margin.
            var pages = page.Split(new RectangleF(0, 50, 500, 1000));
            Assert.Equal(4, pages.Count);
            Assert.Equal(new[] { 10f, 1050f }, pages[0].Items.Select(i => i.Rectangle.Top));
            Assert.Equal(new[] { 51f }, pages[1].Items.Select(i => i.Rectangle.Top));
            Assert.Empty(pages[2].Items);
            Assert.Equal(new[] { 500f }, pages[3].Items.Select(i => i.Rectangle.Top));
            // The page keeps its items, moved in place.
            Assert.Equal(4, page.Items.Count);
            Assert.Equal(51, page.Items[2].Rectangle.Top);
            // Items at top 0 or above it go on the first page.
            var high = new PreparedPrint.Page();
            foreach (var y in new float[] { 0, -5 })
                high.AddItem(new PreparedPrint.Rect { Rectangle = new RectangleF(5, y, 20, 10) });
            var split = new Thread(() => pages = high.Split(new RectangleF(0, 50, 500, 1000))) { IsBackground = true };
            split.Start();
            Assert.True(split.Join(5000));
            Assert.Equal(2, pages.Single().Items.Count);
        }
    }
}
