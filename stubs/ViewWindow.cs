// Stand-in for the HALCON view-window control library (ViewWindow.Model), not the real library: a
// window control whose ellipse ROIs stay drawn and are moved with the mouse (left drag moves one,
// right drag sets its radii), and which paints a brush mask when asked.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using HalconDotNet;

namespace ViewWindow.Model
{
    /// <summary>An ellipse ROI: row, column, phi, radius1, radius2.</summary>
    [Serializable]
    public class ROI
    {
        internal double row, col, phi, radius1, radius2;

        public HTuple getModelData() => new HTuple(row, col, phi, radius1, radius2);
    }

    public class ViewWindowModel
    {
        private readonly HWindow_Final window;

        internal ViewWindowModel(HWindow_Final window)
        {
            this.window = window;
        }

        public void genEllipse(double row, double col, double phi, double radius1, double radius2, ref List<ROI> rois)
        {
            rois.Add(new ROI { row = row, col = col, phi = phi, radius1 = radius1, radius2 = radius2 });
            displayROI(rois);
        }

        public void displayROI(List<ROI> rois)
        {
            window.rois = rois;
            window.Invalidate();
        }
    }

    public class HWindow_Final : HWindowControl
    {
        public readonly ViewWindowModel viewWindow;
        internal List<ROI> rois = new List<ROI>();
        private HRegion painting;
        private bool painted;
        private ROI dragged;
        private double[] last;

        public HWindow_Final()
        {
            viewWindow = new ViewWindowModel(this);
        }

        public HWindowControl getHWindowControl() => this;

        public void HobjectToHimage(HImage image) => HalconWindow.Display(image, Color.White);

        public void DispObj(HObject obj, string color) => HalconWindow.Display(obj, ColorTranslator.FromHtml(color));

        /// <summary>Waits for one left-button drag, painting it onto the region with a round brush.</summary>
        public HRegion SetROI(HRegion region)
        {
            painting = region;
            painted = false;
            while (!painted && !IsDisposed)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            painting = null;
            Invalidate();
            return region;
        }

        private double[] ToImage(Point point) => new[] { point.Y / Zoom, point.X / Zoom };

        protected override void OnMouseDown(MouseEventArgs e)
        {
            last = ToImage(e.Location);
            if (painting != null && e.Button == MouseButtons.Left) Brush();
            if (painting == null) dragged = rois.LastOrDefault(r => HRegion.InEllipse(last[0] - r.row, last[1] - r.col, r.phi, r.radius1, r.radius2));
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            double[] point = ToImage(e.Location);
            if (painting != null && e.Button == MouseButtons.Left)
            {
                last = point;
                Brush();
            }
            else if (dragged != null && e.Button == MouseButtons.Left)
            {
                dragged.row += point[0] - last[0];
                dragged.col += point[1] - last[1];
                last = point;
            }
            else if (dragged != null && e.Button == MouseButtons.Right)
            {
                double[] along = HRegion.AlongRadii(point[0] - dragged.row, point[1] - dragged.col, dragged.phi);
                dragged.radius1 = Math.Max(1, Math.Abs(along[0]));
                dragged.radius2 = Math.Max(1, Math.Abs(along[1]));
            }
            Invalidate();
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            painted = painting != null && e.Button == MouseButtons.Left;
            dragged = null;
            base.OnMouseUp(e);
        }

        private void Brush() => painting.AddEllipse(last[0], last[1], 0, 10, 10);

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen = new Pen(Color.Cyan, (float)(1 / Zoom)))
            {
                foreach (ROI r in rois) e.Graphics.DrawLines(pen, HWindow.Points(HXLDCont.Ellipse(r.row, r.col, r.phi, r.radius1, r.radius2, 1.5).lines[0]));
            }
            using (Brush brush = new SolidBrush(Color.FromArgb(128, Color.Red)))
            {
                foreach (int[] run in painting?.runs ?? new List<int[]>()) e.Graphics.FillRectangle(brush, run[1], run[0], run[2] - run[1] + 1, 1);
            }
        }
    }
}
