/*
 * Draws white grid lines that split the panel into hDivide columns and vDivide rows, then outlines
 * the chosen block of cells in thick red. SetCrop stores the six values and invalidates, so
 * OnPaint redraws from those fields. ResizeRedraw also makes it redraw when the size changes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace jrd002UILib.Objects
{
    /// <summary>
    /// Shows a picture divided into a grid and outlines the chosen cells in red.
    /// </summary>
    public class CropImageControl : Panel
    {
        private int hDivide, hStart, hEnd, vDivide, vStart, vEnd;

        public CropImageControl()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        /// <summary>Cells count from 1; start and end cells are both included.</summary>
        public void SetCrop(int hDivide, int hStart, int hEnd, int vDivide, int vStart, int vEnd)
        {
            this.hDivide = hDivide;
            this.hStart = hStart;
            this.hEnd = hEnd;
            this.vDivide = vDivide;
            this.vStart = vStart;
            this.vEnd = vEnd;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Fewer than one division, which is the state before the first SetCrop, leaves only
            // the base painting with no grid.
            if (hDivide < 1 || vDivide < 1)
                return;
            float cellW = (float)ClientSize.Width / hDivide, cellH = (float)ClientSize.Height / vDivide;
            for (int i = 1; i < hDivide; i++)
                e.Graphics.DrawLine(Pens.White, i * cellW, 0, i * cellW, ClientSize.Height);
            for (int i = 1; i < vDivide; i++)
                e.Graphics.DrawLine(Pens.White, 0, i * cellH, ClientSize.Width, i * cellH);
            // Cells outside the division, or a start after its end, keep the grid but draw no
            // outline.
            if (hStart < 1 || hStart > hEnd || hEnd > hDivide || vStart < 1 || vStart > vEnd || vEnd > vDivide)
                return;
            // For a 400-pixel width with hDivide 4, hStart 2 and hEnd 3, cellW is 100, so x is 101
            // and the width is 197. This keeps the 3-pixel pen inside the cells.
            using (Pen pen = new Pen(Color.Red, 3))
                e.Graphics.DrawRectangle(pen, (hStart - 1) * cellW + 1, (vStart - 1) * cellH + 1,
                    (hEnd - hStart + 1) * cellW - 3, (vEnd - vStart + 1) * cellH - 3);
        }
    }
}
