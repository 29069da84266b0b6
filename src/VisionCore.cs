/*
 * Keeps the jobs in the static Solution.jobs, each a Cthread holding its tools in run order and a
 * list of named, typed outputs. Tools find their job by name each time, and publish outputs there
 * as "ModuleName.name". Run calls ExeModule on each tool in list order. Save and open write and
 * read a job's whole tool list with BinaryFormatter; opening reassigns jobName because saved tools
 * keep the name of the job they came from. The ToolBase constructor reads the main window's
 * selected job, so tools can be created only after that window exists with a job selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using QT.Raltazo.Vision.VisionCommon;
using ZenviNo.UI;

namespace Kintai.VisionCore
{
    /// <summary>
    /// A tool of a job: its unique name, its job, and the outputs that it publishes there.
    /// </summary>
    [Serializable]
    public abstract class ToolBase
    {
        public string jobName;
        public ModuleParam ModuleParam = new ModuleParam();
        public bool Runtool;
        public bool Operatoolrun;

        protected ToolBase()
        {
            // The tool belongs to whatever job is selected in the main window when it is
            // constructed.
            this.jobName = UI_Tool.M_instance.jobView.SelectedNode.Text;
            // Every concrete tool type needs a DisplayName attribute; GetCustomAttribute returns
            // null without one, and reading DisplayName then throws.
            string name = this.GetType().GetCustomAttribute<DisplayNameAttribute>().DisplayName;
            int number = 1;
            while (this.GetJob().tools.Exists(t => t.ModuleParam.ModuleName == name + number)) number++;
            this.ModuleParam.ModuleName = name + number;
            this.ModuleParam.tooltype = name;
        }

        public abstract bool ExeModule();

        public void AddOutPutParam(string name, string type, object value)
        {
            // Prefixes the module name, so tool X1 publishing "row" sets the job output "X1.row";
            // publishing again replaces that entry.
            this.GetJob().SetOutPut(this.ModuleParam.ModuleName + "." + name, type, value);
        }

        /// <summary>
        /// Null when no job has this tool's jobName.
        /// </summary>
        public Cthread GetJob() => Cthread.FindJobByName(this.jobName);

        public UI_Tool GetImageWindowControl() => UI_Tool.M_instance;
    }

    [Serializable]
    public class ModuleParam
    {
        public string ModuleName;
        public int ProjectID;
        public string tooltype;
    }

    public enum DataType
    {
        HImage,
        XYU,
        HXLD,
        double0,
        Bool
    }

    public class OutPutParam
    {
        public string Name;
        public string Type;
        public object Value;
    }

    /// <summary>
    /// A job: its tools, the outputs of the job and of its tools, and the tools' results.
    /// </summary>
    public class Cthread
    {
        public string jobName;
        public List<ToolBase> tools = new List<ToolBase>();
        public List<OutPutParam> outputs = new List<OutPutParam>();
        public Dictionary<string, List<CommonResult>> ResultsDic = new Dictionary<string, List<CommonResult>>();

        public Cthread(string jobName)
        {
            this.jobName = jobName;
        }

        public static Cthread FindJobByName(string name) => Solution.jobs.Find(j => j.jobName == name);

        /// <summary>The name of the job's first image output, or null.</summary>
        public string GetFirstImageName() => this.outputs.Find(o => o.Type == DataType.HImage.ToString())?.Name;

        /// <summary>
        /// The name and the type must both match, or the result is null.
        /// </summary>
        public object GetOutPutParamByName(string name, DataType type) => this.outputs.Find(o => o.Name == name && o.Type == type.ToString())?.Value;

        public void SetOutPut(string name, string type, object value)
        {
            // Matching is by name only, so setting an existing name replaces both its type and its
            // value, and each name appears once.
            OutPutParam output = this.outputs.Find(o => o.Name == name);
            if (output == null) this.outputs.Add(output = new OutPutParam { Name = name });
            output.Type = type;
            output.Value = value;
        }

        public void Run()
        {
            // The bool each ExeModule returns is not checked, and the loop continues with the next
            // tool.
            foreach (ToolBase tool in this.tools) tool.ExeModule();
        }
    }

    /// <summary>
    /// The jobs of the program, and the saving and opening of a job's tools.
    /// </summary>
    public static class Solution
    {
        /// <summary>
        /// Program.Start clears this and adds one job.
        /// </summary>
        public static List<Cthread> jobs = new List<Cthread>();
        /// <summary>True once the main window shows; tools then draw their results in it.</summary>
        public static bool mainFormShown;

        public static void SaveTools(Cthread job, string fileName)
        {
            using (FileStream stream = File.Create(fileName))
            {
                // File.Create overwrites an existing file. The whole tools graph is written, so
                // every object it reaches must be [Serializable].
                new BinaryFormatter().Serialize(stream, job.tools);
            }
        }

        /// <summary>Replaces the job's tools with the saved ones.</summary>
        public static void OpenTools(Cthread job, string fileName)
        {
            using (FileStream stream = File.OpenRead(fileName))
            {
                // The list is swapped only after deserialization succeeds, so a failed read leaves
                // the old tools in place.
                job.tools = (List<ToolBase>)new BinaryFormatter().Deserialize(stream);
            }
            // Points each tool at the job it was loaded into, so GetJob and AddOutPutParam reach
            // that job.
            foreach (ToolBase tool in job.tools) tool.jobName = job.jobName;
        }
    }
}

namespace QT.Raltazo.Vision.VisionCommon
{
    [Serializable]
    public class XY
    {
        public double X;
        public double Y;
    }

    [Serializable]
    public class XYU
    {
        public XY Point = new XY();
        public double U;
    }

    [Serializable]
    public class CommonResult
    {
        public int ProjectId;
        public string Tooltype;
        public double Q_ROW;
        public double Q_COL;
        public double Q_Angle;
    }
}

namespace Utility
{
    public static class Log
    {
        public static void SaveError(Exception e)
        {
            // Each call appends the local time and the exception's ToString, which includes the
            // stack trace, to error.log beside the program.
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log"), DateTime.Now + " " + e + Environment.NewLine);
        }
    }
}
