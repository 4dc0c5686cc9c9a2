using System.Drawing;

namespace RepTable
{
    public class Table
    {
        /// <summary>
        /// A cell of a report table; an Element placed in it takes its position from Rectangle.
        /// </summary>
        public class Cell
        {
            public RectangleF Rectangle { get; set; }
        }
    }
}
