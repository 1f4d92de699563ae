/*
 * Supplies drawing event data and a panel that keeps its picture in an off-screen bitmap. Helpers
 * draw into the bitmap under a lock on it and then invalidate the panel. OnPaint copies the bitmap
 * unscaled to the top-left corner, so drawings persist across repaints until the panel is cleared
 * or resized.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace Gardenor.Client.Tuner
{
    public class DrawPointEvenArgs : EventArgs
    {
        /// <summary>
        /// Preview defaults to 0.
        /// </summary>
        public DrawPointEvenArgs(Point point)
            : this(point, 0)
        { }
        public DrawPointEvenArgs(Point point, int preview)
        {
            Point = point;
            Preview = preview;
        }

        public Point Point
        {
            get;
            private set;
        }
        public int Preview
        {
            get;
            private set;
        }
    }

    internal class ImagePanel : Panel
    {
        #region 成员变量
        public bool EnableCustomDraw
        {
            get;
            set;
        }
        private Image image;
        #endregion
        public ImagePanel()
        {
            this.DoubleBuffered = true;//避免窗口大小发生改变的时候，出现闪烁
            image = new Bitmap(this.Width, this.Height);//图形对象初始化
            using (Graphics g = Graphics.FromImage(image))//清空当前画布
            {
                g.Clear(this.BackColor);    //通过视频框体背景颜色来清空背景
            }
        }
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The new bitmap starts transparent and not filled with BackColor, and earlier drawing
            // is dropped. A zero size, as in a minimized form, keeps the old bitmap.
            if (this.Width > 0 && this.Height > 0)
            {
                image = new Bitmap(this.Width, this.Height);
            }
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            // Clearing with the new colour keeps the bitmap's background in step with the panel,
            // but erases all drawings.
            using (Graphics g = Graphics.FromImage(image))
            {
                g.Clear(this.BackColor);
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Waits for any helper holding the bitmap's lock.
            lock (image)
            {
                e.Graphics.DrawImageUnscaled(image, Point.Empty);
            }
        }

        public Graphics CreateCacheGraphics()
        {
            // Returns null instead of throwing if no Graphics can be made. The caller must dispose
            // it, and drawing through it is not locked or followed by Invalidate, so it appears on
            // the next repaint.
            lock (image)
            {
                Graphics g = null;
                try
                {
                    g = Graphics.FromImage(image);
                }
                catch (Exception) { }
                return g;
            }
        }

        public void DrawString(string s, Font font, Brush brush, PointF point)
        {
            lock (image)
            {
                using (Graphics g = Graphics.FromImage(image))
                {
                    g.DrawString(s, font, brush, point);
                }
            }
            // Invalidate only queues a repaint, and it runs after the lock is released.
            this.Invalidate();
        }

        public void Clear()
        {
            lock (image)
            {
                using (Graphics g = Graphics.FromImage(image))
                {
                    g.Clear(this.BackColor);
                }
            }
            this.Invalidate();
        }
    }
}
