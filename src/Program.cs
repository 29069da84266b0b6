using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using HalconDotNet;
using Kintai.VisionCore;
using QT.Raltazo.Vision.VisionCommon;
using ZenviNo.UI;

namespace ZenviNo
{
    /// <summary>An edge point and its distance from the fitted ellipse.</summary>
    public class EdgePoint
    {
        public double row;
        public double col;
        public double distance;
    }

    /// <summary>An ellipse: X the row and Y the column of its centre.</summary>
    public class Ellipse
    {
        public double X;
        public double Y;
        public double Phi;
        public double R1;
        public double R2;
    }

    public static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.Run(Start(args));
        }

        /// <summary>
        /// Makes job 流程1 with args' image (IMAGE) and reference pose (ROW COL ANGLE, the angle in
        /// radians) as its outputs, and the windows, with the job selected.
        /// </summary>
        public static UI_Tool Start(string[] args)
        {
            Cthread job = new Cthread("流程1");
            Solution.jobs.Clear();
            Solution.jobs.Add(job);
            if (args.Length > 0) job.SetOutPut("图像", DataType.HImage.ToString(), new HImage(args[0]));
            if (args.Length > 3)
            {
                XYU pose = new XYU { U = double.Parse(args[3], CultureInfo.InvariantCulture) };
                pose.Point.X = double.Parse(args[1], CultureInfo.InvariantCulture);
                pose.Point.Y = double.Parse(args[2], CultureInfo.InvariantCulture);
                job.SetOutPut("位姿", DataType.XYU.ToString(), new List<XYU> { pose });
            }
            new UI_Out();
            if (UI_FindElipse.Instance == null) new UI_FindElipse();
            UI_Tool main = new UI_Tool();
            main.jobView.SelectedNode = main.jobView.Nodes[0];
            Solution.mainFormShown = true;
            return main;
        }
    }
}
