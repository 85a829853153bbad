/*
 * Accumulates semicolon-separated text rows in memory and can write them out through MFileIO.
 * Cells before the last get a trailing semicolon and space; the last cell ends the line.
 */
using System.Text;

namespace Caldavo
{
    public class MCsvData
    {
        private StringBuilder _builder = new StringBuilder();
        public int LineCount { get; private set; }

        private void WriteCell(string input)
        {
            _builder.Append(input + "; ");
        }

        /// <summary>
        /// A null row is written as the single cell NULL. An empty array adds no text but still
        /// counts a line.
        /// </summary>
        public void WriteLine(string[] cells = null)
        {
            if (cells == null)
            {
                cells = new string[] { "NULL" };
            }

            for (int i = 0; i < cells.Length; i++)
            {
                if (i == cells.Length - 1)
                {
                    _builder.AppendLine(cells[i]);
                }
                else
                {
                    WriteCell(cells[i]);
                }
            }

            LineCount++;
        }

        public string Output()
        {
            return _builder.ToString();
        }

        public void Clear()
        {
            _builder.Length = 0;
        }

        /// <summary>
        /// An empty path returns without writing anything.
        /// </summary>
        public void Export(string filename, string path = "")
        {
            if (path == string.Empty)
            {
                return;
            }

            MFileIO.ExportStringData(filename, Output(), path);
        }
    }
}
