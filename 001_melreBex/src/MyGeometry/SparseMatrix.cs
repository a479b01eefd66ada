/*
 * A sparse matrix that keeps each nonzero element in two lists, its row's and its column's, so it
 * can be walked row by row (Rows, each element giving its column j) or column by column (Columns,
 * each element giving its row i). MatrixNd copies it into dense storage that way.
 */
using System.Collections.Generic;

namespace MyGeometry
{
    public class SparseMatrix
    {
        public class Element
        {
            public int i;
            public int j;
            public double value;

            public Element(int i, int j, double value)
            {
                this.i = i;
                this.j = j;
                this.value = value;
            }
        }

        private List<List<Element>> rows = new List<List<Element>>();
        private List<List<Element>> columns = new List<List<Element>>();

        public SparseMatrix(int m, int n)
        {
            for (int i = 0; i < m; i++)
                rows.Add(new List<Element>());
            for (int j = 0; j < n; j++)
                columns.Add(new List<Element>());
        }

        public int RowSize
        {
            get { return rows.Count; }
        }

        public int ColumnSize
        {
            get { return columns.Count; }
        }

        public List<List<Element>> Rows
        {
            get { return rows; }
        }

        public List<List<Element>> Columns
        {
            get { return columns; }
        }

        public Element AddElement(int i, int j, double value)
        {
            Element e = new Element(i, j, value);
            rows[i].Add(e);
            columns[j].Add(e);
            return e;
        }
    }
}
