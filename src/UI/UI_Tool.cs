/*
 * Builds the main window in code, with a job tree, the selected job's tool list, an image window,
 * the shared output box and a row of buttons. The constructor needs UI_Out.M_instance to exist
 * already, and it reads Solution.jobs once to fill the tree. Each action resolves the selected
 * node's text to a job by name through the Job property, so nearly everything needs a selected
 * node. Selecting a job lists its tools and shows its first image; editing hands the chosen tool
 * to the single UI_FindElipse instance, and saving and opening go through Solution.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using HalconDotNet;
using Kintai.VisionCore;
using ViewWindow.Model;

namespace ZenviNo.UI
{
    /// <summary>
    /// The main window: the job tree, the selected job's tools, the image window and the output.
    /// </summary>
    public class UI_Tool : Form
    {
        /// <summary>
        /// Set by the constructor; the ToolBase constructor and LinkControl read the selected job
        /// through it.
        /// </summary>
        public static UI_Tool M_instance;
        /// <summary>
        /// HideSelection is off, so the chosen job stays highlighted while focus is in the tool
        /// list.
        /// </summary>
        public TreeView jobView = new TreeView { Dock = DockStyle.Left, Width = 120, HideSelection = false };
        /// <summary>
        /// ListTools fills this in the order of Job.tools, so a list index is also an index into
        /// that list, as EditTool relies on.
        /// </summary>
        internal ListBox toolList = new ListBox { Dock = DockStyle.Left, Width = 160 };
        public HWindow_Final hwc_imageWindow = new HWindow_Final { Dock = DockStyle.Fill };

        public UI_Tool()
        {
            M_instance = this;
            this.Text = "ZenviNo";
            this.Size = new Size(1100, 760);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
            this.AddButton(buttons, "添加椭圆测量", this.AddTool);
            this.AddButton(buttons, "编辑", this.EditTool);
            this.AddButton(buttons, "运行", this.RunJob);
            this.AddButton(buttons, "保存", () => this.Choose(new SaveFileDialog(), file => Solution.SaveTools(this.Job, file)));
            this.AddButton(buttons, "打开", () => this.Choose(new OpenFileDialog(), file =>
            {
                // OpenTools replaces the job's tool list, so the list box is refilled from it.
                Solution.OpenTools(this.Job, file);
                this.ListTools();
            }));
            // The constructor fails here unless a UI_Out has been built first.
            UI_Out.M_instance.Dock = DockStyle.Bottom;
            UI_Out.M_instance.Height = 120;
            // Docking runs from the last control to the first: buttons go to the top, output to
            // the bottom, jobView to the far left, toolList to its right, and the image window
            // fills the rest.
            this.Controls.AddRange(new Control[] { this.hwc_imageWindow, this.toolList, this.jobView, UI_Out.M_instance, buttons });
            foreach (Cthread job in Solution.jobs) this.jobView.Nodes.Add(job.jobName);
            // Program.Start sets SelectedNode after construction, which raises this event and
            // fills the tool list and image for the first job.
            this.jobView.AfterSelect += (s, e) =>
            {
                this.ListTools();
                this.ShowImage();
            };
            this.toolList.DoubleClick += (s, e) => this.EditTool();
        }

        public HWindow WindowHandle => this.hwc_imageWindow.getHWindowControl().HalconWindow;

        /// <summary>
        /// Looked up by name on every use, and the first job with that name is returned.
        /// </summary>
        private Cthread Job => Cthread.FindJobByName(this.jobView.SelectedNode.Text);

        private void AddButton(Control parent, string text, Action click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => click();
            parent.Controls.Add(button);
        }

        private void Choose(FileDialog dialog, Action<string> use)
        {
            dialog.Filter = "工具|*.tools";
            // A cancelled dialog does nothing; the dialog is disposed either way.
            if (dialog.ShowDialog(this) == DialogResult.OK) use(dialog.FileName);
            dialog.Dispose();
        }

        private void ListTools()
        {
            this.toolList.Items.Clear();
            foreach (ToolBase tool in this.Job.tools) this.toolList.Items.Add(tool.ModuleParam.ModuleName);
        }

        /// <summary>
        /// Constructing the FindEllipse reads the selected job and numbers the tool there, then the
        /// new last entry is selected.
        /// </summary>
        internal void AddTool()
        {
            this.Job.tools.Add(new FindEllipse());
            this.ListTools();
            this.toolList.SelectedIndex = this.toolList.Items.Count - 1;
        }

        /// <summary>Opens the editor on the chosen tool.</summary>
        internal void EditTool()
        {
            // SelectedIndex is -1 when nothing is chosen.
            if (this.toolList.SelectedIndex < 0) return;
            FindEllipse tool = (FindEllipse)this.Job.tools[this.toolList.SelectedIndex];
            UI_FindElipse editor = UI_FindElipse.Instance;
            // The tool is attached before Text is set and the form is shown, so any handlers that
            // fire later act on this tool.
            editor.tool = tool;
            editor.linkControl_image.Text = tool.Linkstring;
            editor.linkControl_pose.Text = tool.Linkstring0;
            editor.Show();
            tool.GetImage();
            tool.LoadForm();
        }

        private void ShowImage()
        {
            Cthread job = this.Job;
            // With no image output the name is null and no output matches; a non-image value gives
            // null through the as cast; in both cases the window is left unchanged.
            HImage image = job.GetOutPutParamByName(job.GetFirstImageName(), DataType.HImage) as HImage;
            if (image != null) this.hwc_imageWindow.HobjectToHimage(image);
        }

        /// <summary>Shows the job's image, then runs each of its tools.</summary>
        internal void RunJob()
        {
            this.ShowImage();
            this.Job.Run();
        }
    }

    /// <summary>
    /// The output panel: coloured lines of messages.
    /// </summary>
    public class UI_Out : RichTextBox
    {
        public static UI_Out M_instance;

        public UI_Out()
        {
            M_instance = this;
            this.ReadOnly = true;
        }

        public void Output(string message, Color color)
        {
            int start = this.TextLength;
            // Each message becomes one line prefixed with the time in HH:mm:ss form; the appended
            // range is then selected and coloured, and it stays selected.
            this.AppendText(DateTime.Now.ToString("HH:mm:ss ") + message + "\n");
            this.Select(start, this.TextLength - start);
            this.SelectionColor = color;
        }

        public void OutputMsg(string message, Color color) => this.Output(message, color);
    }
}
