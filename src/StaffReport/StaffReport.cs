/*
 * Lays out and prints nested grids of text and checkbox cells. Style keeps its settings as string
 * key/value pairs plus plain Size and Location fields. A Cell resolves its effective style through
 * its Table, and Table turns styles and cell measurements into column widths and row heights.
 * Printing a root Table first runs CalculateWidth, which also runs CalculateHeight and lays out
 * nested tables, because cells' RealLeft and RealTop read the lists that pass fills. Cells add
 * themselves to their table when they are constructed, keyed by starting row and column, so a
 * later cell at the same place replaces an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace StaffReport
{
    public class Style
    {
        /// <summary>
        /// Layout here checks only for Fixed, so Auto and Maximum behave alike and take a share of
        /// the free width.
        /// </summary>
        public enum SizePolicy
        {
            Fixed,
            Auto,
            Maximum
        };
        /// <summary>
        /// Recognises only "center", "far" and "near"; "left" or "right" leave the default near
        /// alignment. A new StringFormat is built on each read, and callers dispose it.
        /// </summary>
        public StringFormat Format
        {
            get
            {
                StringFormat f = new StringFormat();
                if (values_.ContainsKey("align"))
                {
                    switch (values_["align"])
                    {
                        case "center":
                            f.Alignment = StringAlignment.Center;
                            break;
                        case "far":
                            f.Alignment = StringAlignment.Far;
                            break;
                        case "near":
                            f.Alignment = StringAlignment.Near;
                            break;
                    }
                }

                return f;
            }
        }

        /// <summary>
        /// A missing key or an unknown value yields Auto.
        /// </summary>
        private SizePolicy ParseSizePolicy(string key)
        {
            SizePolicy sz = SizePolicy.Auto;

            if (values_.ContainsKey(key))
            {
                switch (values_[key])
                {
                    case "auto":
                        sz = SizePolicy.Auto;
                        break;
                    case "max":
                        sz = SizePolicy.Maximum;
                        break;
                    case "fixed":
                        sz = SizePolicy.Fixed;
                        break;
                }
            }
            return sz;
        }

        /// <summary>
        /// Stored as a string in the same dictionary, so a policy travels through ApplyStyle(Style)
        /// and the copy constructor like any other key.
        /// </summary>
        private void SetSizePolicy(string key, SizePolicy value)
        {
            string sz = "";
            switch (value)
            {
                case SizePolicy.Auto:
                    sz = "auto";
                    break;
                case SizePolicy.Fixed:
                    sz = "fixed";
                    break;
                case SizePolicy.Maximum:
                    sz = "max";
                    break;
            }
            // Set directly, as ApplyStyle never overwrites an existing key; a new policy replaces
            // one already set.
            values_[key] = sz;
        }

        public SizePolicy WidthPolicy
        {
            set
            {
                SetSizePolicy("wpolicy", value);
            }
            get
            {
                return ParseSizePolicy("wpolicy");
            }
        }
        public SizePolicy HeightPolicy
        {
            set
            {
                SetSizePolicy("hpolicy", value);
            }
            get
            {
                return ParseSizePolicy("hpolicy");
            }
        }

        /// <summary>
        /// Size and Location are plain fields outside values_, so neither the copy constructor nor
        /// ApplyStyle carries them. A column style made from DefaultColumnStyle inherits its width
        /// policy but starts with Size 0. RealStyle always has zero Size and Location, which is why
        /// layout reads them from a cell's own Style.
        /// </summary>
        public SizeF Size = new SizeF(0, 0);
        public PointF Location = new PointF(0, 0);
        private Dictionary<string, string> values_ = new Dictionary<string, string>();

        public Style()
        {
        }

        public Style(string style)
        {
            ApplyStyle(style);
        }

        public Style(Style style)
        {
            ApplyStyle(style);
        }

        /// <summary>
        /// Pairs are split on ';' and key from value on ':', and the first setting of a key wins.
        /// An entry without ':' throws IndexOutOfRangeException. There is no "-" separator case and
        /// no trim of the whole string.
        /// </summary>
        public void ApplyStyle(string style)
        {
            if (style != null && style.Length > 0)
            {
                foreach (string kv in style.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kvs = kv.Trim().Split(new char[] { ':' });
                    if (!values_.ContainsKey(kvs[0])) values_[kvs[0]] = kvs[1];
                }
            }
        }

        /// <summary>
        /// Adds only the keys missing here, so the style applied earliest wins; Cell.RealStyle
        /// relies on this for its precedence order.
        /// </summary>
        public void ApplyStyle(Style style)
        {
            foreach (string k in style.values_.Keys)
            {
                if (!values_.ContainsKey(k)) values_[k] = style.values_[k];
            }
        }

        /// <summary>
        /// Accepts a single word only: "bold,italic" matches no case and yields Regular.
        /// </summary>
        public FontStyle FontStyle
        {
            get
            {
                FontStyle fs = FontStyle.Regular;
                if (values_.ContainsKey("fontStyle"))
                {
                    switch (values_["fontStyle"].ToLower())
                    {
                        case "regular":
                            fs = FontStyle.Regular;
                            break;
                        case "bold":
                            fs = FontStyle.Bold;
                            break;
                        case "italic":
                            fs = FontStyle.Italic;
                            break;
                    }
                }
                return fs;
            }
        }

        public string FontFamilyName
        {
            get
            {
                string ff = "Tahoma";
                if (values_.ContainsKey("fontFamily")) ff = values_["fontFamily"];
                return ff;
            }
        }

        public float FontSize
        {
            get
            {
                float fontSize = 10;
                // Parsed with the invariant culture, so the decimal separator is always '.';
                // non-numeric text throws FormatException.
                if (values_.ContainsKey("fontSize")) fontSize = Convert.ToSingle(values_["fontSize"], CultureInfo.InvariantCulture);
                return fontSize;
            }
        }
        /// <summary>
        /// Creates a new Font on each read; every caller here wraps it in using.
        /// </summary>
        public Font Font
        {
            get
            {
                return new Font(FontFamilyName, FontSize, FontStyle);
            }
        }
    }

    /// <summary>
    /// A text cell whose width comes from its columns or a fixed size, and whose height comes from
    /// measuring the text wrapped to that width.
    /// </summary>
    public class Text : Cell
    {
        /// <summary>
        /// Reports zero unless the width is fixed, so text never forces an auto column wider during
        /// Table.CalculateWidth.
        /// </summary>
        public override float MinimumWidth(Graphics g)
        {
            float w = 0;
            if (Style.WidthPolicy == Style.SizePolicy.Fixed)
            {
                w = Style.Size.Width;
            }

            return w;
        }
        /// <summary>
        /// Returns the larger of the fixed width and the text measured on one line: fixed 1.0 with
        /// text measuring 1.4 gives 1.4.
        /// </summary>
        public override float MaximumWidth(Graphics g)
        {
            float w = 0;
            if (Style.WidthPolicy == Style.SizePolicy.Fixed)
            {
                w = Style.Size.Width;
            }
            float tw;
            // Font returns a newly created effective font from RealStyle, so it is disposed here
            // after measuring.
            using (var font = Font)
            {
                tw = g.MeasureString(text_, font).Width;
            }
            if (tw > w) w = tw;

            return w;
        }

        private string text_ = "";
        public Text(string text, Table t, int row, int col)
            : base(t, row, col)
        {
            text_ = text;
        }

        /// <summary>
        /// A fixed policy uses the cell's own Size.Width. Otherwise it adds up the widths of every
        /// spanned column: a span of 2 over columns of 0.8 and 1.2 gives 2.0. This needs a parent
        /// table whose CalculateWidth has already run.
        /// </summary>
        public override float RealWidth(Graphics g)
        {
            float w = 0;

            Style s = Style;
            if (s.WidthPolicy == Style.SizePolicy.Fixed)
            {
                w = s.Size.Width;
            }
            else
            {
                for (int c = Column; c < Column + ColumnSpan; c++)
                {
                    w += parent_.ColumnWidth(c);
                }
            }
            
            return w;
        }
        /// <summary>
        /// Measures the text wrapped to width w, with 100 as the layout height limit, so longer
        /// text gives a taller row.
        /// </summary>
        public override float RealHeight(Graphics g, float w)
        {
            float h;
            using (var font = Font)
            {
                h = g.MeasureString(text_, font, new SizeF(w, 100)).Height;
            }
            return h;
        }

        /// <summary>
        /// Recomputes size and position at print time from the current layout. Alignment comes from
        /// RealStyle, so a row or column align applies, while the text is always drawn in black.
        /// </summary>
        public override void Print(Graphics g)
        {
            float w = RealWidth(g);
            float h = RealHeight(g, w);
            float x = RealLeft(g);
            float y = RealTop(g);

            RectangleF rect = new RectangleF(x, y, w, h);
            using (var font = Font)
            using (var format = RealStyle.Format)
            {
                g.DrawString(text_, font, Brushes.Black, rect, format);
            }

        }
    }
    public class CheckBox : Cell
    {
        private bool val_ = false;
        public CheckBox(bool v, Table t, int row, int col) : base(t, row, col) {
            val_ = v;
            // Runs before Table.Add applies the caller's style, and earlier keys win. A caller's
            // fontStyle or align therefore has no effect: Add(true, "align:near", 0, 0) still
            // centres the mark.
            Style.ApplyStyle("fontStyle:bold;align:center");
        }
        /// <summary>
        /// All four size queries return the same value, so a checkbox ignores its column width and
        /// is a square whose side is the line height.
        /// </summary>
        public override float MinimumWidth(Graphics g)
        {
            return GetSize(g);
        }
        public override float MaximumWidth(Graphics g)
        {
            return GetSize(g);
        }

        public override float RealWidth(Graphics g)
        {
            return GetSize(g);
        }
        public override float RealHeight(Graphics g, float w)
        {
            return GetSize(g);
        }

        /// <summary>
        /// The side length is the height of "v" in the effective font, measured on each call.
        /// </summary>
        private float GetSize(Graphics g)
        {
            using (var font = Font)
            {
                return g.MeasureString("v", font).Height;
            }
        }
        /// <summary>
        /// Always draws the outline, and draws the "v" mark only when the value is true. The mark
        /// uses the cell's own Style format rather than RealStyle.
        /// </summary>
        public override void Print(Graphics g)
        {
            float w = RealWidth(g);
            float h = RealHeight(g, w);
            float x = RealLeft(g);
            float y = RealTop(g);

            RectangleF rect = new RectangleF(x, y, w, h);


            using (var pen = new Pen(Brushes.Black, 0.01f))
            {
                g.DrawRectangle(pen, x, y, w, h);
            }
            if (val_)
            {
                using (var font = Font)
                using (var format = Style.Format)
                {
                    g.DrawString("v", font, Brushes.Black, rect, format);
                }
            }

        }
    }

    /// <summary>
    /// A grid cell; its effective style is its own, then the table's default cell, row and column
    /// styles, then the parent table's style, with earlier ones taking precedence.
    /// </summary>
    public abstract class Cell
    {
        /// <summary>
        /// The owning table, set by the constructor; it is null only for a root Table built with
        /// the parameterless constructor.
        /// </summary>
        protected Table parent_ = null;

        public abstract void Print(Graphics g);
        public abstract float MinimumWidth(Graphics g);
        public abstract float MaximumWidth(Graphics g);

        public abstract float RealWidth(Graphics g);
        public abstract float RealHeight(Graphics g, float w);

        public Font Font
        {
            get
            {
                return RealStyle.Font;
            }
        }

        private RectangleF Rectangle(Graphics g)
        {
            return new RectangleF(RealLeft(g), RealTop(g), RealWidth(g), RealHeight(g, RealWidth(g)));
        }
        private Style style_ = new Style();
        public Style Style
        {
            get
            {
                return style_;
            }
        }
        /// <summary>
        /// Builds a fresh copy on each read. Calling RowStyle and ColumnStyle creates those entries
        /// in the table on first use.
        /// </summary>
        public Style RealStyle
        {
            get
            {
                Style s = new Style(style_);
                if (parent_ != null)
                {
                    s.ApplyStyle(parent_.DefaultCellStyle);
                    s.ApplyStyle(parent_.RowStyle(row_));
                    s.ApplyStyle(parent_.ColumnStyle(col_));
                    s.ApplyStyle(parent_.RealStyle);
                }

                return s;
            }
        }
        private int row_ = -1;
        private int col_ = -1;
        private int colspan_ = 1;
        private int rowspan_ = 1;

        /// <summary>
        /// Registers itself with t through Add, so t must not be null; any cell already at the same
        /// row and column is replaced.
        /// </summary>
        public Cell(Table t, int row, int col)
        {
            row_ = row;
            col_ = col;
            parent_ = t;
            parent_.Add(this);
        }
        public int Row
        {
            get
            {
                return row_;
            }
        }
        public int Column
        {
            get
            {
                return col_;
            }
        }
        public int RowSpan
        {
            get { return rowspan_; }
            // Values below 1 are ignored. A larger span can raise the table's RowCount: row 2 with
            // span 3 needs RowCount 5. Shrinking the span never lowers it.
            set
            {
                if (value >= 1)
                {
                    rowspan_ = value;
                    if (parent_ != null && parent_.RowCount < row_ + rowspan_)
                    {
                        parent_.SetRowCount(row_ + rowspan_);
                    }
                }
            }
        }

        public int ColumnSpan
        {
            get { return colspan_; }
            // Follows the same rules as RowSpan, applied to ColumnCount: column 1 with span 2
            // needs ColumnCount 3.
            set
            {
                if (value >= 1)
                {
                    colspan_ = value;
                    if (parent_ != null && parent_.ColumnCount < col_ + colspan_)
                    {
                        parent_.SetColumnCount(col_ + colspan_);
                    }
                }
            }
        }
        /// <summary>
        /// A parentless cell at row 0, column 0, used by a root Table; layout then relies only on
        /// its own Style.
        /// </summary>
        public Cell()
        {
            row_ = 0;
            col_ = 0;
        }
        /// <summary>
        /// Adds the cell's own offset, the table's left edge and the widths of all earlier columns.
        /// With table left 1.0 and columns of 0.5 and 0.7, column 2 starts at 2.2. The recursion
        /// ends at the root table, whose left is its Location.X.
        /// </summary>
        protected float RealLeft(Graphics g)
        {
            float left = Style.Location.X;
            if (parent_ != null)
            {
                left += parent_.RealLeft(g);
                for (int c = 0; c < Column; c++)
                {
                    left += parent_.ColumnWidth(c);
                }
            }
            return left;
        }
        /// <summary>
        /// Works like RealLeft vertically, adding the heights of the rows above.
        /// </summary>
        protected float RealTop(Graphics g)
        {
            float top = Style.Location.Y;
            if (parent_ != null)
            {
                top += parent_.RealTop(g);
                for (int r = 0; r < Row; r++)
                {
                    top += parent_.RowHeight(r);
                }
            }
            return top;
        }
    }
    public class Table : Cell
    {
        /// <summary>
        /// Filled by CalculateWidth and CalculateHeight. ColumnWidth and RowHeight index these
        /// lists directly, so reading before layout throws ArgumentOutOfRangeException.
        /// </summary>
        List<float> columnsWidth_ = new List<float>();
        List<float> rowHeight_ = new List<float>();

        float colSpace = 0.02f;
        float rowSpace = 0.02f;

        private int rowCount_ = 0;
        private int colCount_ = 0;
        /// <summary>
        /// Keyed as "row,col" by CellKey, holding one cell per starting position.
        /// </summary>
        private Dictionary<string, Cell> cells_ = new Dictionary<string, Cell>();
        /// <summary>
        /// Entries are created on demand by RowStyle and ColumnStyle.
        /// </summary>
        private Dictionary<int, Style> rowStyles = new Dictionary<int, Style>();
        private Dictionary<int, Style> colStyles = new Dictionary<int, Style>();
        private Style defaultRowStyle_     = new Style();
        private Style defaultColumnStyle_  = new Style();
        private Style defaultCellStyle_ = new Style();

        /// <summary>
        /// The new Text registers itself in its constructor; the style string is then applied to
        /// the cell's own Style.
        /// </summary>
        public Cell Add(string text, string style, int row, int col)
        {
            Text cell = new Text(text, this, row, col);
            cell.Style.ApplyStyle(style);
            return cell;
        }

        public Cell Add(string text, int row, int col)
        {
            return Add(text, "", row, col);
        }

        public Cell Add(bool b, string style, int row, int col)
        {
            CheckBox cb = new CheckBox(b, this, row, col);
            cb.Style.ApplyStyle(style);
            return cb;
        }

        public Cell Add(bool b, int row, int col)
        {
            return Add(b, "", row, col);
        }
        /// <summary>
        /// A root or fixed table reports its own Size.Width. Otherwise each column takes its fixed
        /// width or the largest cell minimum in it, and the columns are summed: a fixed 1.0 column
        /// plus an auto column with cell minima 0.3 and 0.6 gives 1.6. A spanning cell's minimum is
        /// charged wholly to its first column.
        /// </summary>
        public override float MinimumWidth(Graphics g)
        {
            float w = 0;
            if (parent_ == null || Style.WidthPolicy == Style.SizePolicy.Fixed)
            {
                w = Style.Size.Width;
            }
            else
            {
                List<float> tmp = new List<float>();
                for (int c = 0; c < ColumnCount; c++)
                {
                    tmp.Add(0);
                    if (ColumnStyle(c).WidthPolicy == Style.SizePolicy.Fixed)
                    {
                        tmp[c] = ColumnStyle(c).Size.Width;
                    }
                }

                foreach (Cell cell in cells_.Values)
                {
                    if (ColumnStyle(cell.Column).WidthPolicy != Style.SizePolicy.Fixed)
                    {
                        float mw = cell.MinimumWidth(g);
                        if (tmp[cell.Column] < mw) tmp[cell.Column] = mw;
                    }
                }

                foreach (float v in tmp)
                {
                    w += v;
                }
            }

            return w;
        }
        /// <summary>
        /// Walks the columns the same way using cell maxima, then raises the result to at least
        /// MinimumWidth.
        /// </summary>
        public override float MaximumWidth(Graphics g)
        {
            float w = 0;
            if (parent_ == null || Style.WidthPolicy == Style.SizePolicy.Fixed)
            {
                w = Style.Size.Width;
            }
            else
            {
                List<float> tmp = new List<float>();
                for (int c = 0; c < ColumnCount; c++)
                {
                    tmp.Add(0);
                    if (ColumnStyle(c).WidthPolicy == Style.SizePolicy.Fixed)
                    {
                        tmp[c] = ColumnStyle(c).Size.Width;
                    }
                }

                foreach (Cell cell in cells_.Values)
                {
                    if (ColumnStyle(cell.Column).WidthPolicy != Style.SizePolicy.Fixed)
                    {
                        float mw = cell.MaximumWidth(g);
                        if (tmp[cell.Column] < mw) tmp[cell.Column] = mw;
                    }
                }

                foreach (float v in tmp)
                {
                    w += v;
                }
            }

            float minw = this.MinimumWidth(g);
            if (w < minw) w = minw;

            return w;
        }

        /// <summary>
        /// Splits the width evenly among non-fixed columns, then widens spanned columns that are
        /// too narrow for a cell's minimum, taking the excess evenly from the other non-fixed
        /// columns. Example: width 300, columns fixed 100 plus two auto gives 100 each; a cell
        /// needing 130 in one auto column gives 130 and 70. Widths from an earlier call are
        /// cleared first.
        /// </summary>
        public void CalculateWidth(Graphics g, float w)
        {
            float avWidth = w;
            float varCount = 0;

            columnsWidth_.Clear();
            for (int c = 0; c < ColumnCount; c++)
            {
                Style s = ColumnStyle(c);
                columnsWidth_.Add(0);
                if (s.WidthPolicy == Style.SizePolicy.Fixed)
                {
                    columnsWidth_[c] = s.Size.Width;
                    avWidth -= columnsWidth_[c];
                }
                else
                {
                    varCount++;
                }
            }
            // If fixed columns use up all of w, auto columns stay at 0 until the loop below widens
            // them.
            if (varCount > 0 && avWidth > 0)
            {
                // Distributing width between auto size policy columns
                for (int c = 0; c < ColumnCount; c++)
                {
                    if (ColumnStyle(c).WidthPolicy != Style.SizePolicy.Fixed)
                    {
                        columnsWidth_[c] = avWidth / varCount;
                    }
                }
            }

            // For each cell, ww is its minimum width less the fixed columns it spans, and csw is
            // the current width of the auto columns it spans. Any shortfall is added evenly to
            // those auto columns and taken evenly from the other auto columns. A later cell can
            // take back width an earlier cell received.
            foreach (Cell cell in cells_.Values)
            {
                Style s = ColumnStyle(cell.Column);
                float ww = cell.MinimumWidth(g);
                int csc = 0;
                float csw = 0;
                for (int c = cell.Column; c < cell.Column + cell.ColumnSpan; c++)
                {
                    if (ColumnStyle(c).WidthPolicy == Style.SizePolicy.Fixed)
                    {
                        ww -= columnsWidth_[c];
                    }
                    else
                    {
                        csw += columnsWidth_[c];
                        csc++;
                    }
                }
                if (csc > 0 && csw < ww && ww > 0)
                {
                    float iw = ww - csw;
                    for (int c = 0; c < ColumnCount; c++)
                    {
                        if (ColumnStyle(c).WidthPolicy != Style.SizePolicy.Fixed)
                        {
                            if (c >= cell.Column && c < cell.Column + cell.ColumnSpan)
                            {
                                columnsWidth_[c] += iw / csc;
                            }
                            else
                            {
                                // When every auto column lies inside the span, csc equals varCount
                                // but this branch is never reached, so the divisor is never zero.
                                columnsWidth_[c] -= iw / (varCount - csc);
                            }
                        }
                     }
                    
                }
            }
            // Heights depend on the final widths, so they are computed last.
            CalculateHeight(g);
        }

        /// <summary>
        /// Each row takes the largest share of any cell covering it, where a cell's height is split
        /// evenly over its rows: height 0.9 over three rows gives 0.3 each. Nested tables are laid
        /// out with their allotted width first, because their height is the sum of their own rows.
        /// </summary>
        private void CalculateHeight(Graphics g)
        {
            rowHeight_.Clear();
            for (int r = 0; r < RowCount; r++) rowHeight_.Add(0);

            foreach (Cell cell in cells_.Values)
            {
                float wh = 0;
                float ww = 0;
                for (int c = cell.Column; c < cell.Column + cell.ColumnSpan; c++)
                {
                    ww += columnsWidth_[c];
                }
                var table = cell as Table;
                if (table != null) table.CalculateWidth(g, ww);
                wh = cell.RealHeight(g, ww) / cell.RowSpan;

                for (int rn = cell.Row; rn < cell.Row + cell.RowSpan; rn++)
                {
                    if(rowHeight_[rn] < wh) rowHeight_[rn] = wh;

                }
            }
          
        }

        /// <summary>
        /// Draws the table outline, then each cell; a nested table's Print draws its own outline
        /// and cells in turn.
        /// </summary>
        public override void Print(Graphics g)
        {
            // Only the root computes layout; nested tables are laid out by their parent's.
            if (parent_ == null)
            {
                CalculateWidth(g, Style.Size.Width);
            }
            float w = RealWidth(g);
            float h = RealHeight(g, w);
            float x = RealLeft(g);
            float y = RealTop(g);

            using (var pen = new Pen(Brushes.Black, 0.01f))
            {
                g.DrawRectangle(pen, x, y, w, h);
            }

            foreach (Cell cell in cells_.Values)
            {
                float cellw = 0;
                for (int c = cell.Column; c < cell.Column + cell.ColumnSpan; c++)
                {
                    cellw += columnsWidth_[c];
                }

                cell.Print(g);
            }
        }
        public float ColumnWidth(int col)
        {
            return columnsWidth_[col];
        }
        public float RowHeight(int row)
        {
            return rowHeight_[row];
        }
        /// <summary>
        /// A root or fixed table uses its own Size.Width; otherwise the width is the sum of its
        /// column widths.
        /// </summary>
        public override float RealWidth(Graphics g)
        {
            float w = 0;

                if (Style.WidthPolicy == Style.SizePolicy.Fixed || parent_ == null)
                {
                    w = Style.Size.Width;
                }
                else
                {
                    for (int c = 0; c < ColumnCount; c++)
                    {
                        float cw = ColumnWidth(c);
                        w += cw;
                    }
                }
            
            return w;
        }
        /// <summary>
        /// Sums the row heights; w is ignored because CalculateHeight has already sized the rows.
        /// </summary>
        public override float RealHeight(Graphics g, float w)
        {
            float h = 0;
            for (int r = 0; r < RowCount; r++)
            {
                float ch = RowHeight(r);
                h += ch;
            }
            return h;
        }


        public Table()
           : base()
        {
        }

        /// <summary>
        /// Registers in parent at the given position, like any other cell.
        /// </summary>
        public Table(Table parent, int row, int col)
            : base(parent, row, col)
        {

        }


        /// <summary>
        /// A new row style copies DefaultRowStyle's values when it is created, so later changes to
        /// DefaultRowStyle do not reach rows already created.
        /// </summary>
        public Style RowStyle(int row)
        {
            if (!rowStyles.ContainsKey(row)) rowStyles[row] = new Style(DefaultRowStyle);
            return rowStyles[row];
        }
        /// <summary>
        /// Works like RowStyle, copying DefaultColumnStyle for columns.
        /// </summary>
        public Style ColumnStyle(int col)
        {
            if (!colStyles.ContainsKey(col)) colStyles[col] = new Style(DefaultColumnStyle);
            return colStyles[col];
        }

        public Style DefaultCellStyle
        {
            get
            {
                return defaultCellStyle_;
            }
        }
        public Style DefaultRowStyle
        {
            get
            {
                return defaultRowStyle_;
            }
        }
        public Style DefaultColumnStyle
        {
            get
            {
                return defaultColumnStyle_;
            }
        }

        private string CellKey(int row, int col)
        {
            return string.Format("{0},{1}", row, col);
        }

        /// <summary>
        /// Returns null when no cell starts at that position, including positions covered only by
        /// another cell's span.
        /// </summary>
        public Cell Cell(int row, int col)
        {
            string key = CellKey(row, col);
            if (!cells_.ContainsKey(key)) return null;
            return cells_[key];
        }

        /// <summary>
        /// Overwrites any cell at the same position and grows the counts to cover it; it never
        /// shrinks them.
        /// </summary>
        public Cell Add(Cell cell)
        {
            string key = CellKey(cell.Row, cell.Column);
            cells_[key] = cell;
            int r = RowCount <= cell.Row ? cell.Row + 1 : RowCount;
            int c = ColumnCount <= cell.Column ? cell.Column + 1 : ColumnCount;
            SetDimension(r, c);
            return cell;
        }
        public int RowCount
        {
            get
            {
                return rowCount_;
            }
        }
        public int ColumnCount
        {
            get
            {
                return colCount_;
            }
        }

        /// <summary>
        /// Shrinking the counts discards cells whose starting row or column falls outside; cells
        /// that start inside keep their spans.
        /// </summary>
        public void SetDimension(int row, int col)
        {
            rowCount_ = row;
            colCount_ = col;
            AdjustMatrix();
        }
        public void SetRowCount(int row)
        {
            rowCount_ = row;
            AdjustMatrix();
        }
        public void SetColumnCount(int col)
        {
            colCount_ = col;
            AdjustMatrix();
        }

        /// <summary>
        /// Keys are collected first because removing from a Dictionary while enumerating it throws
        /// InvalidOperationException.
        /// </summary>
        private void AdjustMatrix()
        {
            List<string> discard = new List<string>();
            foreach (Cell cell in cells_.Values)
            {
                if (cell.Row >= rowCount_ || cell.Column >= colCount_)
                {
                    discard.Add(CellKey(cell.Row, cell.Column));
                }
            }

            foreach (string key in discard)
            {
                cells_.Remove(key);
            }
        }
    }
}
