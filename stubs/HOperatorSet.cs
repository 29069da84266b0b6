// Stand-in for HALCON's operators and window control (HalconDotNet), not the real library: the
// operators that this project calls, and a window that paints an image scaled to fit with overlays.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace HalconDotNet
{
    public static class HOperatorSet
    {
        /// <summary>Rotates about the first point by the angle difference, then moves it onto the second.</summary>
        public static void VectorAngleToRigid(HTuple row1, HTuple column1, HTuple angle1, HTuple row2, HTuple column2, HTuple angle2, out HTuple homMat2D)
        {
            double cos = Math.Cos(angle2 - angle1), sin = Math.Sin(angle2 - angle1);
            homMat2D = new HTuple(cos, -sin, row2 - cos * row1 + sin * column1, sin, cos, column2 - sin * row1 - cos * column1);
        }

        public static void AffineTransPixel(HTuple homMat2D, HTuple row, HTuple col, out HTuple rowTrans, out HTuple colTrans)
        {
            rowTrans = homMat2D[0] * row + homMat2D[1] * col + homMat2D[2];
            colTrans = homMat2D[3] * row + homMat2D[4] * col + homMat2D[5];
        }

        /// <summary>The nearest and the farthest distance from a point to the contours.</summary>
        public static void DistancePc(HObject contour, HTuple row, HTuple column, out HTuple distanceMin, out HTuple distanceMax)
        {
            double near = double.PositiveInfinity, far = 0;
            foreach (double[] line in ((HXLD)contour).lines)
            {
                for (int i = 0; i + 1 < line.Length; i += 2)
                {
                    far = Math.Max(far, Math.Sqrt(Math.Pow(line[i] - row, 2) + Math.Pow(line[i + 1] - column, 2)));
                    if (i + 3 >= line.Length) continue;
                    double sr = line[i + 2] - line[i], sc = line[i + 3] - line[i + 1], length = sr * sr + sc * sc;
                    double t = length == 0 ? 0 : Math.Max(0, Math.Min(1, ((row - line[i]) * sr + (column - line[i + 1]) * sc) / length));
                    near = Math.Min(near, Math.Sqrt(Math.Pow(line[i] + t * sr - row, 2) + Math.Pow(line[i + 1] + t * sc - column, 2)));
                }
            }
            distanceMin = near;
            distanceMax = far;
        }

        /// <summary>The part of the image that the window shows: all of it.</summary>
        public static void GetPart(HWindow window, out HTuple row1, out HTuple column1, out HTuple row2, out HTuple column2)
        {
            row1 = 0;
            column1 = 0;
            row2 = (window.image == null ? window.owner.Height : window.image.height) - 1;
            column2 = (window.image == null ? window.owner.Width : window.image.width) - 1;
        }

        public static void SetColor(HWindow window, HTuple color)
        {
            window.color = ColorTranslator.FromHtml(color.S);
        }

        public static void DispEllipse(HWindow window, HTuple centerRow, HTuple centerCol, HTuple phi, HTuple radius1, HTuple radius2)
        {
            window.Display(HXLDCont.Ellipse(centerRow, centerCol, phi, radius1, radius2, 1.5), window.color);
        }

        public static void ClearMetrologyModel(HMetrologyModel metrologyHandle)
        {
            metrologyHandle.ClearMetrologyModel();
        }
    }

    /// <summary>What a window shows: an image and the contours drawn over it, each in its colour.</summary>
    public class HWindow
    {
        internal Control owner;
        internal HImage image;
        internal Color color = Color.White;
        internal readonly List<KeyValuePair<HXLD, Color>> shown = new List<KeyValuePair<HXLD, Color>>();

        public void ClearWindow()
        {
            image = null;
            shown.Clear();
            owner.Invalidate();
        }

        /// <summary>An image replaces what was shown; contours are copied as they are now.</summary>
        internal void Display(HObject obj, Color color)
        {
            if (obj is HImage)
            {
                image = (HImage)obj;
                shown.Clear();
            }
            else
            {
                shown.Add(new KeyValuePair<HXLD, Color>(new HXLD(obj), color));
            }
            owner.Invalidate();
        }

        internal void Paint(Graphics graphics, float penWidth)
        {
            if (image != null) graphics.DrawImage(image.Bitmap, 0, 0, image.width, image.height);
            foreach (KeyValuePair<HXLD, Color> item in shown)
            {
                using (Pen pen = new Pen(item.Value, penWidth))
                {
                    foreach (double[] line in item.Key.lines.Where(l => l.Length >= 4)) graphics.DrawLines(pen, Points(line));
                }
            }
        }

        internal static PointF[] Points(double[] line) => Enumerable.Range(0, line.Length / 2).Select(i => new PointF((float)line[2 * i + 1], (float)line[2 * i])).ToArray();
    }

    public class HWindowControl : Control
    {
        public HWindowControl()
        {
            HalconWindow = new HWindow { owner = this };
            DoubleBuffered = true;
            BackColor = Color.Black;
        }

        public HWindow HalconWindow { get; }

        /// <summary>Screen pixels per image pixel: the image is scaled to fit, from the top left.</summary>
        internal double Zoom
        {
            get
            {
                HImage image = HalconWindow.image;
                return image == null ? 1 : Math.Min((double)ClientSize.Width / image.width, (double)ClientSize.Height / image.height);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.ScaleTransform((float)Zoom, (float)Zoom);
            HalconWindow.Paint(e.Graphics, (float)(1 / Zoom));
        }
    }
}
