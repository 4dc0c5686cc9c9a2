using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Print1;

namespace StaffPrint
{
	public class PreparedPrint
	{
		public class Page
		{
			public List<Item> Items { get { return items_; } }
			public void AddItem(Item it)
			{
				items_.Add(it);
			}

			/// <summary>
			/// Removes from items the ones whose top falls in the window (begin, end] and returns
			/// them shifted into page coordinates; begin then advances to end. The first window also
			/// takes items with top 0 or above the page.
			/// </summary>
			private static List<Item> TakePage(RectangleF bounds, ref List<Item> items, ref float begin)
			{
				List<Item> rest = new List<Item>();
				List<Item> taken = new List<Item>();
				// The first window also covers the top margin. Example: bounds.Top 50 and Height
				// 700 give a first window up to 750, then (750, 1450].
				float end = begin == 0 ? begin + bounds.Top + bounds.Height : begin + bounds.Height;
				foreach (Item it in items)
					if ((it.Rectangle.Top <= begin && begin != 0) || it.Rectangle.Top > end)
						rest.Add(it);
					else
					{
						// On the first page items keep their own Y. Later pages move the window
						// start to bounds.Top, so an item at 800 with begin 750 lands at 100.
						it.Rectangle = new RectangleF(it.Rectangle.X, it.Rectangle.Y - begin + (begin == 0 ? 0 : bounds.Top), it.Rectangle.Width, it.Rectangle.Height);
						taken.Add(it);
					}
				begin = end;
				items = rest;
				return taken;
			}

			/// <summary>
			/// Cuts the page into paper pages of bounds.Height each. The loop ends only once every
			/// item has been taken, so an item that no window ever takes (top NaN) keeps it
			/// running. Split moves the shared Item objects it is given.
			/// </summary>
			public List<Page> Split(RectangleF bounds)
			{
				List<Page> pages = new List<Page>();
				float begin = 0;
				List<Item> items = new List<Item>();
				items.AddRange(items_);
				while (items.Count > 0)
				{
					var taken = TakePage(bounds, ref items, ref begin);
					Page pg = new Page();
					pg.items_.AddRange(taken);
					pages.Add(pg);
				}
				return pages;
			}

			/// <summary>
			/// Draws lower ZOrder values first so higher ones paint over them. Items with the same
			/// ZOrder are drawn in the order they were added.
			/// </summary>
			public void Print(Graphics gr)
			{
				var itemsByZ = new Dictionary<int, List<Item>>();
				foreach (var it in Items)
				{
					if (!itemsByZ.ContainsKey(it.ZOrder))
						itemsByZ[it.ZOrder] = new List<Item>();
					itemsByZ[it.ZOrder].Add(it);
				}
				var zOrders = itemsByZ.Keys.ToList();
				zOrders.Sort();
				foreach (var z in zOrders)
					foreach (var it in itemsByZ[z])
						it.Print(gr);
			}

			protected List<Item> items_ = new List<Item>();
		}

		public abstract class Item
		{
			public int ZOrder;
			public abstract void Print(Graphics gr);
			public virtual RectangleF Rectangle { get { return rectangle_; } set { rectangle_ = value; } }

			protected RectangleF rectangle_ = new RectangleF(0, 0, 0, 0);
		}

		public class Rect : Item
		{
			public bool ellipceBorder;
			public float outerBorderWidth_;
			public float bottomBorderWidth_;
			public float leftBorderWidth_;
			public float rightBorderWidth_;
			public float topBorderWidth_;

			/// <summary>
			/// Fill first, then the single side lines, then the outer border, so lines are never
			/// covered by the fill. A side whose width is 0 or less is not drawn.
			/// </summary>
			public override void Print(Graphics gr)
			{
				RectangleF rectangle = Rectangle;
				if (backColor_ != Color.Empty)
				{
					var brush = new SolidBrush(backColor_);
					gr.FillRectangle(brush, rectangle);
					brush.Dispose();
				}
				if (topBorderWidth_ > 0)
				{
					var pen = new Pen(color_, topBorderWidth_);
					gr.DrawLine(pen, rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Top);
					pen.Dispose();
				}
				if (bottomBorderWidth_ > 0)
				{
					var pen = new Pen(color_, bottomBorderWidth_);
					gr.DrawLine(pen, rectangle.Left, rectangle.Bottom, rectangle.Right, rectangle.Bottom);
					pen.Dispose();
				}
				if (rightBorderWidth_ > 0)
				{
					var pen = new Pen(color_, rightBorderWidth_);
					gr.DrawLine(pen, rectangle.Right, rectangle.Bottom, rectangle.Right, rectangle.Top);
					pen.Dispose();
				}
				if (leftBorderWidth_ > 0)
				{
					var pen = new Pen(color_, leftBorderWidth_);
					gr.DrawLine(pen, rectangle.Left, rectangle.Bottom, rectangle.Left, rectangle.Top);
					pen.Dispose();
				}
				if (outerBorderWidth_ > 0)
				{
					var pen = new Pen(color_, outerBorderWidth_);
					if (ellipceBorder)
						gr.DrawEllipse(pen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
					else
						gr.DrawRectangle(pen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
					pen.Dispose();
				}
			}
			public Color backColor_ = Color.Empty;
			public Color color_ = Color.Black;
		}

		public class Text : Item
		{
			private string text_ = "";
			private Font font_ = new Font("Arial", 8);
			public StringFormat Format = new StringFormat();
			private Color color_ = Color.Black;

			/// <summary>
			/// Only Center and Right change Format. Any other alignment keeps the default near
			/// alignment of StringFormat.
			/// </summary>
			public Text(string text, Style style)
			{
				text_ = text;
				font_ = style.Font;
				color_ = style.ForeColor;
				if (style.Align == Style.GAlignment.Center)
					Format.Alignment = StringAlignment.Center;
				else if(style.Align == Style.GAlignment.Right)
					Format.Alignment = StringAlignment.Far;
			}
			public override void Print(Graphics gr)
			{
				RectangleF rectangle = Rectangle;
				var brush = new SolidBrush(color_);
				gr.DrawString(text_, font_, brush, rectangle, Format);
				brush.Dispose();
			}
		}
	}
}
