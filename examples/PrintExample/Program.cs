using System.Drawing;
using System.Drawing.Imaging;
using SR = StaffReport;
using RT = RepTable;

namespace PrintExample
{
    /// <summary>
    /// A RepTable element that writes one line of text at its position, in its style.
    /// </summary>
    class Caption : RT.Element
    {
        private string text_;

        public Caption(string text, string style)
            : base(style)
        {
            text_ = text;
        }

        /// <summary>
        /// Draws from (Left, Top) within rf's size, sets rf to the drawn rectangle and returns
        /// whether the text fitted in the height given.
        /// </summary>
        public override bool Print(Graphics g, ref RectangleF rf)
        {
            var font = Style.Font;
            var size = g.MeasureString(text_, font, (int)rf.Width);
            var rect = new RectangleF(Left, Top, rf.Width, size.Height);
            g.FillRectangle(new SolidBrush(Style.CellBackColor), rect);
            g.DrawString(text_, font, new SolidBrush(Style.CellForeColor), rect, Style.Format);
            var fits = size.Height <= rf.Height;
            rf = rect;
            return fits;
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            var path = args.Length > 0 ? args[0] : "example.png";
            var bmp = new Bitmap(520, 140);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);

                // StaffReport table: a fixed first column, a header spanning two columns, a checkbox.
                var t = new SR.Table();
                t.Style.Size = new SizeF(480, 0);
                t.Style.Location = new PointF(20, 20);
                t.ColumnStyle(0).WidthPolicy = SR.Style.SizePolicy.Fixed;
                t.ColumnStyle(0).Size = new SizeF(80, 0);
                t.Add("Staff", "fontStyle:bold", 0, 0);
                t.Add("Hours this week", "fontStyle:bold;align:center", 0, 1).ColumnSpan = 2;
                t.Add("Signed", "fontStyle:bold", 0, 3);
                t.Add("Ann Lee", 1, 0);
                t.Add("Mon-Wed 24.0", 1, 1);
                t.Add("Thu-Fri 16.0", 1, 2);
                t.Add(true, 1, 3);
                t.Add("Bob Roe", 2, 0);
                t.Add("Mon 8.0", 2, 1);
                t.Add("Tue 8.0", 2, 2);
                t.Add(false, 2, 3);
                t.Print(g);

                // RepTable element placed in a cell below the table.
                var cell = new RT.Table.Cell { Rectangle = new RectangleF(20, 90, 480, 30) };
                var caption = new Caption("Totals: 56.0 hours, 1 of 2 signed", "fontStyle:bold,italic;fontSize:12;align:right;cellBackColor:LightGray");
                caption.Parent = cell;
                var rf = cell.Rectangle;
                caption.Print(g, ref rf);
            }
            bmp.Save(path, ImageFormat.Png);
        }
    }
}
