// Stand-in for HALCON's metrology model (HalconDotNet), not the real library, for one ellipse:
// calipers evenly round it, edges from each caliper's smoothed gray profile, and a robust fit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HalconDotNet
{
    public class HMetrologyModel
    {
        private Dictionary<string, HTuple> param;
        private double[] ellipse;
        private readonly List<double[]> calipers = new List<double[]>();
        private readonly List<double[]> edges = new List<double[]>();
        private double[] result;

        public void CreateMetrologyModel()
        {
            param = new Dictionary<string, HTuple> { { "min_score", 0.7 }, { "max_num_iterations", -1 } };
            ellipse = null;
        }

        /// <summary>Kept for the callers; the calipers are bounded by the image that is measured.</summary>
        public void SetMetrologyModelImageSize(HTuple width, HTuple height)
        {
        }

        public void AddMetrologyObjectEllipseMeasure(HTuple row, HTuple column, HTuple phi, HTuple radius1, HTuple radius2,
            HTuple measureLength1, HTuple measureLength2, HTuple measureSigma, HTuple measureThreshold, HTuple genParamName, HTuple genParamValue)
        {
            ellipse = new double[] { row, column, phi, radius1, radius2 };
            param["measure_length1"] = measureLength1;
            param["measure_length2"] = measureLength2;
            param["measure_sigma"] = measureSigma;
            param["measure_threshold"] = measureThreshold;
            param["num_measures"] = 16;
            param["measure_transition"] = "all";
            param["measure_select"] = "all";
            for (int i = 0; i < genParamName.Length; i++) param[genParamName[i].S] = genParamValue[i];
        }

        public void SetMetrologyObjectParam(HTuple index, HTuple genParamName, HTuple genParamValue)
        {
            // Only the first name is used and the index is ignored; HALCON applies each name and
            // value pair to the objects given by the index.
            param[genParamName.S] = genParamValue;
        }

        public void ApplyMetrologyModel(HImage image)
        {
            calipers.Clear();
            edges.Clear();
            double sin = Math.Sin(ellipse[2]), cos = Math.Cos(ellipse[2]), sigma = param["measure_sigma"], threshold = param["measure_threshold"];
            int count = (int)param["num_measures"].D, half = (int)param["measure_length1"].D, across = (int)param["measure_length2"].D;
            string transition = param["measure_transition"].S, select = param["measure_select"].S;
            for (int k = 0; k < count; k++)
            {
                double t = 2 * Math.PI * k / count;
                double[] p = HXLDCont.EllipsePoint(ellipse[0], ellipse[1], ellipse[2], ellipse[3], ellipse[4], t);
                // The outward normal, the gradient of the ellipse's equation.
                double nr = -Math.Cos(t) / ellipse[3] * sin - Math.Sin(t) / ellipse[4] * cos;
                double nc = Math.Cos(t) / ellipse[3] * cos - Math.Sin(t) / ellipse[4] * sin, norm = Math.Sqrt(nr * nr + nc * nc);
                nr /= norm;
                nc /= norm;
                calipers.Add(new[] { p[0], p[1], nr, nc });
                double[] profile = new double[2 * half + 1];
                bool inside = true;
                for (int i = 0; i < profile.Length && inside; i++)
                {
                    for (int w = -across; w <= across && inside; w++)
                    {
                        double r = p[0] + (i - half) * nr + w * nc, c = p[1] + (i - half) * nc - w * nr;
                        inside = image.Inside(r, c);
                        if (inside) profile[i] += image.Gray(r, c) / (2 * across + 1);
                    }
                }
                if (!inside) continue;
                List<double> found = Edges(profile, sigma, threshold, transition);
                if (found.Count == 0) continue;
                foreach (double s in select == "first" ? found.Take(1) : select == "last" ? found.Skip(found.Count - 1) : found)
                {
                    edges.Add(new[] { p[0] + (s - half) * nr, p[1] + (s - half) * nc, k });
                }
            }
            // With -1, the value set at creation, this stub draws 100 samples, whereas in HALCON
            // -1 places no limit on the iterations.
            int iterations = (int)param["max_num_iterations"].D;
            List<double[]> inliers;
            result = RobustFit(edges, iterations > 0 ? iterations : 100, out inliers);
            if (inliers.Select(e => e[2]).Distinct().Count() < param["min_score"] * count) result = null;
        }

        /// <summary>Sub-pixel edge positions along a profile, where the smoothed derivative peaks at
        /// or above the threshold with the asked transition; scaled so that a step of height h peaks
        /// near h.</summary>
        private static List<double> Edges(double[] profile, double sigma, double threshold, string transition)
        {
            int reach = (int)Math.Ceiling(3 * sigma), n = profile.Length;
            double[] smooth = new double[n], d = new double[n];
            for (int i = 0; i < n; i++)
            {
                double sum = 0, weight = 0;
                for (int j = -reach; j <= reach; j++)
                {
                    double w = Math.Exp(-j * j / (2 * sigma * sigma));
                    sum += w * profile[Math.Min(n - 1, Math.Max(0, i + j))];
                    weight += w;
                }
                smooth[i] = sum / weight;
            }
            for (int i = 1; i < n - 1; i++) d[i] = (smooth[i + 1] - smooth[i - 1]) / 2 * sigma * Math.Sqrt(2 * Math.PI);
            List<double> found = new List<double>();
            for (int i = 2; i < n - 2; i++)
            {
                double m = Math.Abs(d[i]);
                if (transition == "positive" && d[i] < 0 || transition == "negative" && d[i] > 0) continue;
                if (m < threshold || m < Math.Abs(d[i - 1]) || m <= Math.Abs(d[i + 1])) continue;
                double curve = d[i - 1] - 2 * d[i] + d[i + 1];
                found.Add(i + (curve == 0 ? 0 : (d[i - 1] - d[i + 1]) / (2 * curve)));
            }
            return found;
        }

        /// <summary>Random five-point samples (fixed seed) choose the inliers, within 3.5 pixels of
        /// the best sample's ellipse; then a least-squares fit on them.</summary>
        internal static double[] RobustFit(List<double[]> points, int iterations, out List<double[]> inliers)
        {
            Random random = new Random(0);
            inliers = new List<double[]>();
            for (int i = 0; i < iterations && inliers.Count < points.Count && points.Count >= 5; i++)
            {
                double[] model = FitEllipse(Enumerable.Range(0, 5).Select(_ => points[random.Next(points.Count)]).Distinct().ToList());
                if (model == null) continue;
                List<double[]> near = points.FindAll(p => Distance(model, p[0], p[1]) <= 3.5);
                if (near.Count > inliers.Count) inliers = near;
            }
            return FitEllipse(inliers);
        }

        /// <summary>The approximate distance of a point from an ellipse (row, col, phi, r1, r2).</summary>
        internal static double Distance(double[] e, double row, double col)
        {
            double[] along = HRegion.AlongRadii(row - e[0], col - e[1], e[2]);
            double u = along[0], v = along[1];
            double level = u * u / (e[3] * e[3]) + v * v / (e[4] * e[4]) - 1;
            return Math.Abs(level) / (2 * Math.Sqrt(Math.Pow(u / (e[3] * e[3]), 2) + Math.Pow(v / (e[4] * e[4]), 2)));
        }

        /// <summary>Least-squares conic with A + C = 1 through the points (row, col, ...), given as
        /// row, col, phi, r1, r2 with r1 >= r2; null when the points give no ellipse.</summary>
        internal static double[] FitEllipse(List<double[]> points)
        {
            if (points.Count < 5) return null;
            double mr = points.Average(p => p[0]), mc = points.Average(p => p[1]);
            double s = points.Average(p => Math.Sqrt((p[0] - mr) * (p[0] - mr) + (p[1] - mc) * (p[1] - mc)));
            if (s == 0) return null;
            // Normal equations of A(x² - y²) + Bxy + Dx + Ey + F = -y², with x along the columns and
            // y upwards, so that angles turn counter-clockwise.
            double[,] m = new double[5, 6];
            foreach (double[] p in points)
            {
                double x = (p[1] - mc) / s, y = (mr - p[0]) / s;
                double[] v = { x * x - y * y, x * y, x, y, 1, -y * y };
                for (int i = 0; i < 5; i++) for (int j = 0; j < 6; j++) m[i, j] += v[i] * v[j];
            }
            for (int c = 0; c < 5; c++)
            {
                int pivot = c;
                for (int r = c + 1; r < 5; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[pivot, c])) pivot = r;
                if (Math.Abs(m[pivot, c]) < 1e-12) return null;
                for (int j = 0; j < 6; j++)
                {
                    double swap = m[c, j];
                    m[c, j] = m[pivot, j];
                    m[pivot, j] = swap;
                }
                for (int r = 0; r < 5; r++)
                {
                    if (r == c) continue;
                    double f = m[r, c] / m[c, c];
                    for (int j = c; j < 6; j++) m[r, j] -= f * m[c, j];
                }
            }
            double A = m[0, 5] / m[0, 0], B = m[1, 5] / m[1, 1], C = 1 - A, D = m[2, 5] / m[2, 2], E = m[3, 5] / m[3, 3], F = m[4, 5] / m[4, 4];
            double det = 4 * A * C - B * B;
            if (det <= 0) return null;
            double x0 = (B * E - 2 * C * D) / det, y0 = (B * D - 2 * A * E) / det;
            double level = A * x0 * x0 + B * x0 * y0 + C * y0 * y0 + D * x0 + E * y0 + F;
            double theta = Math.Atan2(B, A - C) / 2, ct = Math.Cos(theta), st = Math.Sin(theta);
            double l1 = A * ct * ct + B * st * ct + C * st * st, l2 = A + C - l1;
            if (-level / l1 <= 0 || -level / l2 <= 0) return null;
            double r1 = Math.Sqrt(-level / l1), r2 = Math.Sqrt(-level / l2);
            if (r1 < r2)
            {
                double swap = r1;
                r1 = r2;
                r2 = swap;
                theta += Math.PI / 2;
            }
            if (theta > Math.PI / 2) theta -= Math.PI;
            return new[] { mr - y0 * s, mc + x0 * s, theta, r1 * s, r2 * s };
        }

        /// <summary>The calipers as closed rectangles, and the edge points.</summary>
        public HXLDCont GetMetrologyObjectMeasures(HTuple index, HTuple transition, out HTuple row, out HTuple column)
        {
            HXLDCont contours = new HXLDCont();
            double half = param["measure_length1"], across = param["measure_length2"];
            foreach (double[] c in calipers)
            {
                double[] corner = { half * c[2] + across * c[3], half * c[3] - across * c[2], half * c[2] - across * c[3], half * c[3] + across * c[2] };
                contours.lines.Add(new[] { c[0] + corner[0], c[1] + corner[1], c[0] + corner[2], c[1] + corner[3], c[0] - corner[0], c[1] - corner[1],
                    c[0] - corner[2], c[1] - corner[3], c[0] + corner[0], c[1] + corner[1] });
            }
            // Every edge point found is returned whatever Transition asks for, whereas in HALCON
            // Transition selects positive, negative or all edges.
            row = new HTuple(edges.Select(e => e[0]).ToArray());
            column = new HTuple(edges.Select(e => e[1]).ToArray());
            return contours;
        }

        /// <summary>"all_param": row, column, phi, radius1, radius2; empty when nothing was fitted.</summary>
        public HTuple GetMetrologyObjectResult(HTuple index, HTuple instance, HTuple genParamName, HTuple genParamValue)
        {
            // The requested parameter name is ignored and all five values are returned, whereas
            // HALCON returns only the parameter named, such as "row" or "score".
            return new HTuple(result ?? new double[0]);
        }

        public HXLDCont GetMetrologyObjectResultContour(HTuple index, HTuple instance, HTuple resolution)
        {
            return result == null ? new HXLDCont() : HXLDCont.Ellipse(result[0], result[1], result[2], result[3], result[4], resolution);
        }

        public void ClearMetrologyModel()
        {
            param = null;
            result = null;
        }
    }
}
