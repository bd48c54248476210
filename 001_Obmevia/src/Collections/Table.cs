using System.Collections.Generic;

namespace Obmevia.Collections
{
    /// <summary>
    /// A table of named columns and rows of cells.
    /// </summary>
    public class Table<T>
    {
        public List<string> Columns { get; } = new List<string>();

        public List<TableRow<T>> Rows { get; } = new List<TableRow<T>>();
    }

    public class TableRow<T>
    {
        public List<TableCell<T>> Cells { get; } = new List<TableCell<T>>();
    }

    public class TableCell<T>
    {
        public T Value { get; set; }
    }
}
