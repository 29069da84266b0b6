/*
 * Builds the editor window for an ellipse tool in code; each editable control writes one field of
 * the FindEllipse held in tool. Parameter boxes, combo boxes and check boxes report through Edit,
 * which writes the field and then calls the tool's ShowContour(true) to preview it. The two link
 * boxes go through Link, which writes the link string and calls GetImage instead. Every handler
 * and button does nothing while tool is null, so UI_Tool.EditTool must assign a tool first. The
 * form stores itself in the static Instance, and a user close only hides it, so later edits reuse
 * the same instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Kintai.VisionCore;
using ViewWindow.Model;

namespace ZenviNo.UI
{
    /// <summary>
    /// The editor of an ellipse-measurement tool: its links, parameters, ROI and mask, with a live
    /// preview, and its run with the results.
    /// </summary>
    public class UI_FindElipse : Form
    {
        /// <summary>
        /// Set by the constructor, so the most recently built editor wins; Program.Start builds one
        /// only when this is null, and UI_Tool.EditTool reads it.
        /// </summary>
        public static UI_FindElipse Instance;
        public List<ROI> regions;
        /// <summary>
        /// Null until UI_Tool.EditTool assigns it; Edit, Link and the buttons check for null before
        /// using it.
        /// </summary>
        internal FindEllipse tool;
        /// <summary>
        /// With two columns the panel fills left to right, so each label and control pair that Add
        /// appends takes one row.
        /// </summary>
        private readonly TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Left, Width = 260, ColumnCount = 2, AutoScroll = true };
        public HWindow_Final hWindow_Final1 = new HWindow_Final { Dock = DockStyle.Fill };
        public LinkControl linkControl_image = new LinkControl { DataType = DataType.HImage };
        public LinkControl linkControl_pose = new LinkControl { DataType = DataType.XYU };
        public ComboBox cbx_polarity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        public ComboBox cbx_edgeSelect = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        public DoubleUpDown tbx_minScore, tbx_ringRadiusLength, tbx_threshold, tbx_caliperNum, tbx_caliperWidth, tbx_iterations, tbx_ignoreNum;
        public CheckBox ckb_displayCaliper, ckb_displayFeature, ckb_displayCircle, ckb_displayCircleCenter;
        public CNumeric cNumeric_centerX, cNumeric_centerY, cNumeric_angle, cNumeric_length1, cNumeric_length2;

        public UI_FindElipse()
        {
            Instance = this;
            this.Text = "椭圆测量";
            this.Size = new Size(1000, 760);
            // The Fill window is added before the Left panel so that it is docked last and takes
            // only the space the panel leaves.
            this.Controls.Add(this.hWindow_Final1);
            this.Controls.Add(this.panel);
            // SelectionChangeCommitted is raised only when the user picks an item, not when code
            // sets Text as EditTool does, so opening a tool does not rewrite its links.
            this.Add("输入图像", this.linkControl_image).SelectionChangeCommitted += (s, e) => this.Link(t => t.Linkstring = (string)this.linkControl_image.SelectedItem);
            this.Add("参考位姿", this.linkControl_pose).SelectionChangeCommitted += (s, e) => this.Link(t => t.Linkstring0 = (string)this.linkControl_pose.SelectedItem);
            this.cbx_polarity.Items.AddRange(new object[] { "negative", "positive" });
            // Index 0 gives "negative" and any other index gives "positive", including -1 when the
            // selection is cleared.
            this.Add("极性", this.cbx_polarity).SelectedIndexChanged += (s, e) => this.Edit(t => t.polarity = this.cbx_polarity.SelectedIndex == 0 ? "negative" : "positive");
            this.cbx_edgeSelect.Items.AddRange(new object[] { "first", "last", "all" });
            this.Add("边缘选择", this.cbx_edgeSelect).SelectedIndexChanged += (s, e) => this.Edit(t => t.edgeSelect = (string)this.cbx_edgeSelect.SelectedItem);
            // Maximum 1 with two decimals, so scores step by 0.05 from the NumericUpDown default
            // minimum of 0 (for example 0.70 to 0.75). The integer boxes below step by 1, and
            // their (int) casts lose nothing because they carry no decimals.
            this.tbx_minScore = this.Number("卡尺分数", 1, 2, (t, v) => t.minScore = v);
            this.tbx_ringRadiusLength = this.Number("长度1", 1000, 0, (t, v) => t.ringRadiusLength = (int)v);
            this.tbx_threshold = this.Number("对比度", 255, 0, (t, v) => t.threshold = (int)v);
            this.tbx_caliperNum = this.Number("卡尺数量", 1000, 0, (t, v) => t.cliperNum = (int)v);
            this.tbx_caliperWidth = this.Number("长度2", 1000, 0, (t, v) => t.caliperWidth = (int)v);
            this.tbx_iterations = this.Number("迭代次数", 100000, 0, (t, v) => t.iterations = (int)v);
            this.tbx_ignoreNum = this.Number("忽略点数", 1000, 0, (t, v) => t.ignoreNum = (int)v);
            // Like the other change events, CheckedChanged also fires when code sets the box, so
            // loading values into these controls writes each value back and redraws once per
            // change.
            this.ckb_displayCaliper = this.Check("显示卡尺", (t, v) => t.displayCaliper = v);
            this.ckb_displayFeature = this.Check("显示边缘点", (t, v) => t.displayFeature = v);
            this.ckb_displayCircle = this.Check("显示椭圆", (t, v) => t.displayCircle = v);
            this.ckb_displayCircleCenter = this.Check("显示圆心", (t, v) => t.displayCircleCenter = v);
            // Runtool is true only for the length of this call; Cthread.Run calls ExeModule
            // without setting it, so only runs from this button see it true.
            this.AddButton("运行", () =>
            {
                this.tool.Runtool = true;
                this.tool.ExeModule();
                this.tool.Runtool = false;
            });
            // The contour is redrawn right after the mask is drawn.
            this.AddButton("绘制掩膜", () =>
            {
                this.tool.DrawMask();
                this.tool.ShowContour(true);
            });
            this.AddButton("设为模板", () => this.tool.SetTemplate());
            this.cNumeric_centerX = this.Add("圆心X", new CNumeric());
            this.cNumeric_centerY = this.Add("圆心Y", new CNumeric());
            this.cNumeric_angle = this.Add("角度", new CNumeric());
            this.cNumeric_length1 = this.Add("长度1", new CNumeric());
            this.cNumeric_length2 = this.Add("长度2", new CNumeric());
            this.Add("", new Label());
            // The write does nothing, so a mouse release in the image window, with a tool
            // attached, only repeats the ShowContour(true) preview.
            this.hWindow_Final1.MouseUp += (s, e) => this.Edit(t => { });
        }

        /// <summary>
        /// Returns the control with its own type, so callers can attach events or keep the field in
        /// one expression.
        /// </summary>
        private T Add<T>(string label, T control) where T : Control
        {
            this.panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            this.panel.Controls.Add(control);
            return control;
        }

        /// <summary>Writes a field of the tool being edited and previews it.</summary>
        private void Edit(Action<FindEllipse> write)
        {
            if (this.tool == null) return;
            write(this.tool);
            this.tool.ShowContour(true);
        }

        /// <summary>
        /// After a link changes, GetImage is called in place of the preview that Edit would run.
        /// </summary>
        private void Link(Action<FindEllipse> write)
        {
            if (this.tool == null) return;
            write(this.tool);
            this.tool.GetImage();
        }

        /// <summary>
        /// The Value read in the handler is the double from DoubleUpDown; the minimum stays at
        /// NumericUpDown's default of 0, so negative values cannot be entered.
        /// </summary>
        private DoubleUpDown Number(string label, double maximum, int decimals, Action<FindEllipse, double> write)
        {
            DoubleUpDown box = new DoubleUpDown { Maximum = (decimal)maximum, DecimalPlaces = decimals, Increment = decimals == 0 ? 1 : 0.05m };
            box.ValueChanged += (s, e) => this.Edit(t => write(t, box.Value));
            return this.Add(label, box);
        }

        /// <summary>
        /// The checkbox carries its own text, so its label cell is left empty.
        /// </summary>
        private CheckBox Check(string text, Action<FindEllipse, bool> write)
        {
            CheckBox box = new CheckBox { Text = text, AutoSize = true };
            box.CheckedChanged += (s, e) => this.Edit(t => write(t, box.Checked));
            return this.Add("", box);
        }

        private void AddButton(string text, Action click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) =>
            {
                // Clicks with no tool attached are ignored.
                if (this.tool != null) click();
            };
            this.Add("", button);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close by the user is cancelled and turned into Hide; other reasons, such as
            // the application exiting, let the form close.
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            this.Hide();
        }
    }

    /// <summary>A numeric box whose value is a double.</summary>
    public class DoubleUpDown : NumericUpDown
    {
        /// <summary>
        /// Because this hides NumericUpDown.Value with new, only code holding a DoubleUpDown
        /// reference gets the double; a NumericUpDown reference still gets the decimal.
        /// </summary>
        public new double Value
        {
            get { return (double)base.Value; }
            // base.Value throws ArgumentOutOfRangeException for values outside Minimum to Maximum,
            // so a value set from code must already be in range.
            set { base.Value = (decimal)value; }
        }

        /// <summary>A typed value counts once the box is left, as after Enter.</summary>
        protected override void OnLeave(EventArgs e)
        {
            // Commits the typed text into Value, where NumericUpDown clamps it to the range and
            // raises ValueChanged, so the tool receives the value before focus moves on.
            this.ValidateEditText();
            base.OnLeave(e);
        }
    }

    /// <summary>A box that shows a result.</summary>
    public class CNumeric : TextBox
    {
        public CNumeric()
        {
            this.ReadOnly = true;
        }

        public string Value
        {
            get { return this.Text; }
            set { this.Text = value; }
        }
    }

    /// <summary>A link to an output of the selected job: it lists the outputs of its DataType.</summary>
    public class LinkControl : ComboBox
    {
        public DataType DataType;

        /// <summary>
        /// Rebuilds the list each time it opens, from the job selected in the main window's tree,
        /// so that window must exist with a node selected. For example, with the outputs
        /// Program.Start creates, the image box lists "图像" and the pose box lists "位姿", together
        /// with any tool outputs of the same type.
        /// </summary>
        protected override void OnDropDown(EventArgs e)
        {
            this.Items.Clear();
            foreach (OutPutParam output in Cthread.FindJobByName(UI_Tool.M_instance.jobView.SelectedNode.Text).outputs)
            {
                // The output's type string is compared with the enum's name, the same string that
                // SetOutPut callers store.
                if (output.Type == this.DataType.ToString()) this.Items.Add(output.Name);
            }
            base.OnDropDown(e);
        }
    }
}
