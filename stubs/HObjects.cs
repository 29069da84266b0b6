// Stand-in for HALCON's iconic objects (HalconDotNet), not the real library: HImage (gray values with
// a domain), HRegion (runs of pixels), HXLD and HXLDCont (polylines). Coordinates are row before
// column, rows grow downwards, and phi turns counter-clockwise from the column axis, so an ellipse's
// first radius lies along (row, col) = (-sin phi, cos phi).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace HalconDotNet
{
    [Serializable]
    public class HObject
    {
    }

    public class HImage : HObject
    {
        internal readonly int width, height;
        internal readonly byte[] gray;
        internal readonly HRegion domain;
        private Bitmap bitmap;

        /// <summary>Reads a picture file; colours are made gray.</summary>
        public HImage(string fileName)
        {
            using (Bitmap picture = new Bitmap(fileName))
            {
                width = picture.Width;
                height = picture.Height;
                int[] argb = new int[width * height];
                BitmapData data = picture.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(data.Scan0, argb, 0, argb.Length);
                picture.UnlockBits(data);
                // A colour file becomes one gray channel, the mean of red, green and blue, whereas
                // HALCON's read_image keeps a colour file as a three-channel image.
                gray = argb.Select(p => (byte)(((p >> 16 & 255) + (p >> 8 & 255) + (p & 255)) / 3)).ToArray();
            }
        }

        private HImage(int width, int height, byte[] gray, HRegion domain)
        {
            this.width = width;
            this.height = height;
            this.gray = gray;
            this.domain = domain;
        }

        public void GetImageSize(out HTuple width, out HTuple height)
        {
            width = this.width;
            height = this.height;
        }

        public HImage ReduceDomain(HRegion region) => new HImage(width, height, gray, region);

        /// <summary>Whether a point can be interpolated: inside the image and its domain.</summary>
        internal bool Inside(double row, double col)
        {
            int r = (int)Math.Floor(row), c = (int)Math.Floor(col);
            return r >= 0 && c >= 0 && r + 1 < height && c + 1 < width
                && (domain == null || domain.Contains((int)Math.Round(row), (int)Math.Round(col)));
        }

        internal double Gray(double row, double col)
        {
            int r = (int)Math.Floor(row), c = (int)Math.Floor(col), i = r * width + c;
            double fr = row - r, fc = col - c;
            return (gray[i] * (1 - fc) + gray[i + 1] * fc) * (1 - fr) + (gray[i + width] * (1 - fc) + gray[i + width + 1] * fc) * fr;
        }

        internal Bitmap Bitmap
        {
            get
            {
                if (bitmap != null) return bitmap;
                bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(gray.Select(g => unchecked((int)0xFF000000) | g * 0x010101).ToArray(), 0, data.Scan0, gray.Length);
                bitmap.UnlockBits(data);
                return bitmap;
            }
        }
    }

    /// <summary>A set of pixels kept as runs (row, first column, last column).</summary>
    [Serializable]
    public class HRegion : HObject
    {
        internal List<int[]> runs;
        [NonSerialized]
        private Dictionary<int, List<int[]>> byRow;

        public bool IsInitialized() => runs != null;

        public void GenEllipse(HTuple row, HTuple column, HTuple phi, HTuple radius1, HTuple radius2)
        {
            runs = null;
            AddEllipse(row, column, phi, radius1, radius2);
        }

        public void GenRectangle1(HTuple row1, HTuple column1, HTuple row2, HTuple column2)
        {
            runs = new List<int[]>();
            byRow = null;
            for (int r = (int)row1.D; r <= row2; r++) runs.Add(new[] { r, (int)column1.D, (int)column2.D });
        }

        public HRegion Difference(HRegion other)
        {
            HRegion result = new HRegion { runs = new List<int[]>() };
            foreach (int[] run in runs ?? new List<int[]>())
            {
                int start = run[1];
                foreach (int[] cut in other.Row(run[0]).OrderBy(c => c[1]))
                {
                    if (cut[2] < start || cut[1] > run[2]) continue;
                    if (cut[1] > start) result.runs.Add(new[] { run[0], start, cut[1] - 1 });
                    start = Math.Max(start, cut[2] + 1);
                }
                if (start <= run[2]) result.runs.Add(new[] { run[0], start, run[2] });
            }
            return result;
        }

        /// <summary>Adds the pixels of an ellipse to the region (a union).</summary>
        internal void AddEllipse(double row, double col, double phi, double radius1, double radius2)
        {
            if (runs == null) runs = new List<int[]>();
            byRow = null;
            int reach = (int)Math.Ceiling(Math.Max(radius1, radius2));
            for (int r = (int)row - reach; r <= (int)row + reach; r++)
            {
                int start = int.MinValue;
                for (int c = (int)col - reach; c <= (int)col + reach + 1; c++)
                {
                    bool inside = c <= (int)col + reach && InEllipse(r - row, c - col, phi, radius1, radius2);
                    if (inside && start == int.MinValue) start = c;
                    if (!inside && start != int.MinValue)
                    {
                        runs.Add(new[] { r, start, c - 1 });
                        start = int.MinValue;
                    }
                }
            }
        }

        internal static bool InEllipse(double dr, double dc, double phi, double radius1, double radius2)
        {
            double[] a = AlongRadii(dr, dc, phi);
            return a[0] * a[0] / (radius1 * radius1) + a[1] * a[1] / (radius2 * radius2) <= 1;
        }

        /// <summary>An offset (rows, cols) from an ellipse's centre, along its first and second radius.</summary>
        internal static double[] AlongRadii(double dr, double dc, double phi)
        {
            return new[] { -dr * Math.Sin(phi) + dc * Math.Cos(phi), dr * Math.Cos(phi) + dc * Math.Sin(phi) };
        }

        internal bool Contains(int row, int col) => Row(row).Any(run => col >= run[1] && col <= run[2]);

        private List<int[]> Row(int row)
        {
            if (byRow == null) byRow = (runs ?? new List<int[]>()).GroupBy(run => run[0]).ToDictionary(g => g.Key, g => g.ToList());
            List<int[]> found;
            return byRow.TryGetValue(row, out found) ? found : new List<int[]>();
        }
    }

    /// <summary>Contours, each a polyline of row, column pairs.</summary>
    public class HXLD : HObject
    {
        internal List<double[]> lines = new List<double[]>();

        public HXLD()
        {
        }

        public HXLD(HObject other)
        {
            if (other is HXLD) lines.AddRange(((HXLD)other).lines);
        }
    }

    public class HXLDCont : HXLD
    {
        /// <summary>One cross a point: a contour through both arms.</summary>
        public void GenCrossContourXld(HTuple row, HTuple column, HTuple size, HTuple angle)
        {
            lines.Clear();
            double ur = -Math.Sin(angle) * size / 2, uc = Math.Cos(angle) * size / 2;
            for (int i = 0; i < row.Length; i++)
            {
                double r = row[i], c = column[i];
                lines.Add(new[] { r + uc, c - ur, r - uc, c + ur, r, c, r + ur, c + uc, r - ur, c - uc });
            }
        }

        public void GenContourPolygonXld(HTuple row, HTuple column)
        {
            lines.Clear();
            lines.Add(Enumerable.Range(0, row.Length).SelectMany(i => new[] { row[i].D, column[i].D }).ToArray());
        }

        /// <summary>A least-squares ellipse through the contours' points; the other settings are not used.</summary>
        public void FitEllipseContourXld(HTuple algorithm, HTuple maxNumPoints, HTuple maxClosureDist, HTuple clippingEndPoints,
            HTuple vossTabSize, HTuple iterations, HTuple clippingFactor, out HTuple row, out HTuple column, out HTuple phi,
            out HTuple radius1, out HTuple radius2, out HTuple startPhi, out HTuple endPhi, out HTuple pointOrder)
        {
            List<double[]> points = lines.SelectMany(l => Enumerable.Range(0, l.Length / 2).Select(i => new[] { l[2 * i], l[2 * i + 1] })).ToList();
            double[] e = HMetrologyModel.FitEllipse(points) ?? new double[0];
            Func<int, HTuple> part = i => new HTuple(e.Skip(i).Take(1).ToArray());
            row = part(0);
            column = part(1);
            phi = part(2);
            radius1 = part(3);
            radius2 = part(4);
            // These three outputs are fixed here, whereas HALCON returns the angles of the
            // contour's start and end points and the actual point order.
            startPhi = 0;
            endPhi = 2 * Math.PI;
            pointOrder = "positive";
        }

        internal static double[] EllipsePoint(double row, double col, double phi, double radius1, double radius2, double t)
        {
            return new[]
            {
                row - radius1 * Math.Cos(t) * Math.Sin(phi) - radius2 * Math.Sin(t) * Math.Cos(phi),
                col + radius1 * Math.Cos(t) * Math.Cos(phi) - radius2 * Math.Sin(t) * Math.Sin(phi)
            };
        }

        /// <summary>A closed ellipse contour with points about resolution pixels apart.</summary>
        internal static HXLDCont Ellipse(double row, double col, double phi, double radius1, double radius2, double resolution)
        {
            int n = Math.Max(8, (int)Math.Ceiling(2 * Math.PI * Math.Sqrt((radius1 * radius1 + radius2 * radius2) / 2) / resolution));
            HXLDCont contour = new HXLDCont();
            contour.lines.Add(Enumerable.Range(0, n + 1).SelectMany(k => EllipsePoint(row, col, phi, radius1, radius2, 2 * Math.PI * k / n)).ToArray());
            return contour;
        }
    }
}
