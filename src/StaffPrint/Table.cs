using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace StaffPrint
{
    public class Table : Item
    {
        public Table.TableRow.SizePolicy DefaultRowSizePolicy = Table.TableRow.SizePolicy.Autosize; 
        public Table.Column.SizePolicy DefaultColumnSizePolicy = Table.Column.SizePolicy.Percent; 

        public float innerBorderWidth_ = 0;

        private Page page_ = null;
        #region for print
        /// <summary>
        /// if table at the page border, and can not be printed  on the current page, it can be taken if this function is possible
        /// </summary>
        /// <param name="bounds"></param>
        /// <returns></returns>
        public Table TakePage(ref float top, ref Table last, RectangleF bounds, Graphics gr)
        {
            Table res = new Table();
            return res;

        }
        /// <summary>
        /// clear cached widths and heigts in all nested items
        /// </summary>
        public void ClearSizes()
        { 
          // The lists come from GetItems and so include this table and its nested tables. Columns
          // and rows of nested tables are reset too, not just this table's.
          foreach(Column i in GetColumns())
          {
              i.W = null;
          }
          foreach (Table.TableRow i in GetRows())
          {
              i.H = null;
          }
          foreach (Item i in GetItems())
          {
              i.W = null;
              i.H = null;
          }
        }

        public List<Column> GetColumns()
        {
            List<Column> res = new List<Column>();
            foreach (Item it in GetItems())
            {
                // The exact type test skips subclasses of Table, so their columns are not reset
                // here.
                if (it.GetType() == typeof(Table))
                {
                    res.AddRange((it as Table).Columns);
                }
            }
            return res;
        }
        private List<Table.TableRow> GetRows()
        {
            List<Table.TableRow> res = new List<Table.TableRow>();
            foreach (Item it in GetItems())
            {
                if (it.GetType() == typeof(Table))
                {
                    res.AddRange((it as Table).Rows);
                }
            }
            return res;
        }
        public List<Item> GetItems()
        {
            List<Item> res = new List<Item>();
            res.Add(this);
            res.AddRange(GetItems(true));
            return res;
        }
        #endregion 
        /// <summary>
        /// Cell keys use the unique keys of the row and column, not their indexes, so the key
        /// follows the row and column objects themselves.
        /// </summary>
        private string Key(int col, int row)
        {
            Table.TableRow rw = Rows.Count > row ? Rows[row] : null;
            Column c = Columns.Count > col ? Columns[col] : null;
            // An index past the last row or column gives no key, so GetItem returns null and does
            // not throw.
            if (rw == null || c == null) return null;
            return rw.Key + "_" + c.Key;
        }
        public Item GetItem(int col, int row)
        {
            string key = Key(col, row);

            if (key == null || !items_.ContainsKey(key)) return null;
            return items_[key];

        }
        #region definition of table structure
        public void SetColumnWidth(float width, Column.SizePolicy pol, params int[] columns)
        {
            foreach (int cl in columns)
            {
                AddColumns(cl);
                Columns[cl].Width = width;
                Columns[cl].WidthPolicy = pol;
            }
        }
        public void SetColumnWidth(Column.SizePolicy pol, params int[] columns)
        {
            if (columns.Length == 0)
            {
                foreach (Column cl in columns_)
                {

                    cl.WidthPolicy = pol;
                }
            }
            else
            {
                foreach (int cl in columns)
                {
                    AddColumns(cl);
                    Columns[cl].WidthPolicy = pol;
                }
            }
        }
        public void SetRowHeight(float height, Table.TableRow.SizePolicy pol, params int[] rows)
        {
            foreach (int rw in rows)
            {
                AddRows(rw);
                Rows[rw].Height = height;
                Rows[rw].HeightPolicy = pol;
            }
        }
        public void SetRowHeight(Table.TableRow.SizePolicy pol, params int[] rows)
        {
            foreach (int rw in rows)
            {
                AddRows(rw);
                Rows[rw].HeightPolicy = pol;
            }
        }
        #endregion
        /// <summary>
        /// Left for print
        /// </summary>
        /// <param name="gr"></param>
        /// <returns></returns>
		public override float DrawedLeft(System.Drawing.Graphics gr)
		{
			float res = base.DrawedLeft(gr);//absolute relative to the page
			if(page_ != null)
			{
				// A table bound to a page is moved by the page origin, so its position is in page
				// coordinates.
				res = res + page_.Bounds.Left;//turns into bounds of the page itself
			}

			return res;
		}
        public override float DrawedTop(System.Drawing.Graphics gr)
        {
            float res = base.DrawedTop(gr);//absolute relative to the page
            if (page_ != null)
            {
                res = res + page_.Bounds.Top;//turns into bounds of the page itself
            }

            return res;
        }

		
		public Table() : this(null)
		{
			WidthPolicy=Item.SizePolicy.ExtendByParent;
			HeightPolicy=Item.SizePolicy.Autosize;
		}
        #region Main data
        private Dictionary<string, RectangleStyle> cellStyles_=new Dictionary<string, RectangleStyle>();
        protected Dictionary<string, Item> items_=new Dictionary<string, Item>();
        private List<Table.TableRow> rows_=new List<Table.TableRow>();
        private List<Table.Column> columns_ = new List<Column>();
        #endregion		
		/// <summary>
		/// initialize main_ object
		/// </summary>
		/// <param name="p"></param>		
		public Table(Page p)
		{
			WidthPolicy=Item.SizePolicy.ExtendByParent;			
			HeightPolicy=Item.SizePolicy.Autosize;
			page_=p;
		}
        /// <summary>
        /// get reference to exists (nonexistent are created) cell style
        /// </summary>
        /// <param name="col"></param>
        /// <param name="row"></param>
        /// <returns></returns>
		public RectangleStyle GetCellStyle(int col, int row)
		{
			// Unlike item keys, style keys are built from indexes, and a style is created for a
			// cell that does not exist yet.
			string key=col.ToString()+"_"+row.ToString();
			if(!cellStyles_.ContainsKey(key))
			{
				cellStyles_[key]=new RectangleStyle();
			}
			return cellStyles_[key];
		}
        /// <summary>
        /// absolute coordinates relative to the page
        /// </summary>
        /// <param name="col"></param>
        /// <param name="row"></param>
        /// <param name="col1"></param>
        /// <param name="row1"></param>
        /// <param name="gr"></param>
        /// <returns></returns>
        public RectangleF GetCellRectangle(int col, int row, int col1, int row1, Graphics gr)
        {
            // The rectangle goes from the top left of cell (col,row) to the bottom right of cell
            // (col1,row1), so col1 and row1 are inclusive and must exist.
            float left = Columns[col].DrawedLeft(gr);
            float right = Columns[col1].DrawedLeft(gr);
            float right_width = Columns[col1].DrawedWidth(gr);
            float top = Rows[row].DrawedTop(gr);
            float bottom = Rows[row1].DrawedTop(gr);
            float bottoom_height = Rows[row1].DrawedHeight(gr);
            return new RectangleF(left, top, right + right_width - left, bottom + bottoom_height - top);
        }
        #region Print,Draw
        /// <summary>
        /// prepare for painting content of the table
        /// </summary>
        /// <param name="gr"></param>
        /// <returns></returns>
        public override List<PreparedPrint.Item> PrintItems(System.Drawing.Graphics gr)
        {
            List<PreparedPrint.Item> res = new List<PreparedPrint.Item>();
            // The cell and table frames are added before the contents, so contents are drawn over
            // them.
            PreparedPrint.Item it = PrintCellRect(gr);
            res.Add(it);
            it = PrintRect(gr);
            res.Add(it);
            foreach (Item itr in GetItems(false))
            {
                List<PreparedPrint.Item> its = itr.PrintItems(gr);
                if (its.Count > 0) res.AddRange(its);

            }
            return res;
        }
        /// <summary>
        /// Append + Insert= Add
        /// </summary>
        /// <param name="col"></param>
        /// <param name="row"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public Table AddTable(int col, int row, params int[] list)
        {
            // The result is indexed by col, so list must not move the table to another column
            // before it is placed.
            return Add(col, row, new object[] { new Table() }.Concat(list.Cast<object>()).ToArray())[col] as Table;
        }
        public Table AppendTable(params int[] list)
        {
            return Append(new object[] { new Table() }.Concat(list.Cast<object>()).ToArray())[0] as Table;
        }
        public Dictionary<int, Item> Insert(int col, params object[] list)
        {
            return Add(col, Rows.Count, list);
        }
        public Dictionary<int, Item> Append(params object[] list)
        {
            return Add(0, Rows.Count, list);
        }
        /// <summary>
        /// Add item to the row, define columns, ColSpans of the items by providing additional arguments:
	    ///It reads list and do the following depending of arguments:
	    ///1 string - adding new item, and set Text_ pulled from the string, next argument otherwise
	    ///2 integer setting new column, next argument otherwise (beginning with 0 for each new row added)
	    ///3 another integer - setting col_span of the previous item and in move on the next column automatically if item or next integer still exists
	    ///4 another argument with the type SizePolicy - setting size policy for column with required index, if it is integar, or last addition item otherwise, 
        ///item itself will not added, if it is followed by anothe policy, only by the item or by nothing particular will be added after return or end of list to next row, possibly after (colspans) growth of this item
	    ///5 item with the type Item - adding defined item, in the end of list string items will return back 
	    ///6 style with the type Style - setting provided style to the just added item, do nothing if item was not added         
        /// </summary>
        /// <param name="startcol">column index to put the list of items into</param>
        /// <param name="row">row index to put item into</param>
        /// <param name="list">column index, colspan, item or style apply to the last added item.</param>
        /// <returns></returns>
        public Dictionary<int, Item> Add(int startcol, int row, params object[] list)
        {
            Dictionary<int, Item> res = new Dictionary<int, Item>();
            int colcurrent = startcol;
            int i = 0;
            Item lastad = null;
            bool spadded = false;
            bool itadded = false;
            bool lastread = false;
            while (i < list.Length)
            {
                if (list[i] == null)
                {
                    if (lastad != null) colcurrent = lastad.Col + lastad.ColSpan;
                    lastad = null;
                    i++;
                    continue;
                }
                TypeCode tc = Convert.GetTypeCode(list[i]);
                Type t = list[i].GetType();
                if (tc == TypeCode.Int32)
                {
                    // Enums report TypeCode Int32, so the SizePolicy test must come before plain
                    // integers are read as columns or spans.
                    if (t == typeof(Column.SizePolicy))
                    {
                        if (lastad != null)
                        {

                            Columns[lastad.Col].WidthPolicy = (Column.SizePolicy)list[i];
                            itadded = true;
                            // Once an item has had its span, policy and style set, the item is
                            // closed, so the next integer is read as a column again.
                            if (spadded == true && lastread == true && itadded == true)
                            {
                                colcurrent = lastad.Col + lastad.ColSpan;
                                lastad = null;
                            }
                        }
                        else
                        {
                            // A policy with no item before it applies to the current column and
                            // moves on by one.
                            AddColumns(colcurrent);
                            Columns[colcurrent].WidthPolicy = (Column.SizePolicy)list[i];
                            colcurrent = colcurrent + 1;
                        }
                        i++;
                        continue;
                    }
                    if (lastad == null)
                    {
                        colcurrent = Convert.ToInt32(list[i]);
                        AddColumns(colcurrent);
                        lastad = null;
                    }
                    else
                    {
                        // Setting ColSpan after AddItem does not add columns here. Columns past
                        // the end only appear when later code asks for them.
                        lastad.ColSpan = Convert.ToInt32(list[i]);
                        colcurrent = lastad.Col + lastad.ColSpan;
                        spadded = true;
                        if (spadded == true && lastread == true && itadded == true)
                        {
                            colcurrent = lastad.Col + lastad.ColSpan;
                            lastad = null;
                        }
                    }
                    i++;
                    continue;
                }
                if (tc == TypeCode.Object)
                {
                    Item it = list[i] as Item;
                    if (it != null)
                    {
                        if (lastad != null) colcurrent = lastad.Col + lastad.ColSpan;
                        lastad = it;
                        spadded = false;
                        lastread = true;
                        itadded = false;
                        AddItem(colcurrent, row, it);
                        // Two items at the same column throw, since the dictionary key is already
                        // there.
                        res.Add(colcurrent, it);
                        i++;
                        continue;
                    }
                    if (t == typeof(Style) && lastad != null)
                    {
                        lastad.Style.ApplyStyle(list[i] as Style);
                        lastread = true;
                        if (spadded == true && lastread == true && itadded == true)
                        {
                            colcurrent = lastad.Col + lastad.ColSpan;
                            lastad = null;
                        }
                        i++;
                        continue;
                    }
                    i++;
                    continue;
                }
                if (tc == TypeCode.String)
                {
                    if (lastad != null) colcurrent = lastad.Col + lastad.ColSpan;
                    lastad = AddItem(colcurrent, row, new Text(list[i] as String, ""));
                    res.Add(colcurrent, lastad);
                    spadded = false;
                    lastread = false;
                    itadded = false;
                    i++;
                    continue;
                }

                if (tc == TypeCode.Boolean)
                {
                    if (lastad != null) colcurrent = lastad.Col + lastad.ColSpan;
                    lastad = AddItem(colcurrent, row, new Checkbox(Convert.ToBoolean(list[i]), ""));
                    res.Add(colcurrent, lastad);
                    spadded = false;
                    lastread = false;
                    itadded = false;
                    i++;
                    continue;
                }
                i++;
            }
            return res;
        }
        /// <summary>
        /// add item to defined cell
        /// </summary>
        /// <param name="col"></param>
        /// <param name="row"></param>
        /// <param name="it"></param>
        /// <returns></returns>
        public Item AddItem(int col, int row, Item it)
        {
            it.Table = this;
            // Rows and columns are added first so the span fits and Key can find the cell. A
            // second item in the same cell replaces the first.
            AddRows(row + it.RowSpan - 1);
            AddColumns(col + it.ColSpan - 1);
            it.Col = col;
            it.Row = row;
            string key = Key(col, row);

            items_[key] = it;
            return it;
        }
        /// <summary>
        /// Add row of the size policy stored in the DefaultRowSizePolicy
        /// </summary>
        /// <returns></returns>
        public Table.TableRow AddRow()
        {
            // The constructor of the row adds it to the table, so the return value need not be
            // added again.
            return new Table.TableRow(this, DefaultRowSizePolicy);
        }
        /// <summary>
        /// Add rows if it not exists
        /// </summary>
        /// <param name="row"></param>
        public void AddRows(int row)
        {
            // Rows with index 0 to row are made sure to exist; a negative row adds nothing.
            while (rows_.Count < row + 1)
            {
                AddRow();
            }            
        }
        /// <summary>
        /// Add column of the size policy stored in the DefaultColumnSizePolicy
        /// </summary>
        /// <param name="row"></param>
        public Table.Column AddColumn()
        {
            return new Table.Column(this, DefaultColumnSizePolicy);
        }
        /// <summary>
        /// add column if it not exists
        /// </summary>
        /// <param name="col"></param>
        public void AddColumns(int col)
        {
            while (columns_.Count < col + 1)
            {
                AddColumn();
            }
        }
        #endregion 
        /// <summary>
        /// get list or return all items at once, recursevely traverse nested tables, to get undelying items, if recursive = true
        /// </summary>
        /// <param name="recursive"></param>
        /// <returns></returns>
        public System.Collections.Generic.List<Item> GetItems(bool recursive)
        {
            List<Item> res = new List<Item>();
            res.AddRange(items_.Values);
            if (recursive)
            {
                foreach (Item i in items_.Values)
                {
                    Table tb = i as Table;
                    if (tb != null)
                    {
                        res.AddRange(tb.GetItems(recursive));
                    }
                }
            }
            return res;
        }
        #region properties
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

        public override float DrawedWidth(Graphics gr)
        {
            //nothing duplicate to calculate if we already did it
            if (W != null) return W.Value;
            // The checks go from the most known size to the least known, so a page-bound table
            // never asks its parent cell.
            if (page_ != null && widthPolicy_ == Item.SizePolicy.ExtendByParent)//from the most known value to less known
            {
                W = new FloatEx(page_.Bounds.Width);
                return page_.Bounds.Width;
            }
            if (table_ == null || widthPolicy_ == Item.SizePolicy.Fixed)
            {
                W = new FloatEx(width_);
                return width_;
            }
            
            if (widthPolicy_ == Item.SizePolicy.ExtendByParent)
            {
                //actually we use only table cell sizes, presuming this table is within a cell of parent table
                float wdth=CellRectangle(gr).Width;                
                W = new FloatEx(wdth);
                return wdth;
            }        
            //if we are here than parent is content depended - we have to pull neccessary width out of it
            
            {
                float wdth = 0;
                foreach (Table.Column cl in columns_)
                {
                    if (cl.WidthPolicy == Table.Column.SizePolicy.Percent)
                        throw new Exception("column " + cl.Index.ToString() + " is percentable, but table is content depended");
                    wdth = wdth + cl.DrawedWidth(gr);
                }
                if (widthPolicy_ == Item.SizePolicy.Autosize)
                {
                    W = new FloatEx(wdth);
                    return wdth;
                }
                else if (widthPolicy_ == Item.SizePolicy.Grow)
                {
                    // Grow keeps width_ as a minimum, so the table is only widened when its
                    // columns need more.
                    W = new FloatEx(Math.Max(wdth, width_));
                    return W.Value;
                }
                else throw new Exception("unknown width policy of table");
            }
        }
        public override float DrawedHeight(Graphics gr)
        {
            //nothing duplicate to calculate if we already did it
            if (H != null) return H.Value;
            // Height follows the same order of rules as DrawedWidth.
            if (page_ != null && heightPolicy_ == Item.SizePolicy.ExtendByParent)//from the most known value to less known
            {
                H = new FloatEx(page_.Bounds.Height);
                return H.Value;
            }
            if (table_ == null || heightPolicy_ == Item.SizePolicy.Fixed)
            {
                H = new FloatEx(height_);
                return height_;
            }

            if (heightPolicy_ == Item.SizePolicy.ExtendByParent)
            {
                //actually we use only table row and column sizes, presuming this table is within a cell parent table
                float hgt = CellRectangle(gr).Height;
                H = new FloatEx(hgt);
                return hgt;
            }
            //if we are here than parent is content depended - we have to pull neccessary width out of it
            {
                float hgt = 0;
                foreach (Table.TableRow cl in rows_)
                {
                    // A Percent row needs the table height first, so a content-sized table cannot
                    // hold one.
                    if (cl.HeightPolicy == Table.TableRow.SizePolicy.Percent)
                        throw new Exception("row " + cl.Index.ToString() + " is percentable, but table is content depended");
                    hgt = hgt + cl.DrawedHeight(gr);
                }
                if (heightPolicy_ == Item.SizePolicy.Autosize)
                {
                    H = new FloatEx(hgt);
                    return hgt;
                }
                else if (heightPolicy_ == Item.SizePolicy.Grow)
                {
                    H = new FloatEx(Math.Max(hgt, height_));
                    return H.Value;
                }
                else throw new Exception("unknown height policy of table");
            }
        }
        /// <summary>
        /// list of rows
        /// </summary>
        public List<Table.TableRow> Rows
        {
            get
            {
                return rows_;
            }
        }
        /// <summary>
        /// get column by the generated key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public Column GetColumn(string key)
        {
            foreach (Column cl in columns_)
            {
                if (cl.Key == key) return cl;
            }
            return null;
        }
        /// <summary>
        /// get row by the generated key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public Table.TableRow GetRow(string key)
        {
            foreach (Table.TableRow cl in rows_)
            {
                if (cl.Key == key) return cl;
            }
            return null;
        }
        /// <summary>
        /// list of columns
        /// </summary>
        public List<Column> Columns
        {
            get
            {
                return columns_;
            }
        }
        #endregion
        #region clases
        public class Column
        {
            public enum SizePolicy { Fixed = 1, Grow, Autosize, Percent };
            public FloatEx W = null;
            private string key = Guid.NewGuid().ToString();
            public string Key { get { return key; } }
            private Table table_;

            /// <summary>
            /// summa of all nested previous columns, plus DrawedLeft of the table to get left of 
            /// current columns
            /// </summary>
            /// <param name="gr"></param>
            /// <returns></returns>
            public float DrawedLeft(Graphics gr)
            {
                float res = 0;
                // The left of a column is the table's left plus the width of every column before
                // it, so each call goes over all earlier columns.
                for (int i = 0; i < Index; i++)
                {
                    res = res + table_.Columns[i].DrawedWidth(gr);
                }
                res = res + table_.DrawedLeft(gr);
                return res;
            }
            private float width_=0;
            private int extendFactor_ = 1;
            private SizePolicy widthPolicy_ = Table.Column.SizePolicy.Percent;
            public Column(Table parent, Table.Column.SizePolicy pol)
            {
                table_ = parent;
                widthPolicy_ = pol;
                table_.columns_.Add(this);
            }
            /// <summary>
            /// index among columns of the table
            /// </summary>
            public int Index
            {
                get
                {
                    int i = -1;
                    foreach (Column rw in table_.columns_)
                    {
                        i++;
                        if (rw == this) return i;
                    }
                    return i;
                }
            }
            
            /// <summary>
            /// set width and forse WidthPolicy according to that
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
            /// bases on max sizes of all single colspan items, or fixed widths of another colspan items
            /// </summary>
            /// <param name="min"></param>
            /// <param name="gr"></param>
            /// <returns></returns>
            private float GrowWidth(float min, Graphics gr)
            {
                float res = min;
                foreach (Item it in table_.items_.Values)
                {
                    // Only items whose column span covers this column take part; an item at Col 1
                    // with ColSpan 3 affects columns 1, 2 and 3.
                    if (it.Col <= this.Index && ((it.Col + it.ColSpan - 1 >= this.Index)))
                    {
                        // A cell sized by its parent cannot also size the column, since each width
                        // would then depend on the other.
                        if (it.WidthPolicy == Item.SizePolicy.ExtendByParent) throw new Exception("Content depended width of item requested, but  item is parent depended");
                        //if item span single column, it could not be grown by item beeing bigger than column width
                        float it_wdt = it.DrawedWidth(gr);
                        int growcnt = 0;
                        for (int i = it.Col; i <= it.Col + it.ColSpan - 1; i++)
                        {
                            Column.SizePolicy pol = table_.Columns[i].WidthPolicy;
                            if (pol == StaffPrint.Table.Column.SizePolicy.Fixed)
                            {
                                // Fixed columns absorb their own width first, so only the leftover
                                // width has to be carried by the growable columns of the span.
                                it_wdt -= table_.Columns[i].DrawedWidth(gr);
                            }
                            else if (pol == StaffPrint.Table.Column.SizePolicy.Grow)
                            {
                                // A Grow column contributes its minimum Width here and still
                                // counts as growable, so it also takes a share of the rest.
                                it_wdt -= table_.Columns[i].Width;
                                growcnt++;
                            }
                            else if (pol == SizePolicy.Autosize)
                            {
                                growcnt++;//width of the column is undepended of width of the item
                            }
                        }
                        if (growcnt > 0) it_wdt /= growcnt;
                        // When several non-fixed columns share a spanned item, the leftover width
                        // is split evenly among them; e.g. an item 6 wide spanning a Fixed column
                        // of 2 and two Autosize columns gives (6 - 2) / 2 = 2 for each.
                        if (it_wdt > res) res = it_wdt;
                    }
                }
                return res;
            }
            public float DrawedWidth(Graphics gr)
            {
                if (W != null) return W.Value;
                float res = 0;

                switch (widthPolicy_)
                {
                    case StaffPrint.Table.Column.SizePolicy.Fixed:
                        res = width_;
                        break;
                    case StaffPrint.Table.Column.SizePolicy.Grow:
                        res = GrowWidth(width_, gr);
                        break;
                    case StaffPrint.Table.Column.SizePolicy.Autosize:
                        res = GrowWidth(0, gr);
                        break;
                    case StaffPrint.Table.Column.SizePolicy.Percent:
                        int percentfactors = 0;
                        // A content-sized table takes its width from its columns, so a column
                        // sized from the table width would loop without end.
                        if (table_.WidthPolicy == Item.SizePolicy.Autosize || table_.WidthPolicy == Item.SizePolicy.Grow)
                            throw new Exception("table is content depended, but column is table depended");
                        float rem = table_.DrawedWidth(gr);
                        foreach (Column cl in table_.columns_)
                        {
                            if (cl.WidthPolicy == SizePolicy.Percent)
                            {
                                // A factor of 0 counts as 1 in the total, but the column's own
                                // share still multiplies by 0, so it gets no width.
                                percentfactors += cl.ExtendFactor == 0 ? 1 : cl.ExtendFactor;
                            }
                            else rem -= cl.DrawedWidth(gr);
                        }
                        // Percent columns share what the fixed, grow and autosize columns leave,
                        // in proportion to ExtendFactor; e.g. width 10, one Fixed column of 4 and
                        // two Percent columns with factors 1 and 2 give 2 and 4.
                        res = ExtendFactor * rem / percentfactors;
                        break;
                }
                W = new FloatEx(res);
                return res;
            }
        }


        public class TableRow
        {
            public FloatEx H = null;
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
            public enum SizePolicy { Fixed = 1, Grow, Autosize, Percent };
            private float height_=0;
            private Table table_;
            private SizePolicy heightPolicy_ = Table.TableRow.SizePolicy.Percent;
            private int extendFactor_ = 1;
            public TableRow(Table parent, Table.TableRow.SizePolicy pol)
            {
                table_ = parent;
                heightPolicy_ = pol;
                table_.rows_.Add(this);
            }
            /// <summary>
            /// set height and forse HeightPolicy according to that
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
            /// same as width of the column - bases on full widths of all rowspan items, and fixed heights of another rowspan items
            /// </summary>
            /// <param name="min"></param>
            /// <param name="gr"></param>
            /// <returns></returns>
            private float GrowHeight(float min, Graphics gr)
            {
                float res = min;
                foreach (Item it in table_.items_.Values)
                {
                    if (it.Row <= Index && ((it.Row + it.RowSpan - 1 >= Index)))
                    {
                        if (it.HeightPolicy == Item.SizePolicy.ExtendByParent) throw new Exception("Content depended height of item requested, but  item is parent depended");
                        //if item span single column, it could not be grown by item beeing bigger than column width
                        float it_hgt = it.DrawedHeight(gr);
                        int growcnt = 0;
                        for (int i = it.Row; i <= it.Row + it.RowSpan - 1; i++)
                        {
                            Table.TableRow.SizePolicy pol = table_.Rows[i].HeightPolicy;
                            if (pol == StaffPrint.Table.TableRow.SizePolicy.Fixed)
                            {
                                it_hgt -= table_.Rows[i].DrawedHeight(gr);
                            }
                            else if (pol == StaffPrint.Table.TableRow.SizePolicy.Grow)
                            {
                                it_hgt -= table_.Rows[i].Height;
                                growcnt++;
                            }
                            else if (pol == SizePolicy.Autosize)
                            {
                                growcnt++;//width of the column is undepended of width of the item
                            }
                        }
                        if (growcnt > 0) it_hgt /= growcnt;
                        // Rows are sized the same way as columns in GrowWidth: fixed rows take
                        // their height first, and the rest is split evenly among the growable rows
                        // of the span.
                        if (it_hgt > res) res = it_hgt;
                    }
                }
                return res;
            }
            public float DrawedHeight(Graphics gr)
            {
                if (H != null) return H.Value;
                float res = 0;

                switch (heightPolicy_)
                {
                    case StaffPrint.Table.TableRow.SizePolicy.Fixed:
                        res = height_;
                        break;
                    case StaffPrint.Table.TableRow.SizePolicy.Grow:
                        res = GrowHeight(height_, gr);
                        break;
                    case StaffPrint.Table.TableRow.SizePolicy.Autosize:
                        res = GrowHeight(0, gr);
                        break;
                    case StaffPrint.Table.TableRow.SizePolicy.Percent:
                        int percentfactors = 0;
                        float rem = table_.DrawedHeight(gr);
                        foreach (Table.TableRow rw in table_.rows_)
                        {
                            if (rw.HeightPolicy == Table.TableRow.SizePolicy.Percent)
                            {
                                percentfactors += rw.ExtendFactor == 0 ? 1 : rw.ExtendFactor;

                            }
                            else rem -= rw.DrawedHeight(gr);
                        }
                        // Same split as for columns: e.g. height 9, one Fixed row of 3 and two
                        // Percent rows with factors 1 and 1 give 3 each. Unlike columns, there is
                        // no check that the table is not content sized.
                        res = ExtendFactor * rem / percentfactors;
                        break;

                }
                H = new FloatEx(res);
                return res;
            }
            /// <summary>
            /// Summa of all previously present DrawedHeight plus table offset
            /// </summary>
            /// <param name="gr"></param>
            /// <returns></returns>
            public float DrawedTop(Graphics gr)
            {
                float res = 0;
                for (int i = 0; i < Index; i++)
                {
                    res = res + table_.Rows[i].DrawedHeight(gr);
                }
                res = res + table_.DrawedTop(gr);
                return res;
            }
            /// <summary>
            /// index among rows of the tables, -1 normally does not occur
            /// </summary>
            public int Index
            {
                get
                {
                    int i = -1;
                    foreach (Table.TableRow rw in table_.rows_)
                    {
                        i++;
                        if (rw == this) return i;
                    }
                    // Returns -1 for a row that is no longer in the table, and Column.Index does
                    // the same in that case.
                    return -1;
                }
            }
            private string key = Guid.NewGuid().ToString();

            /// <summary>
            /// unique key for the row
            /// </summary>
            public string Key { get { return key; } }
        }

        #endregion
    }
}
