/*
 * Draws prepared print items laid out in one tall coordinate space and cuts them into pages. Rect
 * and Text items each draw themselves into their Rectangle, and a Page holds a list of them.
 * Page.Split calls TakePage again and again; each call moves the items whose top edge falls in the
 * next page-high slice into a new Page and shifts their rectangles into page coordinates.
 * Page.Print then draws a page's items layer by layer in ascending ZOrder.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Print1
{
    public class PreparedPrint
    {
        public abstract class Item
        {
            protected RectangleF rectangle_ = new RectangleF(0, 0, 0, 0);

            /// <summary>
            /// Page.Print draws lower values first, so higher values end up on top; items with the
            /// same value keep the order in which they were added.
            /// </summary>
            public int ZOrder = 0;
            public abstract void Print(Graphics gr);

            /// <summary>
            /// Page.TakePage writes this to move an item into page coordinates, so an override sees
            /// each move.
            /// </summary>
            public virtual RectangleF Rectangle
            {
                set
                {
                    rectangle_ = value;
                }
                get
                {
                    return rectangle_;
                }
            }
        }
        public class Rect : Item
        {
            /// <summary>
            /// Color.Empty means no fill; any other color fills the whole rectangle before the
            /// borders are drawn over it.
            /// </summary>
            public Color backColor_ = Color.Empty;
            public Color color_ = Color.Black;
            public bool ellipceBorder = false;

            /// <summary>
            /// A width of zero or less skips that border. Each side is one straight line along its
            /// edge in color_, while outerBorderWidth_ outlines the whole rectangle.
            /// </summary>
            public float outerBorderWidth_ = 0;
            public float bottomBorderWidth_ = 0;
            public float leftBorderWidth_ = 0;
            public float rightBorderWidth_ = 0;
            public float topBorderWidth_ = 0;


            /// <summary>
            /// Draws in a fixed order: fill, top, bottom, right, left, then the outer outline.
            /// Borders therefore cover the fill. Each brush and pen is disposed right after use.
            /// </summary>
            public override void Print(Graphics gr)
            {
                RectangleF rc = Rectangle;

                if (backColor_ != Color.Empty)
                {
                    var b = new SolidBrush(backColor_);
                    gr.FillRectangle(b, rc);
                    b.Dispose();
                }
                if (topBorderWidth_ > 0)
                {
                    Pen p = new Pen(color_, topBorderWidth_);
                    gr.DrawLine(p, rc.Left, rc.Top, rc.Right, rc.Top);
                    p.Dispose();
                }
                if (bottomBorderWidth_ > 0)
                {
                    Pen p = new Pen(color_, bottomBorderWidth_);
                    gr.DrawLine(p, rc.Left, rc.Bottom, rc.Right, rc.Bottom);
                    p.Dispose();
                }
                if (rightBorderWidth_ > 0)
                {
                    Pen p = new Pen(color_, rightBorderWidth_);
                    gr.DrawLine(p, rc.Right, rc.Bottom, rc.Right, rc.Top);
                    p.Dispose();
                }
                if (leftBorderWidth_ > 0)
                {
                    Pen p = new Pen(color_, leftBorderWidth_);
                    gr.DrawLine(p, rc.Left, rc.Bottom, rc.Left, rc.Top);
                    p.Dispose();
                }
                if (outerBorderWidth_ > 0)
                {
                    Pen p = new Pen(color_, outerBorderWidth_);
                    // Only the outer outline can be an ellipse; the side lines stay straight.
                    if (ellipceBorder)
                    {
                        gr.DrawEllipse(p, rc.X, rc.Y, rc.Width, rc.Height);
                    }
                    else
                    {
                        gr.DrawRectangle(p, rc.X, rc.Y, rc.Width, rc.Height);
                    }
                    p.Dispose();
                }
            }
        }
        public class Text : Item
        {
            private string text_ = "";
            private Font font_ = new Font("Arial", 8);
            public StringFormat Format = new StringFormat();
            private Color color_ = Color.Black;

                    
            /// <summary>
            /// Alignment starts as Near, the StringFormat default, and changes only for Center or
            /// Right, so any other value stays left-aligned. The style's font replaces the default
            /// Arial 8.
            /// </summary>
            public Text(string text, Style style)
            {
                text_ = text;
                font_ = style.Font;
                color_ = style.ForeColor;
                if (style.Align == Style.GAlignment.Center)
                {
                    Format.Alignment = StringAlignment.Center;
                }
                else if (style.Align == Style.GAlignment.Right)
                {
                    Format.Alignment = StringAlignment.Far;
                }
            }
            public override void Print(Graphics gr)
            {
                RectangleF rc = Rectangle;
                var b = new SolidBrush(color_);
                gr.DrawString(text_, font_, b, rc, Format);
                b.Dispose();
            }
        }
        public class Page
        {
            protected List<Item> items_ = new List<Item>();

            public List<Item> Items
            {
                get
                {
                    return items_;
                }
            }

            public void AddItem(Item it)
            {
                items_.Add(it);
            }

            /// <summary>
            /// Returns the items of one vertical slice that starts at begin. Through the ref
            /// arguments it hands back the items left over and moves begin to the end of the slice,
            /// so repeated calls walk down the content.
            /// </summary>
            private static List<Item> TakePage(RectangleF bounds, ref List<Item> items, ref float begin)
            {
                List<Item> newItems = new List<Item>();
                List<Item> pageItems = new List<Item>();
                // The first page also covers the top margin, so it ends at bounds.Top +
                // bounds.Height; later pages advance by bounds.Height only. Example: Top 50,
                // Height 1000 gives slices up to 1050, then (1050,2050].
                float end = begin == 0 ? begin + bounds.Top + bounds.Height : begin + bounds.Height;
                foreach (Item i in items)
                {
                    // An item belongs to the slice holding its top edge; the lower bound is
                    // exclusive, except on the first slice, which also takes items with Top 0 or
                    // above the page.
                    if ((i.Rectangle.Top > begin || begin == 0) && (i.Rectangle.Top <= end))
                    {
                        // Moves Y into page coordinates. On the first slice Y is kept. Later, Y
                        // 1200 with begin 1050 and Top 50 becomes 200, which places the item below
                        // the top margin.
                        i.Rectangle = new RectangleF(i.Rectangle.X, i.Rectangle.Y - begin + (begin == 0 ? 0 : bounds.Top), i.Rectangle.Width, i.Rectangle.Height);
                        pageItems.Add(i);
                    }
                    else
                    {
                        newItems.Add(i);
                    }
                }
                begin = end;
                items = newItems;
                return pageItems;
            }

            /// <summary>
            /// Keeps taking slices until every item is placed; the slices are contiguous, so each
            /// item's top falls in one of them. A slice with no items still produces an empty Page.
            /// Items are moved, not copied, so this Page's own items end up in page coordinates
            /// too.
            /// </summary>
            public List<Page> Split(RectangleF bounds)
            {
                List<Page> pages = new List<Page>();

                float begin = 0;
                List<Item> items = new List<Item>();
                items.AddRange(items_);
                while (items.Count > 0)
                {
                    List<Item> page = TakePage(bounds, ref items, ref begin);
                    Page p = new Page();
                    p.items_.AddRange(page);
                    pages.Add(p);
                }

                return pages;
            }

            /// <summary>
            /// Groups the items by ZOrder, then draws the groups in ascending key order.
            /// </summary>
            public void Print(Graphics gr)
            {
                // Collect Items
                Dictionary<int, List<Item>> items = new Dictionary<int, List<Item>>();
                foreach (Item i in Items)
                {
                    if (!items.ContainsKey(i.ZOrder))
                    {
                        items[i.ZOrder] = new List<Item>();
                    }
                    items[i.ZOrder].Add(i);
                }
                // Sort by ZOrder
                var list = items.Keys.ToList();
                list.Sort();
                foreach (int zorder in list)
                {
                    foreach (Item i in items[zorder])
                    {
                        i.Print(gr);
                    }
                }
            }
        }
    }
}
