using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.FSharp.Collections;

namespace Garviro.Utilities
{
    /// <summary>
    /// Grids, column/row definitions, and child creation utility functions.
    /// </summary>
    public static partial class Grid
    {
        /// <summary>
        /// A new Grid with one row definition per entry of rows and one column definition per
        /// entry of columns, in order.
        /// </summary>
        public static System.Windows.Controls.Grid create(IEnumerable<System.Windows.GridLength> rows, IEnumerable<System.Windows.GridLength> columns)
        {
            return addColumnDefinitions(columns, addRowDefinitions(rows, new System.Windows.Controls.Grid()));
        }

        /// <summary>
        /// Sets the element's Grid.Row and returns the element, so it can be placed inline.
        /// </summary>
        public static T setRow<T>(int row, T element) where T : UIElement
        {
            System.Windows.Controls.Grid.SetRow(element, row);
            return element;
        }

        public static T setColumn<T>(int column, T element) where T : UIElement
        {
            System.Windows.Controls.Grid.SetColumn(element, column);
            return element;
        }

        /// <summary>
        /// Utility function to add a list of GridLengths to a Grid.
        /// </summary>
        /// <param name="columns"></param>
        /// <param name="grid"></param>
        /// <returns></returns>
        public static T addColumnDefinitions<T>(IEnumerable<System.Windows.GridLength> columns, T grid) where T : System.Windows.Controls.Grid
        {
            foreach (var gl in columns) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = gl });
            return grid;
        }

        /// <summary>
        /// Utility function to add a list of GridLengths to a Grid.
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="grid"></param>
        /// <returns></returns>
        public static T addRowDefinitions<T>(IEnumerable<System.Windows.GridLength> rows, T grid) where T : System.Windows.Controls.Grid
        {
            foreach (var gl in rows) grid.RowDefinitions.Add(new RowDefinition { Height = gl });
            return grid;
        }

        /// <summary>
        /// Arranges UIElements in a Grid according to a list of rows, and their elements.
        /// The row elements will be arranged in successive column positions.
        /// </summary>
        /// <param name="children">Enumerable of Enumerables of UIElement</param>
        /// <param name="grid"></param>
        /// <returns></returns>
        public static T layoutChildren<T>(IEnumerable<IEnumerable<UIElement>> children, T grid) where T : System.Windows.Controls.Grid
        {
            // children is enumerated several times below, so a lazy sequence is re-run on each
            // pass and must yield the same rows and elements every time.
            //Apply column numbers to the elements of each row
            foreach (var row in children)
            {
                int columnNo = 0;
                // Column indices restart at 0 for every row, so a row with three elements gets
                // columns 0, 1 and 2.
                foreach (var element in row) Grid.setColumn<UIElement>(columnNo++, element);
            }
            //Apply selected row number without changing column numbers
            int rowNo = 0;
            foreach (var row in children)
            {
                // The row index is taken from the position of the inner sequence, so an empty row
                // still uses up a row number.
                foreach (var element in row) Grid.setRow<UIElement>(rowNo, element);
                rowNo++;
            }
            //Add rows and columns
            for (int i = 1, maxi = (children.Count() - grid.RowDefinitions.Count); i <= maxi; i++) grid.RowDefinitions.Add(new RowDefinition());
            // Only the shortfall is added: with 2 existing columns and a widest row of 5 elements,
            // 3 are added; when nothing is missing the loop does not run. Max throws on an empty
            // children sequence.
            for (int j = 1, maxj = (children.Max(x => x.Count()) - grid.ColumnDefinitions.Count); j <= maxj; j++) grid.ColumnDefinitions.Add(new ColumnDefinition());
            // All elements are added flattened in row order after their row and column are set.
            return XamlHelpers.addChildren<T, UIElement>(grid, children.SelectMany(x => x));
        }

    }

    /// <summary>
    /// Grid row and column sizes: a fixed number of pixels, or a share of the space left.
    /// </summary>
    [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Module)]
    public static class GridLength
    {
        public static System.Windows.GridLength Pixels(int n)
        {
            return new System.Windows.GridLength((double)n, GridUnitType.Pixel);
        }

        public static System.Windows.GridLength Stars(int n)
        {
            return new System.Windows.GridLength((double)n, GridUnitType.Star);
        }
    }
}
