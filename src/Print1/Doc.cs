/*
 * Models a printable document as pages, each holding a table whose cells contain text and checkbox
 * items, and turns it into flat lists of drawing primitives. Style parses "key:value;" strings
 * into a dictionary and derives font, colors and alignment from it; its fluent members return
 * modified copies. Document.Preview runs Create once and then passes the document to a
 * PrintEngine. PreparePrintPages asks each Page for a PreparedPrint.Page built from its table's
 * rectangle and the PrintItems of the table's items. Items work out their drawn size from their
 * size policies, keep it in W and H, and align themselves inside their cell rectangle.
 */
using System.Collections.Generic;
using System;
using System.Drawing.Printing;
using System.Windows;
using System.Drawing;
using System.Linq;

namespace Print1
{
	/// <summary>
	/// Read-only box around a float; Item uses a null reference to mean that a size has not been
	/// computed yet.
	/// </summary>
	public class FloatEx
	{
		public FloatEx(float v)
		{
			value_ = v;
		}
		private float value_;
		public float Value { get { return value_; } }
	}

	/// <summary>
	/// Holds style keys and their raw string values; typed properties read them with defaults, so a
	/// missing key never throws.
	/// </summary>
	public class Style
	{
		public Style() { }
		public Style(string style)
		{
			ApplyStyle(style);
		}
		public Style(Style style)
		{
			ApplyStyle(style);
		}
		/// <summary>
		/// Copies s1 and then applies s2, so on a duplicate key the right-hand value wins and
		/// neither operand changes.
		/// </summary>
		public static Style operator +(Style s1, Style s2)
		{
			Style res = new Style(s1);
			res.ApplyStyle(s2);
			return res;
		}
		public static Style operator +(Style s1, string s2)
		{
			Style res = new Style(s1);
			res.ApplyStyle(s2);
			return res;
		}
		/// <summary>
		/// Each non-empty ';'-separated pair needs a ':' separating key and value; a later
		/// duplicate key overwrites an earlier one. Null or blank input adds nothing.
		/// </summary>
		public void ApplyStyle(string style)
		{
			style = style == null ? "" : style.Trim();
			if (style != null && style.Length > 0)
			{
				string[] pairs = style.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (string p in pairs)
				{
					string[] kv = p.Split(new char[] { ':' });
					values_[kv[0]] = kv[1];
				}
			}
		}
		public void ApplyStyle(Style style)
		{
			foreach (string k in style.values_.Keys)
				values_[k] = style.values_[k];
		}
		/// <summary>
		/// Reads a comma list such as "bold,italic" into combined flags; unknown words are ignored.
		/// </summary>
		public FontStyle FontStyle
		{
			get
			{
				FontStyle fs = FontStyle.Regular;
				if (values_.ContainsKey("fontStyle"))
				{
					string[] styles = values_["fontStyle"].ToLower().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string st in styles)
						switch (st)
						{
							case "bold": fs |= FontStyle.Bold; break;
							case "italic": fs |= FontStyle.Italic; break;
						}
				}
				return fs;
			}
			// Only Bold or Italic is stored, and storing replaces the whole value, so Bold
			// followed by Italic leaves italic alone; any other value changes nothing.
			set
			{
				if (value == FontStyle.Bold)
					values_["fontStyle"] = "bold";
				if (value == FontStyle.Italic)
					values_["fontStyle"] = "italic";
			}
		}
		public string FontFamilyName
		{
			get
			{
				string ff = "Tahoma";
				if (values_.ContainsKey("fontFamily"))
					ff = values_["fontFamily"];
				return ff;
			}
		}
		/// <summary>
		/// Defaults to 10. The getter and setter both convert with the current culture, so a value
		/// written here reads back the same.
		/// </summary>
		public float FontSize
		{
			get
			{
				float fs = 10;
				if (values_.ContainsKey("fontSize"))
					fs = Convert.ToSingle(values_["fontSize"]);
				return fs;
			}
			set
			{
				values_["fontSize"] = value.ToString();
			}
		}
		/// <summary>
		/// Empty means no fill of its own; Item.CellStyle puts this color on the cell only when it
		/// is not Empty.
		/// </summary>
		public Color CellBackColor
		{
			get
			{
				Color c = Color.Empty;
				if (values_.ContainsKey("cellBackColor"))
					c = Color.FromName(values_["cellBackColor"]);
				return c;
			}
			set
			{
				values_["cellBackColor"] = value.Name;
			}
		}
		public Color ForeColor
		{
			get
			{
				Color c = Color.Black;
				if (values_.ContainsKey("fontColor"))
					c = Color.FromName(values_["fontColor"]);
				return c;
			}
		}
		public enum GAlignment { Left, Right, Center };
		/// <summary>
		/// Right, Left and Center return changed copies and leave this style as it is, so a shared
		/// base style can be reused in chains.
		/// </summary>
		public Style Right
		{
			get
			{
				var s = new Style(this);
				s.Align = GAlignment.Right;
				return s;
			}
		}
		public Style Left
		{
			get
			{
				var s = new Style(this);
				s.Align = GAlignment.Left;
				return s;
			}
		}
		public Style Center
		{
			get
			{
				var s = new Style(this);
				s.Align = GAlignment.Center;
				return s;
			}
		}
		/// <summary>
		/// "near" and "far" are accepted as synonyms; a missing or unrecognised value gives Left.
		/// </summary>
		public GAlignment Align
		{
			get
			{
				GAlignment v = GAlignment.Left;
				if (values_.ContainsKey("align"))
					switch (values_["align"])
					{
						case "near":
						case "left":
							v = GAlignment.Left; break;
						case "far":
						case "right":
							v = GAlignment.Right; break;
						case "center":
							v = GAlignment.Center; break;
					}
				return v;
			}
			set
			{
				if (value == GAlignment.Center)
					values_["align"] = "center";
				if (value == GAlignment.Left)
					values_["align"] = "left";
				if (value == GAlignment.Right)
					values_["align"] = "right";
			}
		}
		public enum VAlignment { Top, Bottom, Center };
		/// <summary>
		/// Same rules as Align: "near" and "far" map to top and bottom, and anything else gives
		/// Top.
		/// </summary>
		public VAlignment VAlign
		{
			get
			{
				VAlignment v = VAlignment.Top;
				if (values_.ContainsKey("valign"))
					switch (values_["valign"])
					{
						case "near":
						case "top":
							v = VAlignment.Top; break;
						case "far":
						case "bottom":
							v = VAlignment.Bottom; break;
						case "center":
							v = VAlignment.Center; break;
					}
				return v;
			}
		}
		/// <summary>
		/// Builds a new Font on every read from family (default Tahoma), size and style flags.
		/// </summary>
		public Font Font
		{
			get
			{
				return new Font(FontFamilyName, FontSize, FontStyle);
			}
		}
		public Style BackColor(Color clr)
		{
			var s = new Style(this);
			s.CellBackColor = clr;
			return s;
		}
		/// <summary>
		/// Adds to the current size: from the default 10, Resize(2) gives 12 and Resize(-3) gives
		/// 7.
		/// </summary>
		public Style Resize(float size)
		{
			Style s = new Style(this);
			s.FontSize += size;
			return s;
		}
		public Style Size(float size)
		{
			Style s = new Style(this);
			s.FontSize = size;
			return s;
		}
		public Style Bold
		{
			get
			{
				Style s = new Style(this);
				s.FontStyle = FontStyle.Bold;
				return s;
			}
		}
		public Style Italic
		{
			get
			{
				Style s = new Style(this);
				s.FontStyle = FontStyle.Italic;
				return s;
			}
		}

		private Dictionary<string, string> values_ = new Dictionary<string, string>();
	}

	/// <summary>
	/// Create is the hook for subclasses to fill Pages; PreparePrintPages caches its output until
	/// ClearPrintPages resets it.
	/// </summary>
	public class Document
	{
		public bool Landscape;
		public Duplex Duplex = Duplex.Default;

		/// <summary>
		/// created_ keeps Create from running a second time on later previews, so pages are not
		/// added twice.
		/// </summary>
		public void Preview()
		{
			if (!created_)
			{
				Create();
				created_ = true;
			}
			PrintEngine e = new PrintEngine(this);
			e.Landscape = Landscape;
			e.Duplex = Duplex;
			e.Preview();
		}

		public virtual void Create()
		{
		}

		private bool created_ = false;
		private List<PreparedPrint.Page> printPages_;
		private List<Page> splitPages_;

		/// <summary>
		/// Before preparation this returns a new empty list each time, so anything added to it is
		/// lost.
		/// </summary>
		public List<PreparedPrint.Page> PrintPages
		{
			get
			{
				if (printPages_ == null)
					return new List<PreparedPrint.Page>();
				return printPages_;
			}
		}
		public void ClearPrintPages()
		{
			printPages_ = null;
			splitPages_ = null;
		}
		/// <summary>
		/// Runs only while the cache is empty. Each page takes the given bounds, but a
		/// DefaultBounds X or Y above zero overrides that coordinate; the -1 default keeps the
		/// given one. Example: bounds (20,30,500,700) with DefaultBounds.Y 100 gives
		/// (20,100,500,700).
		/// </summary>
		public void PreparePrintPages(Graphics gr, RectangleF bounds)
		{
			if (printPages_ == null)
			{
				printPages_ = new List<PreparedPrint.Page>();
				foreach (Page pg in pages_)
				{
					pg.Bounds = bounds;
					if (pg.DefaultBounds.Y > 0)
						pg.Bounds.Y = pg.DefaultBounds.Y;
					if (pg.DefaultBounds.X > 0)
						pg.Bounds.X = pg.DefaultBounds.X;
					var p = pg.PrintPage(gr);
					printPages_.Add(p);
				}
			}
		}
		private List<Page> pages_ = new List<Page>();

		public List<Page> Pages { get { return pages_; } }
		public Page AddPage()
		{
			Page p = new Page();
			pages_.Add(p);
			return p;
		}
	}

	/// <summary>
	/// Every page owns one table that stretches to its parent in both directions.
	/// </summary>
	public class Page
	{
		public Table Table { get { return table_; } }
		public RectangleF Bounds;

		/// <summary>
		/// The table's own rectangle is added first, followed by each item's primitives in the
		/// order GetItems returns them.
		/// </summary>
		public PreparedPrint.Page PrintPage(Graphics gr)
		{
			PreparedPrint.Page page = new PreparedPrint.Page();
			var paper = table_.PrintRect(gr);
			page.AddItem(paper);
			foreach (var item in table_.GetItems(false))
				foreach (var it in item.PrintItems(gr))
					page.AddItem(it);
			return page;
		}
		public RectangleF DefaultBounds = new RectangleF(-1, -1, -1, -1);
		public void ClearSizes()
		{
			table_.ClearSizes();
		}
		private Table table_ = new Table();
		public Page()
		{
			table_ = new Table(this);
			table_.WidthPolicy = Item.SizePolicy.ExtendByParent;
			table_.HeightPolicy = Item.SizePolicy.ExtendByParent;
		}
	}

	/// <summary>
	/// Border widths of zero draw nothing; ellipceBorder draws the outer border as an ellipse; an
	/// Empty backColor_ means no fill.
	/// </summary>
	public class RectangleStyle
	{
		public bool ellipceBorder;
		public float outerBorderWidth_;
		public float innerBorderWidth_;
		public float bottomBorderWidth_;
		public float leftBorderWidth_;
		public float rightBorderWidth_;
		public float topBorderWidth_;
		public System.Drawing.Color lineColor_ = System.Drawing.Color.Black;
		public System.Drawing.Color backColor_ = System.Drawing.Color.Empty;
	}

	public abstract class Item
	{
		/// <summary>
		/// W and H keep the first computed drawn width and height; subclasses return them on later
		/// calls until they are set back to null.
		/// </summary>
		public FloatEx W, H;
		public FloatEx L, T;
		/// <summary>
		/// Added on both sides of measured text width by Text, so the default adds 0.02 in total.
		/// </summary>
		public float WidthPadding = 0.01f;
		public RectangleStyle ItemBorders = new RectangleStyle();

		protected int colSpan_ = 1;
		protected int rowSpan_ = 1;
		private int zorder_ = 0;
		private Table.TableRow row_;
		private Table.Column col_;
		protected Table table_;
		protected float width_, height_;

		public enum SizePolicy { Fixed = 1, Grow = 2, Autosize = 3, ExtendByParent = 4 };
		protected SizePolicy widthPolicy_ = SizePolicy.Autosize, heightPolicy_ = SizePolicy.Autosize;
		public abstract float DrawedWidth(Graphics gr);
		public abstract float DrawedHeight(Graphics gr);
		protected Style style_ = new Style();
		public virtual SizeF TrimSize(Graphics gr)
		{
			return new SizeF(DrawedWidth(gr), DrawedHeight(gr));
		}
		protected PointF location_ = new PointF(0, 0);
		/// <summary>
		/// Covers every spanned cell: Col 2 with ColSpan 3 asks for columns 2 through 4.
		/// </summary>
		public RectangleF CellRectangle(Graphics gr)
		{
			if (table_ != null)
				return table_.GetCellRectangle(Col, Row, Col + colSpan_ - 1, Row + rowSpan_ - 1, gr);
			return new RectangleF();
		}
		/// <summary>
		/// Starts at the item's own left and top, then moves inside the cell. Example: cell right
		/// 100, item left 10 and width 30 (right 40): Right moves X by 60 to 70, Center by 30 to
		/// 40.
		/// </summary>
		public RectangleF DrawedRectangle(Graphics gr)
		{
			RectangleF result = new RectangleF(new PointF(DrawedLeft(gr), DrawedTop(gr)), TrimSize(gr));
			if (table_ != null)
			{
				var container = CellRectangle(gr);
				if (Style.Align == Style.GAlignment.Right)
					result.X += container.Right - result.Right;
				else if (Style.Align == Style.GAlignment.Center)
					result.X += (container.Right - result.Right) / 2;
				if (Style.VAlign == Style.VAlignment.Bottom)
					result.Y += container.Bottom - result.Bottom;
				else if (Style.VAlign == Style.VAlignment.Center)
					result.Y += (container.Bottom - result.Bottom) / 2;
			}
			return result;
		}
		/// <summary>
		/// A zorder_ of 0 means inherit the table's z-order.
		/// </summary>
		public int ZOrder { get { return zorder_ == 0 && table_ != null ? table_.ZOrder : zorder_; } set { zorder_ = value; } }
		public RectangleStyle CellStyle
		{
			get
			{
				if (table_ == null)
					return null;
				RectangleStyle s = table_.GetCellStyle(Col, Row);
				if (style_.CellBackColor != Color.Empty)
					s.backColor_ = style_.CellBackColor;
				return s;
			}
		}
		/// <summary>
		/// The setter needs a table and first grows the columns so that the whole span exists,
		/// keeping the indexer in range.
		/// </summary>
		public int Col
		{
			get { return col_ != null ? col_.Index : -1; }
			set
			{
				table_.AddColumns(value + ColSpan - 1);
				col_ = table_.Columns[value];
			}
		}
		/// <summary>
		/// Like Col, this grows the rows to cover the row span before taking the row.
		/// </summary>
		public int Row
		{
			get { return row_ != null ? row_.Index : -1; }
			set
			{
				table_.AddRows(value + RowSpan - 1);
				row_ = table_.Rows[value];
			}
		}
		/// <summary>
		/// When the column is not set yet, Col is -1, so the growth here reaches only ColSpan - 2;
		/// setting Col afterwards extends to the full span.
		/// </summary>
		public int ColSpan
		{
			get { return colSpan_; }
			set
			{
				colSpan_ = value;
				if (table_ != null)
					table_.AddColumns(Col + ColSpan - 1);
			}
		}
		public int RowSpan
		{
			get { return rowSpan_; }
			set
			{
				rowSpan_ = value;
				if (table_ != null)
					table_.AddRows(Row + RowSpan - 1);
			}
		}
		public Table Table { get { return table_; } set { table_ = value; } }
		public SizePolicy WidthPolicy { get { return widthPolicy_; } set { widthPolicy_ = value; } }
		public SizePolicy HeightPolicy { get { return heightPolicy_; } set { heightPolicy_ = value; } }
		/// <summary>
		/// Assigning a width or height also switches that dimension's policy to Fixed.
		/// </summary>
		public float Width { get { return width_; } set { width_ = value; widthPolicy_ = SizePolicy.Fixed; } }
		public float Height { get { return height_; } set { height_ = value; heightPolicy_ = SizePolicy.Fixed; } }
		public Style Style { get { return style_; } }
		/// <summary>
		/// With a table, Col must already be set, as the column is looked up by index.
		/// </summary>
		public virtual float DrawedLeft(Graphics gr)
		{
			float res = location_.X;
			if (table_ != null)
				res += table_.Columns[Col].DrawedLeft(gr);
			return res;
		}
		public virtual float DrawedTop(Graphics gr)
		{
			float res = location_.Y;
			if (table_ != null)
				res += table_.Rows[Row].DrawedTop(gr);
			return res;
		}
		public abstract List<PreparedPrint.Item> PrintItems(Graphics gr);

		/// <summary>
		/// Copies ItemBorders into a primitive placed at the aligned drawn rectangle with this
		/// item's z-order.
		/// </summary>
		public PreparedPrint.Rect PrintRect(Graphics gr)
		{
			PreparedPrint.Rect r = new PreparedPrint.Rect();
			r.Rectangle = DrawedRectangle(gr);
			r.ellipceBorder = ItemBorders.ellipceBorder;
			r.outerBorderWidth_ = ItemBorders.outerBorderWidth_;
			r.leftBorderWidth_ = ItemBorders.leftBorderWidth_;
			r.topBorderWidth_ = ItemBorders.topBorderWidth_;
			r.rightBorderWidth_ = ItemBorders.rightBorderWidth_;
			r.bottomBorderWidth_ = ItemBorders.bottomBorderWidth_;
			r.color_ = ItemBorders.lineColor_;
			r.backColor_ = ItemBorders.backColor_;
			r.ZOrder = ZOrder;
			return r;
		}
		/// <summary>
		/// Returns null when the item has no table; otherwise the cell's borders come from the
		/// table's cell style plus this item's background override.
		/// </summary>
		public PreparedPrint.Rect PrintCellRect(Graphics gr)
		{
			PreparedPrint.Rect cell = null;
			if (table_ != null)
			{
				cell = new PreparedPrint.Rect();
				cell.Rectangle = CellRectangle(gr);
				cell.outerBorderWidth_ = CellStyle.outerBorderWidth_;
				cell.leftBorderWidth_ = CellStyle.leftBorderWidth_;
				cell.topBorderWidth_ = CellStyle.topBorderWidth_;
				cell.rightBorderWidth_ = CellStyle.rightBorderWidth_;
				cell.bottomBorderWidth_ = CellStyle.bottomBorderWidth_;
				cell.color_ = CellStyle.lineColor_;
				cell.backColor_ = CellStyle.backColor_;
				cell.ZOrder = ZOrder;
			}
			return cell;
		}
	}

	public class Checkbox : Item
	{
		private bool checked_;

		/// <summary>
		/// Emits the cell, a box with a thin outer border, and the mark text, each at this item's
		/// z-order.
		/// </summary>
		public override List<PreparedPrint.Item> PrintItems(Graphics gr)
		{
			List<PreparedPrint.Item> res = new List<PreparedPrint.Item>();
			PreparedPrint.Item r = PrintCellRect(gr);
			res.Add(r);
			var box = PrintRect(gr);
			box.outerBorderWidth_ = 0.01f;
			res.Add(box);
			// Prints the symbol only when checked; otherwise a space keeps the same layout.
			PreparedPrint.Text mark = new PreparedPrint.Text((checked_ ? symbol_ : ' ').ToString(), Style);
			mark.Format.Alignment = StringAlignment.Near;
			mark.ZOrder = ZOrder;
			var rect = DrawedRectangle(gr);
			var glyph = Size(gr);
			// The rectangle is square, sized from the glyph height. Shifting the near-aligned
			// glyph by half of (height − width) moves the narrower glyph to the middle.
			rect.X += (glyph.Height - glyph.Width) / 2;
			mark.Rectangle = rect;
			res.Add(mark);
			return res;
		}

		private char symbol_ = 'V';

		public Checkbox(bool check, string style)
		{
			style_ = new Style(style);
			checked_ = check;
		}

		/// <summary>
		/// Measured with the cell size as the layout limit, so a small cell limits the result.
		/// </summary>
		SizeF Size(Graphics gr)
		{
			return gr.MeasureString(symbol_.ToString(), Style.Font, CellRectangle(gr).Size);
		}

		/// <summary>
		/// Square whose side is the glyph height, so the box does not depend on the glyph width.
		/// </summary>
		public override SizeF TrimSize(Graphics gr)
		{
			var r = Size(gr);
			return new SizeF(r.Height, r.Height);
		}

		/// <summary>
		/// Any policy other than ExtendByParent, Fixed included, measures the glyph height and
		/// ignores width_.
		/// </summary>
		public override float DrawedWidth(Graphics gr)
		{
			float w = 0;
			if (W != null)
				return W.Value;
			if (widthPolicy_ == SizePolicy.ExtendByParent)
				w = CellRectangle(gr).Width;
			else
				w = gr.MeasureString(symbol_.ToString(), Style.Font).Height;
			W = new FloatEx(w);
			return w;
		}

		public override float DrawedHeight(Graphics gr)
		{
			float h = 0;
			if (H != null)
				return H.Value;
			if (heightPolicy_ == SizePolicy.ExtendByParent)
				h = CellRectangle(gr).Height;
			else
				h = gr.MeasureString(symbol_.ToString(), Style.Font).Height;
			H = new FloatEx(h);
			return h;
		}
	}

	public class Text : Item
	{
		public override List<PreparedPrint.Item> PrintItems(Graphics gr)
		{
			List<PreparedPrint.Item> result = new List<PreparedPrint.Item>() { PrintCellRect(gr), PrintRect(gr) };
			PreparedPrint.Text item = new PreparedPrint.Text(text_, Style);
			item.ZOrder = ZOrder;
			item.Rectangle = DrawedRectangle(gr);
			result.Add(item);
			return result;
		}

		private string text_ = "";

		public Text(string text, string style)
		{
			style_ = new Style(style);
			text_ = text;
		}

		/// <summary>
		/// Measures within the cell size, so long text wraps to the cell and the height grows to
		/// match.
		/// </summary>
		public override SizeF TrimSize(Graphics gr)
		{
			SizeF size = gr.MeasureString(text_, Style.Font, CellRectangle(gr).Size);
			size.Width += WidthPadding * 2;
			return size;
		}

		/// <summary>
		/// Without a table, or under Fixed, this is width_. ExtendByParent runs from the first
		/// spanned column's left to the last one's right: columns at 10 (width 20) and 30 (width
		/// 25) with ColSpan 2 give 30 + 25 - 10 = 45. Autosize measures the text plus padding, and
		/// Grow takes the larger of that and width_.
		/// </summary>
		public override float DrawedWidth(Graphics gr)
		{
			if (W != null)
				return W.Value;
			if (table_ == null || widthPolicy_ == SizePolicy.Fixed)
			{
				W = new FloatEx(width_);
				return width_;
			}
			if (widthPolicy_ == SizePolicy.ExtendByParent)
			{
				float start = table_.Columns[Col].DrawedLeft(gr);
				float width = table_.Columns[Col + ColSpan - 1].DrawedLeft(gr) + table_.Columns[Col + ColSpan - 1].DrawedWidth(gr) - start;
				W = new FloatEx(width);
				return width;
			}

			float calculated = WidthPadding * 2 + gr.MeasureString(text_, Style.Font).Width;
			if (widthPolicy_ == SizePolicy.Autosize)
			{
				W = new FloatEx(calculated);
				return calculated;
			}
			if (widthPolicy_ == SizePolicy.Grow)
			{
				W = new FloatEx(Math.Max(calculated, width_));
				return W.Value;
			}
			// Any policy value outside the four members ends here.
			throw new Exception("unknown width policy of text");
		}

		/// <summary>
		/// Mirrors DrawedWidth; ExtendByParent uses the full cell height.
		/// </summary>
		public override float DrawedHeight(Graphics gr)
		{
			if (H != null)
				return H.Value;
			if (table_ == null || heightPolicy_ == SizePolicy.Fixed)
			{
				H = new FloatEx(height_);
				return height_;
			}
			if (heightPolicy_ == SizePolicy.ExtendByParent)
			{
				float h = CellRectangle(gr).Height;
				H = new FloatEx(h);
				return h;
			}

			// Measures the text wrapped to the drawn width, with 100 as the layout height limit,
			// so this calls DrawedWidth and fills W first.
			float calculated = gr.MeasureString(text_, Style.Font, new SizeF(DrawedWidth(gr), 100)).Height;
			if (heightPolicy_ == SizePolicy.Autosize)
			{
				H = new FloatEx(calculated);
				return calculated;
			}
			if (heightPolicy_ == SizePolicy.Grow)
			{
				H = new FloatEx(Math.Max(calculated, height_));
				return H.Value;
			}
			throw new Exception("unknown height policy of text");
		}
	}
}
