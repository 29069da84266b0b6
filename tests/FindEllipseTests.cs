/*
 * Tests the ellipse-measuring tool end to end, through the program's start, its editor and its
 * job, on 800×600 PNG pictures drawn here with one dark ellipse and optional dark dots. Most tests
 * start the program with a picture path, and some with three more arguments, then add the tool.
 * They then check what it published: job outputs by name, overlays kept by window and colour,
 * editor fields and the tool's result arrays. Helpers click buttons found by caption and raise
 * protected mouse handlers by reflection to paint a mask. Program state is read through static
 * members, so each helper reads the first tool of the first job after the latest start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using HalconDotNet;
using Kintai.VisionCore;
using QT.Raltazo.Vision.VisionCommon;
using ViewWindow.Model;
using Xunit;
using ZenviNo;
using ZenviNo.UI;

namespace Tests
{
    /// <summary>The jobs of the ellipse tool, through the program's start, on pictures drawn here.
    /// The picture's ellipse lies at row 152, column 203 with radii 95 (columns) and 76 (rows).</summary>
    public class FindEllipseTests
    {
        /// <summary>
        /// Created once per run, and every picture or saved file in it gets a new Guid name, so
        /// tests never write over each other's files.
        /// </summary>
        private static readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenvino-tests")).FullName;

        /// <summary>A dark ellipse moved by (rows, cols) on white, with dark dots at the points given.</summary>
        private static string Picture(int rows = 0, int cols = 0, params Point[] dots)
        {
            string file = Path.Combine(folder, Guid.NewGuid() + ".png");
            using (Bitmap bitmap = new Bitmap(800, 600))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                // The rectangle starts at column 203+cols−95 and row 152+rows−76 and is 190×152.
                // With cols 40 the centre is at column 243 and the ellipse spans columns 148 to
                // 338.
                g.FillEllipse(Brushes.Black, 203 + cols - 95, 152 + rows - 76, 190, 152);
                // A Point here is (row, column): X gives the row and Y the column. Point(150, 312)
                // is an 8-pixel disk covering columns 308 to 316 on row 150.
                foreach (Point dot in dots) g.FillEllipse(Brushes.Black, dot.Y - 4, dot.X - 4, 8, 8);
                bitmap.Save(file);
            }
            return file;
        }

        private static FindEllipse AddTool(params string[] args)
        {
            UI_Tool main = Program.Start(args);
            main.AddTool();
            // The cast expects the tool just added to be the first tool of the first job.
            return (FindEllipse)Solution.jobs[0].tools[0];
        }

        private static FindEllipse Edit(params string[] args)
        {
            FindEllipse tool = AddTool(args);
            UI_Tool.M_instance.EditTool();
            return tool;
        }

        private static void Click(Control root, string text)
        {
            // Walks the whole control tree depth first and clicks every button with this caption;
            // other controls are searched for children.
            foreach (Control c in root.Controls) if (c is Button && c.Text == text) ((Button)c).PerformClick(); else Click(c, text);
        }

        private static object Output(string name) => Solution.jobs[0].outputs.Find(o => o.Name == name)?.Value;

        /// <summary>
        /// Compares ARGB values, so a colour made from a name and the same colour made from a hex
        /// string both match, which Color's own equality tells apart.
        /// </summary>
        private static List<KeyValuePair<HXLD, Color>> Shown(Control window, Color color) =>
            ((HWindowControl)window).HalconWindow.shown.FindAll(s => s.Value.ToArgb() == color.ToArgb());

        [Fact]
        public void AddToolLinksTheImageAndSizesTheRoiFromIt()
        {
            FindEllipse tool = AddTool(Picture());
            Assert.Equal("椭圆测量1", UI_Tool.M_instance.toolList.Items[0]);
            Assert.Equal("图像", tool.Linkstring);
            // values holds boxed doubles, which Cast<double> unboxes for the comparison. The
            // second call starts again with no picture and expects other ROI sizes.
            Assert.Equal(new double[] { 150, 200, 0, 100, 80 }, tool.L_regions[0].getModelData().values.Cast<double>());
            Assert.Equal(new double[] { 400, 200, 0, 200, 100 }, AddTool().L_regions[0].getModelData().values.Cast<double>());
        }

        [Fact]
        public void EditorShowsTheToolsParameters()
        {
            FindEllipse tool = AddTool(Picture());
            tool.minScore = 0.5;
            tool.threshold = 20;
            tool.polarity = "negative";
            tool.edgeSelect = "first";
            tool.ignoreNum = 2;
            UI_Tool.M_instance.EditTool();
            UI_FindElipse editor = UI_FindElipse.Instance;
            Assert.True(editor.Visible);
            Assert.Equal(0.5, editor.tbx_minScore.Value);
            Assert.Equal(20, editor.tbx_threshold.Value);
            Assert.Equal(0, editor.cbx_polarity.SelectedIndex);
            Assert.Equal(0, editor.cbx_edgeSelect.SelectedIndex);
            Assert.Equal(2, editor.tbx_ignoreNum.Value);
        }

        [Fact]
        public void EditorControlWritesTheToolAndPreviews()
        {
            FindEllipse tool = Edit(Picture());
            UI_FindElipse.Instance.tbx_caliperNum.Value = 12;
            Assert.Equal(12, tool.cliperNum);
            // Setting the control's Value alone is expected to update the tool and redraw one blue
            // overlay holding 12 lines, one for each of the 12 calipers set.
            Assert.Equal(12, Shown(UI_FindElipse.Instance.hWindow_Final1, Color.Blue).Single().Key.lines.Count);
            Assert.Single(Shown(UI_FindElipse.Instance.hWindow_Final1, Color.Green));

            // Half the calipers miss an ellipse moved by 40 columns: the preview keeps the tool's 卡尺分数.
            Solution.jobs[0].SetOutPut("图像", DataType.HImage.ToString(), new HImage(Picture(0, 40)));
            // GetImage is called after the output is replaced, so the preview uses the picture
            // whose ellipse spans columns 148 to 338, while the ROI stays where the first picture
            // put it.
            tool.GetImage();
            UI_FindElipse.Instance.tbx_caliperNum.Value = 30;
            Assert.NotEmpty(Shown(UI_FindElipse.Instance.hWindow_Final1, Color.Green).Single().Key.lines);
        }

        [Fact]
        public void RunFromTheEditorMeasuresAndPublishes()
        {
            FindEllipse tool = Edit(Picture());
            Click(UI_FindElipse.Instance, "运行");
            UI_FindElipse editor = UI_FindElipse.Instance;
            // Row 152, column 203, angle 0, radius 95 along columns and 76 along rows, each within
            // ±1 pixel.
            double[] expected = { 152, 203, 0, 95, 76 };
            string[] values = { editor.cNumeric_centerX.Value, editor.cNumeric_centerY.Value, editor.cNumeric_angle.Value, editor.cNumeric_length1.Value, editor.cNumeric_length2.Value };
            for (int i = 0; i < 5; i++) Assert.InRange(double.Parse(values[i]), expected[i] - 1, expected[i] + 1);
            // The field named X holds the row and the one named Y the column: 圆心X is compared with
            // the row value and Q_COL with the column value.
            Assert.Equal(double.Parse(values[0]), (double)Output("椭圆测量1.圆心X"));
            Assert.Equal(true, Output("椭圆测量1.模块运行状态"));
            Assert.Equal(double.Parse(values[1]), Solution.jobs[0].ResultsDic["椭圆测量1"].Single().Q_COL);
            Assert.Equal(30, ((List<HXLD>)Output("椭圆测量1.卡尺点"))[0].lines.Count);
            Assert.Single(((List<HXLD>)Output("椭圆测量1.结果椭圆心"))[0].lines);
            Assert.False(tool.Runtool);

            // A run that fits nothing keeps no values of the run before.
            tool.L_regions[0].col += 400;
            // The ROI's column goes from 200 to 600, so it spans columns 500 to 700, wholly right
            // of the ellipse's edge at 298; ExeModule still returns true.
            Assert.True(tool.ExeModule());
            Assert.Empty(tool.circleresult);
        }

        [Fact]
        public void IgnoredPointsAreTheStrayEdgesDrawnRed()
        {
            // The ellipse spans columns 108 to 298 on row 150, and the dots cover 308–316 and
            // 90–98, 10 columns past each end of the long axis.
            FindEllipse tool = Edit(Picture(0, 0, new Point(150, 312), new Point(150, 94)));
            tool.ignoreNum = 3;
            Click(UI_FindElipse.Instance, "运行");
            List<double[]> red = Shown(UI_FindElipse.Instance.hWindow_Final1, Color.Red).Single().Key.lines;
            Assert.Equal(3, red.Count);
            // Indices 4 and 5 are a row and a column of each cross, expected within 3 pixels of a
            // dot's outer edge (column 316 or 90).
            Assert.Contains(red, cross => Math.Abs(cross[4] - 150) < 3 && Math.Abs(cross[5] - 316) < 3);
            Assert.Contains(red, cross => Math.Abs(cross[4] - 150) < 3 && Math.Abs(cross[5] - 90) < 3);
            // The first fit and the refit of the kept points.
            Assert.Equal(2, Shown(UI_FindElipse.Instance.hWindow_Final1, Color.Green).Count(s => s.Key.lines[0].Length > 100));

            // 迭代次数 bounds the robust fit's samples: the first one holds a stray edge.
            tool.ignoreNum = 0;
            // With ignoreNum 0 the dots' edges stay among the points, so one sample is expected to
            // miss radius 95 while 50 samples find it.
            tool.iterations = 1;
            Assert.True(tool.ExeModule());
            Assert.NotInRange(tool.circleresult[3], 94, 96);
            tool.iterations = 50;
            Assert.True(tool.ExeModule());
            Assert.InRange(tool.circleresult[3], 94, 96);
        }

        [Fact]
        public void EdgesUnderThePaintedMaskAreNotMeasured()
        {
            FindEllipse tool = Edit(Picture());
            tool.minScore = 0.95;
            Assert.True(tool.ExeModule());
            Assert.Single(tool.circleCenter);
            HWindow_Final window = UI_FindElipse.Instance.hWindow_Final1;
            // A stroke along row 150 covers the calipers at both ends of the ellipse's long axis.
            window.BeginInvoke(new Action(() =>
            {
                // The stroke is queued with BeginInvoke because the click below blocks in SetROI,
                // which runs DoEvents until a left-button release. Image row 150 is 150×Zoom
                // screen pixels.
                int y = (int)(150 * window.Zoom);
                Mouse(window, "OnMouseDown", 0, y);
                // Each 4-pixel step adds a brush disk of radius 10 image pixels, so the disks join
                // into one band while 4/Zoom stays under 20.
                for (int x = 0; x < window.Width; x += 4) Mouse(window, "OnMouseMove", x, y);
                Mouse(window, "OnMouseUp", window.Width, y);
            }));
            Click(UI_FindElipse.Instance, "绘制掩膜");
            Assert.True(tool.final_region.IsInitialized());
            Assert.True(tool.ExeModule());
            // With both long-axis ends masked, the run at minimum score 0.95 is expected to find
            // no centre.
            Assert.Empty(tool.circleCenter);

            // A mask along the whole left border moves nothing.
            tool.final_region = new HRegion();
            // The mask covers only columns 0 to 9, about 100 columns left of the ellipse's edge at
            // 108.
            tool.final_region.GenRectangle1(0, 0, 600, 9);
            Assert.True(tool.ExeModule());
            Assert.InRange(tool.circleresult[1], 202, 204);
        }

        private static void Mouse(Control control, string name, int x, int y)
        {
            // Invoke on the base method dispatches to HWindow_Final's override and passes a
            // left-button event at client coordinates (x, y).
            typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReferencePoseMovesTheRoiByItsOffset(bool singlePose)
        {
            FindEllipse tool = AddTool(Picture(), "100", "100", "0");
            Cthread job = Solution.jobs[0];
            Func<double, double, object> pose = (row, col) =>
            {
                XYU p = new XYU();
                p.Point.X = row;
                p.Point.Y = col;
                // The pose's X is the row and Y the column; it is published alone or in a list, so
                // the test covers both shapes of the 位姿 output.
                return singlePose ? p : (object)new List<XYU> { p };
            };
            job.SetOutPut("位姿", DataType.XYU.ToString(), pose(100, 100));
            tool.Linkstring0 = "位姿";
            tool.GetImage();
            tool.SetTemplate();
            job.SetOutPut("图像", DataType.HImage.ToString(), new HImage(Picture(40, 60)));
            // The picture and the pose both move by 40 rows and 60 columns from the template at
            // (100, 100), so the centre is expected at 152+40 = 192 and 203+60 = 263.
            job.SetOutPut("位姿", DataType.XYU.ToString(), pose(140, 160));
            Assert.True(tool.ExeModule());
            Assert.InRange(tool.circleresult[0], 191, 193);
            Assert.InRange(tool.circleresult[1], 262, 264);
        }

        [Fact]
        public void RunningTheJobDrawsInTheMainWindow()
        {
            AddTool(Picture());
            UI_Tool.M_instance.RunJob();
            Assert.InRange((double)Output("椭圆测量1.圆心Y"), 202, 204);
            Assert.NotNull(UI_Tool.M_instance.WindowHandle.image);
            Assert.Equal(2, Shown(UI_Tool.M_instance.hwc_imageWindow, Color.Green).Count);
        }

        [Fact]
        public void SavedToolsOpenAndMeasureAsBefore()
        {
            string picture = Picture(), file = Path.Combine(folder, Guid.NewGuid() + ".tools");
            FindEllipse tool = AddTool(picture, "100", "100", "0");
            // ROI row 150 becomes 153. The mask disk of radius 12 sits on the ellipse's right edge
            // at column 298.
            tool.L_regions[0].row += 3;
            tool.threshold = 60;
            tool.edgeSelect = "last";
            tool.final_region.GenEllipse(152, 298, 0, 12, 12);
            tool.Linkstring0 = "位姿";
            tool.GetImage();
            tool.SetTemplate();
            Assert.True(tool.ExeModule());
            List<double> before = tool.circleresult.ToList();
            Solution.SaveTools(Solution.jobs[0], file);

            Program.Start(new[] { picture, "100", "100", "0" });
            Solution.OpenTools(Solution.jobs[0], file);
            FindEllipse opened = (FindEllipse)Solution.jobs[0].tools.Single();
            // getModelData()[0] is an HTuple that converts to double, so 153 − 150 gives 3.
            Assert.Equal(new[] { 60, 3.0 }, new[] { opened.threshold, opened.L_regions[0].getModelData()[0] - 150 });
            Assert.True(opened.final_region.Contains(152, 298));
            Assert.True(opened.ExeModule());
            Assert.Equal(before, opened.circleresult);
        }

        [Fact]
        public void MissingInputsAreReported()
        {
            FindEllipse tool = AddTool();
            Assert.False(tool.ExeModule());
            Assert.Contains("无图像输入", UI_Out.M_instance.Text);

            tool.Linkstring0 = "不存在";
            tool.GetImage();
            // Linking a name that has no output is expected to clear the link to null and report
            // it.
            Assert.Null(tool.Linkstring0);
            Assert.Contains("链接模块不存在", UI_Out.M_instance.Text);
        }
    }
}
