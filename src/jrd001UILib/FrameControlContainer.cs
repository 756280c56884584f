/*
 * Draws four colored rectangles on a 3840x2160 canvas scaled into a scrollable panel, and lets the
 * mouse select, drag or corner-resize them. Frames are stored in canvas units, and ToCanvas and
 * the paint transform convert with the same ViewScale and scroll offset. Mouse down records the
 * hit frame, each move rebuilds it from that start plus the pointer delta, and mouse up raises
 * FrameChanged once if anything moved.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace jrd001UILib
{
    /// <summary>
    /// Shows the four windows (A-D) of the 3840x2160 output canvas, scaled to
    /// 1280x720 at a DisplayRatio of 100, and lets the mouse select, move and resize them.
    /// </summary>
    public class FrameControlContainer : Panel
    {
        public const int CanvasWidth = 3840, CanvasHeight = 2160;
        /// <summary>
        /// CornerGrip is in screen pixels and is divided by ViewScale on mouse down, so the grip
        /// stays 8 pixels wide at any zoom, which is 24 canvas units at DisplayRatio 100.
        /// </summary>
        private const int MinSize = 64, CornerGrip = 8;
        private static readonly Color[] FrameColors = { Color.IndianRed, Color.SeaGreen, Color.RoyalBlue, Color.Goldenrod };

        /// <summary>
        /// Indexed A to D as letter minus 'A', so Order may only hold those four letters.
        /// </summary>
        private readonly Rectangle[] frames = new Rectangle[4];
        private readonly bool[] visible = { true, true, true, true };
        private string order = "ABCD";
        private int selectedIndex, displayRatio = 100;
        private bool dragging, resizing, moved;
        private Point dragStart;
        /// <summary>
        /// Deltas are added to this start rectangle rather than to the last one, so rounding does
        /// not build up across moves.
        /// </summary>
        private Rectangle dragFrame;

        public event EventHandler FrameSelected;
        public event EventHandler FrameChanged;

        public FrameControlContainer()
        {
            DoubleBuffered = true;
        }

        /// <summary>The window letters, top layer first.</summary>
        public string Order
        {
            get { return order; }
            set { order = value; Invalidate(); }
        }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set { selectedIndex = value; Invalidate(); }
        }

        /// <summary>Percent of the 1280x720 view.</summary>
        public int DisplayRatio
        {
            get { return displayRatio; }
            set
            {
                displayRatio = value;
                AutoScrollMinSize = new Size(1280 * value / 100, 720 * value / 100);
                Invalidate();
            }
        }

        private float ViewScale
        {
            // Screen pixels per canvas unit: one third at 100, one half at 150.
            get { return 1280f * displayRatio / 100 / CanvasWidth; }
        }

        public void SetFrame(int i, Rectangle r)
        {
            frames[i] = r;
            Invalidate();
        }

        public Rectangle GetFrame(int i)
        {
            return frames[i];
        }

        public void SetFrameVisible(int i, bool v)
        {
            visible[i] = v;
            Invalidate();
        }

        private Point ToCanvas(Point p)
        {
            // AutoScrollPosition is negative when scrolled, so subtracting it adds the offset; at
            // 100 with no scroll, (300,150) maps to (900,450).
            return new Point((int)((p.X - AutoScrollPosition.X) / ViewScale), (int)((p.Y - AutoScrollPosition.Y) / ViewScale));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
            // Everything below is drawn in canvas units, so the pen widths and font size scale
            // too.
            g.ScaleTransform(ViewScale, ViewScale);
            g.FillRectangle(Brushes.Black, 0, 0, CanvasWidth, CanvasHeight);
            using (Font font = new Font(FontFamily.GenericSansSerif, 120))
            using (Pen border = new Pen(Color.Black, 6))
            using (Pen selected = new Pen(Color.Yellow, 18))
            {
                // Drawing from the last letter to the first puts the first letter on top; mouse
                // down tests from the first letter, so the topmost visible frame wins the hit.
                for (int k = order.Length - 1; k >= 0; k--)
                {
                    int i = order[k] - 'A';
                    if (!visible[i])
                        continue;
                    Rectangle r = frames[i];
                    using (Brush fill = new SolidBrush(FrameColors[i]))
                        g.FillRectangle(fill, r);
                    g.DrawRectangle(i == selectedIndex ? selected : border, r);
                    g.DrawString(order[k].ToString(), font, Brushes.White, r.X + 20, r.Y + 10);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Point p = ToCanvas(e.Location);
            foreach (char c in order)
            {
                int i = c - 'A';
                if (!visible[i] || !frames[i].Contains(p))
                    continue;
                SelectedIndex = i;
                FrameSelected?.Invoke(this, EventArgs.Empty);
                // Any button selects, but only the left one starts a drag.
                dragging = e.Button == MouseButtons.Left;
                moved = false;
                dragStart = p;
                dragFrame = frames[i];
                float grip = CornerGrip / ViewScale;
                resizing = p.X >= frames[i].Right - grip && p.Y >= frames[i].Bottom - grip;
                return;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging)
                return;
            Point p = ToCanvas(e.Location);
            int dx = p.X - dragStart.X, dy = p.Y - dragStart.Y;
            Rectangle r = dragFrame;
            if (resizing)
            {
                // Resizing keeps the top left fixed and stops at the canvas edge: at X 3000 with
                // width 500, dx 800 gives min(1300, 840) = 840.
                r.Width = Math.Max(MinSize, Math.Min(r.Width + dx, CanvasWidth - r.X));
                r.Height = Math.Max(MinSize, Math.Min(r.Height + dy, CanvasHeight - r.Y));
            }
            else
            {
                // Moving keeps the size and holds the whole frame on the canvas.
                r.X = Math.Max(0, Math.Min(r.X + dx, CanvasWidth - r.Width));
                r.Y = Math.Max(0, Math.Min(r.Y + dy, CanvasHeight - r.Height));
            }
            moved = true;
            SetFrame(selectedIndex, r);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A click without movement raises no FrameChanged.
            if (dragging && moved)
                FrameChanged?.Invoke(this, EventArgs.Empty);
            dragging = false;
        }
    }
}
