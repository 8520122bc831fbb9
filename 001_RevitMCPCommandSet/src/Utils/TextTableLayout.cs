/*
 * The grid of place_text_table: from each cell's text width and height (feet) and the padding,
 * the column edges (from x = 0 rightwards), the row edges (from y = 0 downwards) and the size.
 */
using System;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Column and row edges of a text table, in feet.
    /// </summary>
    public sealed class TextTableLayout
    {
        /// <summary>Column edges: one more than the columns, ColumnX[0] = 0.</summary>
        public double[] ColumnX { get; private set; }

        /// <summary>Row edges: one more than the rows, RowY[0] = 0, falling.</summary>
        public double[] RowY { get; private set; }

        public double Width { get; private set; }
        public double Height { get; private set; }

        /// <summary>
        /// Each column is as wide as its widest cell plus padding on both sides; each row as
        /// tall as its tallest cell plus padding above and below.
        /// </summary>
        public static TextTableLayout Compute(double[,] cellWidthsFt, double[,] cellHeightsFt, double padFt)
        {
            int rows = cellWidthsFt.GetLength(0), columns = cellWidthsFt.GetLength(1);
            var x = new double[columns + 1];
            for (int c = 0; c < columns; c++)
            {
                double w = 0;
                for (int r = 0; r < rows; r++) w = Math.Max(w, cellWidthsFt[r, c]);
                x[c + 1] = x[c] + w + 2 * padFt;
            }
            var y = new double[rows + 1];
            for (int r = 0; r < rows; r++)
            {
                double h = 0;
                for (int c = 0; c < columns; c++) h = Math.Max(h, cellHeightsFt[r, c]);
                y[r + 1] = y[r] - h - 2 * padFt;
            }
            return new TextTableLayout { ColumnX = x, RowY = y, Width = x[columns], Height = -y[rows] };
        }
    }
}
