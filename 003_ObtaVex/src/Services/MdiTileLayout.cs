/*
 * Splits an MDI area into equal tiles and returns one rectangle per window, in order. The grid
 * size comes from minimum child sizes of 200 high and 300 wide.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace ObtaVex.Services
{
    public static class MdiTileLayout
    {
        private const double MinChildHeight = 200;
        private const double MinChildWidth = 300;

        public static IReadOnlyList<Rect> Calculate(double width, double height, int count, bool horizontal)
        {
            // Returns an empty list when there are no windows or the area has no size.
            if (count <= 0 || width <= 0 || height <= 0)
                return Array.Empty<Rect>();

            int maxRows = Math.Max(1, (int)(height / MinChildHeight));
            int maxColumns = Math.Max(1, (int)(width / MinChildWidth));

            int columns;
            int rows;

            if (horizontal)
            {
                rows = Math.Max(1, (int)Math.Ceiling(count / (double)maxRows));
                columns = Math.Min(maxRows, (int)Math.Ceiling(count / (double)rows));
            }
            else
            {
                columns = Math.Max(1, (int)Math.Ceiling(count / (double)maxColumns));
                rows = Math.Min(maxColumns, (int)Math.Ceiling(count / (double)columns));
            }

            var rects = new List<Rect>(count);
            // Example, vertical: a 900x600 area with 4 windows gives maxColumns 3, columns 2, rows
            // 2 and tiles of 450x300. The tiles go at (0,0), (0,300), (450,0) and (450,300),
            // filling down before across.
            for (int index = 0; index < count; index++)
            {
                int column = horizontal ? index % rows : index / columns;
                int row = horizontal ? index / rows : index % columns;
                double tileWidth = width / rows;
                double tileHeight = height / columns;
                rects.Add(new Rect(column * width / rows, row * height / columns, tileWidth, tileHeight));
            }

            return rects;
        }
    }
}
