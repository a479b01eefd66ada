/*
 * Shows a rectangular grid of doubles as filled cells, coloured either along a blue-to-red hue
 * scale or in grey. Whenever the data or the scaling mode changes, both colour tables are rebuilt
 * from the data's minimum and maximum. Painting only reads the cached table for the current mode.
 * Mouse moves record the pointer position, because the Click event carries no coordinates; a click
 * maps that position to a cell and shows its value in a tooltip.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace melreBex
{
    public class ColorTableView : UserControl
    {
        /// <summary>
        /// Indexed as [row][column]; the code reads the column count from row 0, so every row must
        /// be at least that long and at least one row must exist.
        /// </summary>
        private double[][] data;
        /// <summary>
        /// Cached cell colours, rebuilt together with grayScaleValue so that switching the display
        /// mode needs only a repaint.
        /// </summary>
        private Color[][] colorValue;
        private Color[][] grayScaleValue;
        private System.ComponentModel.IContainer components;
        private ToolTip toolTip;
        public enum EnumDisplayMode
        {
            Grayscale = 0,
            ColorMap = 1
        }

        private EnumDisplayMode displayMode = EnumDisplayMode.ColorMap;
        public EnumDisplayMode DisplayMode
        {
            get { return displayMode; }
            set 
            { 
                displayMode = value;
                // No recomputation is needed here because both colour tables are already cached.
                this.Refresh();
            }
        }

        private bool normalizeZeroOne = true;
        public bool NormalizeZeroOne
        {
            get { return normalizeZeroOne; }
            set
            {
                normalizeZeroOne = value;
                // Both tables depend on the scaling mode, so both are rebuilt before repainting.
                colorValue = DataToColor();
                grayScaleValue = DataToGrayScale();
                this.Refresh();
            }
        }

        public double[][] GetData()
        {
            return data;
        }

        /// <summary>
        /// A null argument still replaces the data but leaves both colour tables and the display
        /// unchanged.
        /// </summary>
        public void SetData(double[][] value)
        {
            data = value;

            if (data != null)
            {
                // remove Nan
                foreach (double[] row in data)
                {
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (double.IsNaN(row[i]))
                            row[i] = 0;
                    }
                }

                colorValue = DataToColor();
                grayScaleValue = DataToGrayScale();
                this.Refresh();
            }
        }

        public ColorTableView()
        {
            InitializeComponent();

            // The sample grid is 10 by 10 and holds 0 to 99 in row-major order, so row 2, column 3
            // holds 23.
            data = new double[10][];
            for (int i = 0; i < data.Length; i++)
                data[i] = new double[10];

            int x;
            int y;
            int count = 0;
            for (x = 0; x < data.Length; x++)
            {
                for (y = 0; y < data[x].Length; y++)
                {
                    data[x][y] = count;
                    count++;
                }
            }

            colorValue = DataToColor();
            grayScaleValue = DataToGrayScale();
        }

        public ColorTableView(double[][] data)
        {
            InitializeComponent();
            this.data = data;
            colorValue = DataToColor();
            grayScaleValue = DataToGrayScale();
        }


        /// <summary>
        /// Cell sizes are derived from Width and Height at paint time, so a resize only needs a
        /// repaint.
        /// </summary>
        private void ColorTableView_SizeChanged(object sender, EventArgs e)
        {
            this.Refresh();
        }

        /// <summary>
        /// The cursor position comes from the last MouseMove, because plain EventArgs has no
        /// coordinates.
        /// </summary>
        private void ColorTableView_Click(object sender, EventArgs e)
        {
            if (data == null)
                return;

            int rows = data.Length;
            int columns = data[0].Length;
            // At the default 291x264 size with the 10x10 sample, a cell is 29x26, and a click at
            // (100,60) gives row 2, column 3, which holds 23.
            int cellWidth = this.Width / columns;
            int cellHeight = this.Height / rows;
            // Cells less than a pixel wide or high are not drawn, so there is no cell to show.
            if (cellWidth == 0 || cellHeight == 0)
                return;
            int row = mouseY / cellHeight;
            int col = mouseX / cellWidth;

            // Integer division leaves a strip at the right and bottom edges; a click there, such
            // as x=290 giving column 10, is clamped to the last cell.
            if (row < 0)
                row = 0;
            if (row >= rows)
                row = rows - 1;
            if (col < 0)
                col = 0;
            if (col >= columns)
                col = columns - 1;

            double value = data[row][col];
            // The tooltip is placed at the lower-right corner of the clicked cell, which is
            // (116,78) in the example above, and it stays until the mouse leaves the control.
            toolTip.Show(value.ToString("f2"),
                          this,
                          (col + 1) * cellWidth,
                          (row + 1) * cellHeight);
        }

        int mouseX = 0;
        int mouseY = 0;

        private void ColorTableView_MouseMove(object sender, MouseEventArgs e)
        {
            mouseX = e.X;
            mouseY = e.Y;
        }

        private void ColorTableView_MouseLeave(object sender, EventArgs e)
        {
            toolTip.Hide(this);
        }

        /// <summary>
        /// Cells are drawn row by row from the top-left corner. Each one is filled from the cached
        /// table for the current mode and then outlined in black.
        /// </summary>
        private void ColorTableView_Paint(object sender, PaintEventArgs e)
        {
            if (data == null)
                return;

            int rows = data.Length;
            int columns = data[0].Length;
            int cellWidth = this.Width / columns;
            int cellHeight = this.Height / rows;

            int x = 0, y = 0;
            Graphics g = e.Graphics;

            double min = double.MaxValue;
            double max = double.MinValue;
            int r, c;
            for (r = 0; r < rows; r++)
            {
                for (c = 0; c < columns; c++)
                {
                    if (data[r][c] < min)
                        min = data[r][c];
                    if (data[r][c] > max)
                        max = data[r][c];
                }
            }

            Brush brush = null;
            Pen linePen = new Pen(Color.Black);
            for (int row = 0; row < rows; row++)
            {
                x = 0;
                for (int column = 0; column < columns; column++)
                {
                    switch (displayMode)
                    {
                        case EnumDisplayMode.ColorMap:
                            brush = new SolidBrush(colorValue[row][column]);
                            break;
                        case EnumDisplayMode.Grayscale:
                            brush = new SolidBrush(grayScaleValue[row][column]);
                            break;
                    }

                    // x and y advance by whole cell sizes, so the grid covers columns*cellWidth by
                    // rows*cellHeight pixels.
                    g.FillRectangle(brush, x, y, cellWidth, cellHeight);
                    g.DrawRectangle(linePen, x, y, cellWidth, cellHeight);
                    brush.Dispose();
                    x += cellWidth;
                }

                y += cellHeight;
            }
            linePen.Dispose();
        }

        /// <summary>
        /// Each value is scaled to the range 0 to 1, mapped to a hue from 240 down to 0, and
        /// converted from HSV with full saturation and brightness to RGB.
        /// </summary>
        private Color[][] DataToColor()
        {
            int rows = data.Length;
            int columns = data[0].Length;

            double min = double.MaxValue;
            double max = double.MinValue;
            int r, c;
            for (r = 0; r < rows; r++)
            {
                for (c = 0; c < columns; c++)
                {
                    if (data[r][c] < min)
                        min = data[r][c];
                    if (data[r][c] > max)
                        max = data[r][c];
                }
            }

            Color[][] colorCoding = new Color[rows][];
            for (int i = 0; i < rows; i++)
            {
                colorCoding[i] = new Color[columns];
                for (int j = 0; j < columns; j++)
                {
                    double tmpValue;
                    // In normalized mode the minimum maps to 0 and the maximum to 1, and data
                    // whose values are all equal maps to 0. Otherwise values are only divided by
                    // the maximum, so for the 0..99 sample a value of 50 becomes about 0.505; an
                    // all-zero grid maps to 0.
                    if (normalizeZeroOne)
                        tmpValue = max > min ? (data[i][j] - min) / (max - min) : 0;
                    else
                        tmpValue = max != 0 ? data[i][j] / max : 0;

                    // Value 0 gives hue 240, which is blue; 0.5 gives 120, which is green; and 1
                    // gives 0, which is red.
                    double tmp_h = 240.0 - tmpValue * 240.0;

                    if (tmp_h > 360)
                        tmp_h -= 360;

                    // hi selects the 60-degree hue sector and f is the position inside it. For
                    // example, hue 240 gives hi=4 and f=0, so the colour is (t,p,v) = (0,0,255).
                    int hi = ((int)Math.Floor(tmp_h / 60.0)) % 6;
                    double f = tmp_h / 60.0 - Math.Floor(tmp_h / 60.0);

                    // p, q and t are the usual HSV terms with saturation 1, so one channel stays
                    // at 255, one at 0, and the third ramps with f.
                    int v = 255;
                    int p = 0;
                    int q = (int)((1.0 - f) * 255.0);
                    int t = (int)((f) * 255.0);

                    Color tmpColor = Color.Black;
                    switch (hi)
                    {
                        case 0:
                            tmpColor = Color.FromArgb(v, t, p);
                            break;
                        case 1:
                            tmpColor = Color.FromArgb(q, v, p);
                            break;
                        case 2:
                            tmpColor = Color.FromArgb(p, v, t);
                            break;
                        case 3:
                            tmpColor = Color.FromArgb(p, q, v);
                            break;
                        case 4:
                            tmpColor = Color.FromArgb(t, p, v);
                            break;
                        case 5:
                            tmpColor = Color.FromArgb(v, p, q);
                            break;
                    }

                    colorCoding[i][j] = tmpColor;
                }
            }
            return colorCoding;
        }

        /// <summary>
        /// This uses the same scaling as DataToColor, but inverted into grey, so the smallest value
        /// is white and the largest is black.
        /// </summary>
        private Color[][] DataToGrayScale()
        {
            int rows = data.Length;
            int columns = data[0].Length;

            double min = double.MaxValue;
            double max = double.MinValue;
            int r, c;
            for (r = 0; r < rows; r++)
            {
                for (c = 0; c < columns; c++)
                {
                    if (data[r][c] < min)
                        min = data[r][c];
                    if (data[r][c] > max)
                        max = data[r][c];
                }
            }

            Color[][] grayScale = new Color[rows][];
            for (int i = 0; i < rows; i++)
            {
                grayScale[i] = new Color[columns];
                for (int j = 0; j < columns; j++)
                {
                    double tmpValue;
                    if (normalizeZeroOne)
                        tmpValue = max > min ? (data[i][j] - min) / (max - min) : 0;
                    else
                        tmpValue = max != 0 ? data[i][j] / max : 0;

                    // For example, tmpValue 0.25 gives (int)(0.75*255) = 191. The clamp catches
                    // results outside 0..255 when values fall outside the 0 to 1 range in
                    // non-normalized mode.
                    int grayVal = (int)((1.0 - tmpValue) * 255.0);
                    if (grayVal < 0)
                        grayVal = 0;
                    else if (grayVal > 255)
                        grayVal = 255;

                    grayScale[i][j] = Color.FromArgb(grayVal, grayVal, grayVal);
                }
            }
            return grayScale;
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip was created inside components, so disposing the container releases it as
            // well.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the tooltip and wires every mouse, paint and resize handler that the class
        /// relies on.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.toolTip = new ToolTip(this.components);
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Name = "ColorTableView";
            this.Size = new Size(291, 264);
            this.MouseLeave += new EventHandler(this.ColorTableView_MouseLeave);
            this.Paint += new PaintEventHandler(this.ColorTableView_Paint);
            this.Click += new EventHandler(this.ColorTableView_Click);
            this.MouseMove += new MouseEventHandler(this.ColorTableView_MouseMove);
            this.SizeChanged += new EventHandler(this.ColorTableView_SizeChanged);
            this.ResumeLayout(false);
        }
    }
}
