/*
 * Lays out items in a grid of rows and columns, and cells can hold further tables. Add and its
 * helpers read a mixed argument list, create rows and columns on demand, and store each item under
 * the keys of its anchor row and column. Sizes are computed lazily. Each column, row and table
 * takes its size from its SizePolicy, from its neighbours, from the items that span it, or from
 * its parent. The result is cached in W or H until ClearSizes resets it. PrintItems collects the
 * drawable items of the table and of its children.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Print1 
{

    public class Table : Item
    {
        /// <summary>
        /// Set only by the Table(Page) constructor. When present, the table is offset by the page
        /// bounds, and an ExtendByParent table takes the page size.
        /// </summary>
        private Page page_;
        public float innerBorderWidth_;
        public Table TakePage(ref float top, ref Table last, RectangleF bounds, Graphics gr)
        {

            Table res = new Table();
            return res;
        }


        /// <summary>
        /// Each Drawed* method returns its cached size once computed. After changing content, sizes
        /// or policies, call this before the next layout so that every size is worked out again.
        /// </summary>
        public void ClearSizes()
        {
            foreach (var item in GetColumns())
                item.W=null;
            foreach (var item in GetRows())
                item.H = null;
            foreach (var item in GetItems())
            {
                item.W = null;
                item.H = null;
            }
        }
        /// <summary>
        /// Collects the columns of this table and of every nested item whose exact type is Table;
        /// the GetType comparison does not match subclasses.
        /// </summary>
        public List<Column> GetColumns()
        {
            List<Column> res = new List<Column>();
            foreach (var item in GetItems())
                if (item.GetType()==typeof(Table))
                    res.AddRange((item as Table).Columns);
            return res;
        }
        private List<TableRow> GetRows()
        {
            List<TableRow> res = new List<TableRow>();
            foreach (var item in GetItems())
                if (item.GetType() == typeof(Table))
                    res.AddRange((item as Table).Rows);
            return res;
        }



        /// <summary>
        /// Returns this table first, then the items of it and of all nested tables.
        /// </summary>
        public List<Item> GetItems()
        {
            
            List<Item> res = new List<Item>() { this };
            res.AddRange(GetItems(true));
            return res;
        }
        /// <summary>
        /// Only the anchor cell of a spanning item finds that item. Indexes beyond the current rows
        /// or columns return null.
        /// </summary>
        public Item GetItem(int col, int row)
        {
            string key = Key(col, row);
            if (key == null || !items_.ContainsKey(key)) return null;
            return items_[key];
        }
        /// <summary>
        /// With no indexes, the settings apply to every existing column; otherwise missing columns
        /// are created first. The Width setter switches the policy to Fixed, so pol is assigned
        /// after it. For example, SetColumnWidth(2, Grow, 1) leaves column 1 as Grow with 2 as its
        /// minimum.
        /// </summary>
        public void SetColumnWidth(float width, Column.SizePolicy pol, params int[] columns)
        {
            if (columns.Length == 0)
            {
                foreach (var c in columns_)
                {
                    c.Width = width;
                    c.WidthPolicy = pol;
                }
            }
            else
            {
                foreach (var c in columns)
                {
                    AddColumns(c);
                    Columns[c].Width = width;
                    Columns[c].WidthPolicy = pol;
                }
            }

        }
        /// <summary>
        /// Changes only the policy and keeps any width already stored.
        /// </summary>
        public void SetColumnWidth(Column.SizePolicy pol, params int[] columns)
        {
            if (columns.Length == 0)
            {
                foreach (var c in columns_)
                {
                    c.WidthPolicy = pol;
                }
            }
            else
            {
                foreach (var c in columns)
                {
                    AddColumns(c);
                    Columns[c].WidthPolicy = pol;
                }
            }

        }

        /// <summary>
        /// Works like SetColumnWidth for rows, in the same order: setting Height forces Fixed, then
        /// pol replaces it.
        /// </summary>
        public void SetRowHeight(float height, TableRow.SizePolicy pol, params int[] rows)
        {
            if (rows.Length == 0)
            {
                foreach (var c in rows_)
                {
                    c.Height = height;
                    c.HeightPolicy = pol;
                }
            }
            else
            {
                foreach (var c in rows)
                {
                    AddRows(c);
                    Rows[c].Height = height;
                    Rows[c].HeightPolicy = pol;
                }
            }

        }
        public void SetRowHeight(TableRow.SizePolicy pol, params int[] rows)
        {
            if (rows.Length == 0)
            {
                foreach (var c in rows_)
                {
                    c.HeightPolicy = pol;
                }
            }
            else
            {
                foreach (var c in rows)
                {
                    AddRows(c);
                    Rows[c].HeightPolicy = pol;
                }
            }

        }

        /// <summary>
        /// Keyed by a plain "col_row" string, unlike items_, which uses the GUID keys of the row
        /// and column.
        /// </summary>
        private Dictionary<string, RectangleStyle> cellStyles_ = new Dictionary<string, RectangleStyle>();
        /// <summary>
        /// Maps Key(col, row) of each item's anchor cell to the item. A second item at the same
        /// anchor replaces the first.
        /// </summary>
        protected Dictionary<string, Item> items_ = new Dictionary<string, Item>();
        public Table():this(null)
        {
            WidthPolicy = SizePolicy.ExtendByParent;
            HeightPolicy = SizePolicy.Autosize;
        }
        /// <summary>
        /// Applied to rows and columns created by AddRow and AddColumn, so a change affects only
        /// rows and columns added afterwards.
        /// </summary>
        public TableRow.SizePolicy DefaultRowSizePolicy=TableRow.SizePolicy.Autosize;
        public Column.SizePolicy DefaultColumnSizePolicy=Column.SizePolicy.Percent;
        /// <summary>
        /// Adds the page offset only when the table is attached to a Page.
        /// </summary>
        public override float DrawedLeft(Graphics gr)
        {
            float dx = base.DrawedLeft(gr);
            if (page_!=null)
                dx += page_.Bounds.Left;
            return dx;
        }
        public override float DrawedTop(Graphics gr)
        {
            float dy = base.DrawedTop(gr);
            if (page_ != null)
                dy += page_.Bounds.Top;
            return dy;
        }

        private List<TableRow> rows_ = new List<TableRow>();
        private List<Column> columns_ = new List<Column>();
        public Table(Page p)
        {
            WidthPolicy = SizePolicy.ExtendByParent;
            HeightPolicy = SizePolicy.Autosize;
            page_ = p;
        }

        /// <summary>
        /// Creates and stores an empty style on first request, so the returned object can be
        /// changed in place.
        /// </summary>
        public RectangleStyle GetCellStyle(int col,int row)
        {
            string key = col.ToString() + "_" + row.ToString();
            if (!cellStyles_.ContainsKey(key))
                cellStyles_[key] = new RectangleStyle();
            return cellStyles_[key];
        }
        /// <summary>
        /// Covers cell (col, row) through cell (col1, row1) inclusive. With column 0 at left 1, and
        /// column 1 at left 2.5 with width 2, the range from column 0 to column 1 is 2.5 + 2 - 1 =
        /// 3.5 wide.
        /// </summary>
        public RectangleF GetCellRectangle(int col,int row,int col1,int row1,Graphics gr)
        {
            float left = Columns[col].DrawedLeft(gr);
            float left1 = Columns[col1].DrawedLeft(gr);
            float width = Columns[col1].DrawedWidth(gr);
            float top = Rows[row].DrawedTop(gr);
            float top1 = Rows[row1].DrawedTop(gr);
            float height = Rows[row1].DrawedHeight(gr);
            return new RectangleF(left, top, left1+width-left, top1+height-top);
        }
        /// <summary>
        /// The cell rectangle and the table rectangle come first, followed by the items of each
        /// direct child; child tables collect their own children in turn.
        /// </summary>
        public override List<PreparedPrint.Item> PrintItems(Graphics gr)
        {
            List<PreparedPrint.Item> res = new List<PreparedPrint.Item>();
            PreparedPrint.Item item;

            item=PrintCellRect(gr);
            res.Add(item);
            item = PrintRect(gr);
            res.Add(item);
            foreach (var i in GetItems(false))
            {
                List<PreparedPrint.Item> items = i.PrintItems(gr);
                if (items.Count>0)
                    res.AddRange(items);
            }
            

            return res;
        }
        /// <summary>
        /// Puts a new Table in front of the ints. Add reads the first int as the table's column
        /// span, and each further int replaces that span. The table is returned from the starting
        /// column.
        /// </summary>
        public Table AddTable(int col,int row,params int[] list)
        {

            object[] l= new object[] { new Table() }.Concat(list.Cast<object>()).ToArray();
            Dictionary<int, Item> res=Add(col, row, l);
            return res[col] as Table;
        }


        /// <summary>
        /// Same as AddTable, but the table goes into column 0 of a new row.
        /// </summary>
        public Table AppendTable(params int[] list)
        {

            object[] l = new object[] { new Table() }.Concat(list.Cast<object>()).ToArray();
            Dictionary<int, Item> res = Append(l);
            return res[0] as Table;
        }

        /// <summary>
        /// Row index Rows.Count means a new row, which AddItem creates only if an item is actually
        /// placed.
        /// </summary>
        public Dictionary<int, Item> Insert(int col, params object [] list)
        {
            return Add(col, Rows.Count, list);
        }
        public Dictionary<int, Item> Append(params object[] list)
        {
            return Add(0, Rows.Count, list);
        }

        /// <summary>
        /// Reads the list from left to right, tracking a current column and the last placed item.
        /// Strings become Text items, booleans become Checkbox items, and Item objects are placed
        /// as given. Each placed item first moves the column past the span of the previous item.
        /// The result maps each starting column to its item, so placing two items at the same
        /// column in one call makes Dictionary.Add throw.
        /// </summary>
        public Dictionary<int,Item> Add(int startcol, int row, params object[] list)
        {
            Dictionary<int, Item> res = new Dictionary<int, Item>();
            int col = startcol;
            int i = 0;
            bool was_prefixed = false;
            bool was_span = false;
            bool was_break = false;
            Item last_item = null;
            while (i < list.Length)
            {
                // A null ends the current item: the column moves past its span, and a following
                // int is read as a column index rather than a span.
                if (list[i]==null)
                {
                    if (last_item!=null)
                    {
                        col = last_item.Col + last_item.ColSpan;
                    }
                    last_item = null;

                    i++;
                    continue;
                }
                // Convert.GetTypeCode reports an enum by its underlying type. Column.SizePolicy
                // values therefore arrive here as Int32 and are told apart by their runtime type.
                TypeCode tc = Convert.GetTypeCode(list[i]);
                Type t = list[i].GetType();
                if (tc==TypeCode.Int32)
                {
                    if (t==typeof(Column.SizePolicy))
                    {
                        // After an item, the policy goes to that item's starting column. Without
                        // one, it sets the column at the cursor and moves on. For example, Add(0,
                        // 0, Percent, Fixed, "a") sets columns 0 and 1 and puts "a" in column 2.
                        if (last_item!=null)
                        {
                            Columns[last_item.Col].WidthPolicy = (Column.SizePolicy)list[i];
                            was_prefixed = true;
                            // An item is released once it has a span, a column policy and a set
                            // break flag. A following int then means a column index again.
                            if (was_span && was_break && was_prefixed)
                            {
                                col = last_item.Col + last_item.ColSpan;
                                last_item = null;
                            }
                        }
                        else
                        {
                            AddColumns(col);
                            Columns[col].WidthPolicy = (Column.SizePolicy)list[i];
                            col++;
                        }
                    }
                    else 
                    {
                        // A bare int jumps to that column, so Add(0, 0, 3, "a") puts "a" in column
                        // 3.
                        if (last_item == null)
                        {
                            col = Convert.ToInt32(list[i]);
                            AddColumns(col);
                        }
                        else
                        {
                            // After an item, an int sets its column span, and a later int
                            // overwrites it.
                            last_item.ColSpan = Convert.ToInt32(list[i]);
                            col = last_item.Col + last_item.ColSpan;
                            was_span = true;
                            if (was_span && was_break && was_prefixed)
                            {
                                col = last_item.Col + last_item.ColSpan;
                                last_item = null;
                            }
                        }
                    }
 
                }
                else
                if (tc==TypeCode.Object)
                {
                    Item ti = list[i] as Item;
                    if (ti!=null)
                    {
                        if (last_item != null)
                            col = last_item.Col + last_item.ColSpan;
                        last_item = ti;
                        was_span = false;
                        // An Item object sets the break flag at once, so a span plus a policy, in
                        // either order, is enough to release it.
                        was_break = true;
                        was_prefixed = false;
                        AddItem(col, row, ti);
                        res.Add(col, ti);
                    }
                    else
                    if (t==typeof(Style)&&last_item!=null)
                    {
                        // The Style is merged into the last item's style. A Style with no current
                        // item is ignored.
                        last_item.Style.ApplyStyle(list[i] as Style);
                        was_break = true;
                        if (was_span && was_break && was_prefixed)
                        {
                            col = last_item.Col + last_item.ColSpan;
                            last_item = null;
                        }
                    }
                }
                else
                if (tc == TypeCode.String)
                {
                    if (last_item != null)
                    {
                        col = last_item.Col + last_item.ColSpan;
                        last_item = null;
                    }

                    last_item = AddItem(col, row, new Text(list[i] as string, ""));
                    res.Add(col, last_item);
                    // Text and Checkbox items clear the break flag, so they are released only
                    // after a span, a policy and a Style.
                    was_break = false;
                    was_span = false;
                    was_prefixed = false;
                }
                else
                if (tc == TypeCode.Boolean)
                {
                    if (last_item != null)
                    {
                        col = last_item.Col + last_item.ColSpan;
                        last_item = null;
                    }

                    last_item = AddItem(col, row, new Checkbox(Convert.ToBoolean(list[i]), ""));
                    res.Add(col, last_item);
                    was_break = false;
                    was_span = false;
                    was_prefixed = false;
                }
                // Values of any other type, such as a float or double, pass through without
                // effect.
                i++;
            }



            return res;
        }




        /// <summary>
        /// Rows and columns covering the item's span must exist before Key is computed, because Key
        /// returns null for indexes outside the grid. The item is stored only under its anchor
        /// cell.
        /// </summary>
        public Item AddItem(int col, int row, Item it)
        {
            it.Table = this;
            AddRows(row+it.RowSpan-1);
            AddColumns(col+it.ColSpan-1);
            it.Col = col;
            it.Row = row;
            string key = Key(col, row);
            items_[key] = it;
            return it;
        }

        /// <summary>
        /// Built from the GUID keys of the row and column objects, so a key belongs to those
        /// objects and not to their positions.
        /// </summary>
        private string Key(int col,int row)
        {
            TableRow rw = Rows.Count>row?Rows[row]:null;
            Column cm = Columns.Count>col?Columns[col]:null;
            if (rw == null || cm == null)
                return null;
            return rw.Key + "_" + cm.Key;
        }



        /// <summary>
        /// The TableRow constructor appends the row to rows_, so the returned row is already part
        /// of the table.
        /// </summary>
        public TableRow AddRow()
        {
            return new TableRow(this,DefaultRowSizePolicy);
        }
        /// <summary>
        /// Ensures that rows 0 through row exist. With 2 rows, AddRows(4) adds three.
        /// </summary>
        public void AddRows(int row)
        {
            while (rows_.Count<row+1)
            {
                AddRow();
            }
        }
        public Column AddColumn()
        {
            return new Column(this,DefaultColumnSizePolicy);
        }
        public void AddColumns(int col)
        {
            while (columns_.Count < col + 1)
            {
                AddColumn();
            }
        }







        public PointF Location
        {
            get
            {
                return location_;
            }
            set
            {
                location_ = value;
            }
        }
        /// <summary>
        /// Direct items come first. When recursive is true, the items of each nested table follow;
        /// the nested table itself appears once, in the direct list.
        /// </summary>
        public List<Item> GetItems(bool recursive)
        {
            List<Item> res = new List<Item>();
            res.AddRange(items_.Values);
            if (recursive)
            {
                foreach (var item in items_.Values)
                {
                    Table tbl = item as Table;
                    if (tbl != null)
                        res.AddRange(tbl.GetItems(recursive));
                }
            }

            return res;
        }
        /// <summary>
        /// Checks run in order, and the first match is cached in W. A table on a Page with
        /// ExtendByParent takes the page width. A top-level or Fixed table uses its stored width. A
        /// nested ExtendByParent table fills its cell. Otherwise the width is the sum of the
        /// columns, so Percent columns throw because their own width would depend on this sum.
        /// Autosize uses the sum, and Grow uses the larger of the sum and the stored width: columns
        /// of 1 and 2 with a stored width of 4 give 4.
        /// </summary>
        public override float DrawedWidth(Graphics gr)
        {
            if (W != null) return W.Value;
            if (page_ != null && widthPolicy_ == SizePolicy.ExtendByParent)
            {
                W = new FloatEx(page_.Bounds.Width);
                return page_.Bounds.Width;
            }
            if (table_ == null || widthPolicy_ == SizePolicy.Fixed)
            {
                W = new FloatEx(width_);
                return width_;
            }
            if (widthPolicy_ == SizePolicy.ExtendByParent)
            {
                float cellWidth = CellRectangle(gr).Width;
                W = new FloatEx(cellWidth);
                return cellWidth;
            }
            float res = 0;
            foreach (var c in columns_)
            {
                if (c.WidthPolicy == Column.SizePolicy.Percent)
                    throw new Exception("column " + c.Index.ToString() + " is percentable, but table is content depended");
                res += c.DrawedWidth(gr);
            }
            if (widthPolicy_ == SizePolicy.Autosize)
            {
                W = new FloatEx(res);
                return res;
            }
            if (widthPolicy_ == SizePolicy.Grow)
            {
                W = new FloatEx(Math.Max(res, width_));
                return W.Value;
            }
            throw new Exception("unknown width policy of table");
        }
        /// <summary>
        /// Works like DrawedWidth for heights, using rows, the page height and the cell height in
        /// the same order.
        /// </summary>
        public override float DrawedHeight(Graphics gr)
        {
            if (H != null) return H.Value;
            if (page_ != null && heightPolicy_ == SizePolicy.ExtendByParent)
            {
                H = new FloatEx(page_.Bounds.Height);
                return H.Value;
            }
            if (table_ == null || heightPolicy_ == SizePolicy.Fixed)
            {
                H = new FloatEx(height_);
                return height_;
            }
            if (heightPolicy_ == SizePolicy.ExtendByParent)
            {
                float cellHeight = CellRectangle(gr).Height;
                H = new FloatEx(cellHeight);
                return cellHeight;
            }
            float res = 0;
            foreach (var r in rows_)
            {
                if (r.HeightPolicy == TableRow.SizePolicy.Percent)
                    throw new Exception("row " + r.Index.ToString() + " is percentable, but table is content depended");
                res += r.DrawedHeight(gr);
            }
            if (heightPolicy_ == SizePolicy.Autosize)
            {
                H = new FloatEx(res);
                return res;
            }
            if (heightPolicy_ == SizePolicy.Grow)
            {
                H = new FloatEx(Math.Max(res, height_));
                return H.Value;
            }
            throw new Exception("unknown height policy of table");
        }
        public class Column
        {
            /// <summary>
            /// A random GUID that the table uses to build cell keys.
            /// </summary>
            private string key = Guid.NewGuid().ToString();
            public enum SizePolicy { Fixed=1,Grow,Autosize,Percent }
            private int extendFactor_=1;
            private Table table_;
            private SizePolicy widthPolicy_ = SizePolicy.Percent;
            private float width_;
            public string Key
            {
                get
                {
                    return key;
                }
            }
            /// <summary>
            /// Cached width. It stays null until DrawedWidth runs and again after ClearSizes.
            /// </summary>
            public FloatEx W;
            

            /// <summary>
            /// Adds the widths of all preceding columns to the table's left, so each call walks
            /// every earlier column.
            /// </summary>
            public float DrawedLeft(Graphics gr)
            {
                float res = 0;
                for (int i =0;i<Index;i++)
                {
                    res += table_.Columns[i].DrawedWidth(gr);
                }
                res += table_.DrawedLeft(gr);

                return res;
            }


            public Column(Table parent,SizePolicy pol)
            {
                table_ = parent;
                widthPolicy_ = pol;
                table_.columns_.Add(this);

            }
            /// <summary>
            /// Found by a linear scan of the table's columns.
            /// </summary>
            public int Index
            {
                get
                {
                    int i = -1;
                    foreach (var c in table_.columns_)
                    {
                        i++;
                        if (c == this)
                            return i;
                    }
                    return i;
                }
            }
            /// <summary>
            /// Setting a width also makes the column Fixed. A Grow column assigned a policy
            /// afterwards keeps this value as the minimum passed to GrowWidth.
            /// </summary>
            public float Width
            {
                get
                {
                    return width_;
                }
                set
                {
                    width_ = value;
                    WidthPolicy = SizePolicy.Fixed;
                }

            }
            /// <summary>
            /// Weight among the Percent columns: each one gets ExtendFactor parts of the remaining
            /// width. A factor of 0 counts as 1 in the total but gives the column itself a width of
            /// 0.
            /// </summary>
            public int ExtendFactor
            {
                get
                {
                    return extendFactor_;
                }
                set
                {
                    extendFactor_= value;
                }
            }
            public SizePolicy WidthPolicy
            {
                get
                {
                    return widthPolicy_;
                }
                set
                {
                    widthPolicy_ = value;
                }
            }
            /// <summary>
            /// Finds the largest share that any covering item needs from this column, starting at
            /// min. For each item spanning this column, the widths of Fixed columns and the stored
            /// widths of Grow columns in its span are subtracted. The remainder is split evenly
            /// over the Grow and Autosize columns, while Percent columns neither take nor give a
            /// share. For example, an item of width 5 over a Fixed column of 1 and two Autosize
            /// columns needs 2 from each.
            /// </summary>
            private float GrowWidth(float min, Graphics gr)
            {
                float res = min;
                foreach (var itm in table_.items_.Values)
                {
                    if (itm.Col <= Index && (itm.Col + itm.ColSpan - 1) >= Index)
                    {
                        // An item that takes its width from its cell cannot also set the width of
                        // that cell, so this throws instead of recursing.
                        if (itm.WidthPolicy == Item.SizePolicy.ExtendByParent)
                        {
                            throw new Exception("Content depended width of item requested, but  item is parent depended");
                        }
                        float w = itm.DrawedWidth(gr);
                        int k = 0;
                        for (int q = itm.Col; q <= itm.Col + itm.ColSpan - 1; q++)
                        {
                            SizePolicy p = table_.Columns[q].WidthPolicy;
                            if (p == SizePolicy.Fixed)
                            {
                                w -= table_.Columns[q].DrawedWidth(gr);
                            }
                            else
                            if (p == SizePolicy.Grow)
                            {
                                w -= table_.Columns[q].Width;
                                k++;
                            }
                            else
                            if (p == SizePolicy.Autosize)
                            {
                                k++;
                            }
                        }
                        if (k > 0)
                            w /= k;
                        if (w > res)
                            res = w;
                    }
                }
                return res;
            }
            /// <summary>
            /// Computed once and cached in W until ClearSizes. Fixed uses the stored width, while
            /// Grow and Autosize measure the content with minimums of width_ and 0.
            /// </summary>
            public float DrawedWidth(Graphics gr)
            {
                if (W != null) return W.Value;
                float res = 0;
                switch (widthPolicy_)
                {
                    case SizePolicy.Fixed:
                        {

                            res = width_;
                            break;
                        }
                    case SizePolicy.Grow:
                        {
                            res = GrowWidth(width_, gr);
                            break;
                        }
                    case SizePolicy.Autosize:
                        {
                            res = GrowWidth(0, gr);
                            break;
                        }

                    // Percent needs a known table width, so this throws for Autosize or Grow
                    // tables. Non-Percent columns are subtracted first. A table of 10 with a Fixed
                    // column of 2 and Percent factors 1 and 3 gives widths of 2 and 6.
                    case SizePolicy.Percent:
                        {
                            int summFactor = 0;
                            if (table_.WidthPolicy == Item.SizePolicy.Autosize || table_.WidthPolicy == Item.SizePolicy.Grow)
                            {
                                throw new Exception("table is content depended, but column is table depended");
                            }
                            else
                            {
                                float tableWidth = table_.DrawedWidth(gr);
                                foreach (var c in table_.columns_)
                                {
                                    if (c.WidthPolicy == SizePolicy.Percent)
                                    {
                                        summFactor += (c.ExtendFactor == 0) ? 1 : c.ExtendFactor;
                                    }
                                    else
                                    {
                                        tableWidth -= c.DrawedWidth(gr);
                                    }
                                }
                                res = ExtendFactor * tableWidth / summFactor;

                            }
                            break;
                        }

                }
                W= new FloatEx(res);
                return res;

            }

        }


        /// <summary>
        /// Works like Column for a row's height, with the result cached in H.
        /// </summary>
        public class TableRow
        {
            public FloatEx H;
            public string Key
            {
                get
                {
                    return key;
                }
            }
            private Table table_;
            private float height_;
            /// <summary>
            /// Walks all preceding rows, so the cost grows with the row's index.
            /// </summary>
            public float DrawedTop(Graphics gr)
            {
                float res = 0;
                for (int i = 0; i < Index; i++)
                {
                    res += table_.Rows[i].DrawedHeight(gr);
                }
                res += table_.DrawedTop(gr);

                return res;
            }
            /// <summary>
            /// Applies the same rule as Column.GrowWidth to the heights of items spanning this row.
            /// </summary>
            private float GrowHeight(float min, Graphics gr)
            {
                float res = min;
                foreach (var itm in table_.items_.Values)
                {
                    if (itm.Row <= Index && (itm.Row + itm.RowSpan - 1) >= Index)
                    {
                        if (itm.HeightPolicy == Item.SizePolicy.ExtendByParent)
                        {
                            throw new Exception("Content depended height of item requested, but  item is parent depended");
                        }
                        float h = itm.DrawedHeight(gr);
                        int k = 0;
                        for (int q = itm.Row; q <= itm.Row + itm.RowSpan - 1; q++)
                        {
                            SizePolicy p = table_.Rows[q].HeightPolicy;
                            if (p == SizePolicy.Fixed)
                            {
                                h -= table_.Rows[q].DrawedHeight(gr);
                            }
                            else
                            if (p == SizePolicy.Grow)
                            {
                                h -= table_.Rows[q].Height;
                                k++;
                            }
                            else
                            if (p == SizePolicy.Autosize)
                            {
                                k++;
                            }
                        }
                        if (k > 0)
                            h /= k;
                        if (h > res)
                            res = h;
                    }
                }
                return res;
            }
            public float DrawedHeight(Graphics gr)
            {
                if (H != null)
                    return H.Value;
                float res = 0;
                switch (heightPolicy_)
                {
                    case SizePolicy.Fixed:
                        {

                            res = height_;
                            break;
                        }
                    case SizePolicy.Grow:
                        {
                            res = GrowHeight(height_, gr);
                            break;
                        }
                    case SizePolicy.Autosize:
                        {
                            res = GrowHeight(0, gr);
                            break;
                        }

                    // Unlike columns, this branch does not check the table's policy. If an
                    // Autosize or Grow table's height is not yet cached, the table's own
                    // DrawedHeight throws when it reaches a Percent row.
                    case SizePolicy.Percent:
                        {
                            int summFactor = 0;
                            
                                float tableHeight = table_.DrawedHeight(gr);
                                foreach (var c in table_.rows_)
                                {
                                    if (c.HeightPolicy == SizePolicy.Percent)
                                    {
                                        summFactor += (c.ExtendFactor == 0) ? 1 : c.ExtendFactor;
                                    }
                                    else
                                    {
                                        tableHeight -= c.DrawedHeight(gr);
                                    }
                                }
                                res = ExtendFactor * tableHeight / summFactor;

                           
                            break;
                        }

                }
                H = new FloatEx(res);
                return res;

            }
            /// <summary>
            /// Linear scan that returns -1 when the row is not in the table's list.
            /// </summary>
            public int Index
            {
                get
                {
                    int i = -1;
                    foreach (var c in table_.rows_)
                    {
                        i++; 
                        if (c == this)
                            return i;
                    }
                    return -1;

                }
            }
            private string key = Guid.NewGuid().ToString();
            public enum SizePolicy { Fixed=1,Grow,Autosize,Percent }
            private SizePolicy heightPolicy_ = SizePolicy.Percent;
            public SizePolicy HeightPolicy
            {
                get
                {
                    return heightPolicy_;
                }
                set
                {
                    heightPolicy_ = value;
                }
            }

            /// <summary>
            /// Setting a height also makes the row Fixed. A Grow row assigned a policy afterwards
            /// keeps this value as the minimum passed to GrowHeight.
            /// </summary>
            public float Height
            {
                get
                {
                    return height_;
                }
                set
                {
                    height_ = value;
                    HeightPolicy = SizePolicy.Fixed;
                }

            }
            private int extendFactor_ = 1;
            /// <summary>
            /// Weight among the Percent rows, used as for columns.
            /// </summary>
            public int ExtendFactor
            {
                get
                {
                    return extendFactor_;
                }
                set
                {
                    extendFactor_ = value;
                }
            }

            /// <summary>
            /// Appends itself to the parent's rows_, so a new row always lands at the end of the
            /// table.
            /// </summary>
            public TableRow(Table parent, SizePolicy pol)
            {
                table_ = parent;
                heightPolicy_ = pol;
                table_.rows_.Add(this);

            }
        }

        /// <summary>
        /// Linear search by GUID key; returns null when no column matches.
        /// </summary>
        public Column GetColumn(string key)
        {
            foreach (var cell in columns_)
                if (cell.Key == key)
                    return cell;
            return null;
        }
        public TableRow GetRow(string key)
        {
            foreach (var cell in rows_)
                if (cell.Key == key)
                    return cell;
            return null;
        }
        /// <summary>
        /// Returns the live list rather than a copy; Add and the sizing code index into it
        /// directly.
        /// </summary>
        public List<Column> Columns
        {
            get
            {
                return columns_;
            }
        }
        public List<TableRow> Rows
        {
            get
            {
                return rows_;
            }
        }

    }
}
