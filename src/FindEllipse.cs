/*
 * Fits an ellipse in a linked image with a HALCON metrology model, and draws and publishes the
 * result as a pipeline tool. The model is built from the first ellipse ROI the user drew. When a
 * linked pose is present, that ROI's centre is first moved by the rigid shift from templatePose to
 * point1. GetImage pulls the image and the optional pose from the owning job's outputs. LoadForm
 * and ShowContour drive the settings panel's preview, and ExeModule runs the measurement, draws
 * overlays and publishes centre, angle, radii, contours and run status. An optional mask region is
 * cut out of the image domain first. A nonzero ignoreNum drops the edge points farthest from the
 * fit and refits the rest.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using System.Windows.Forms;
using HalconDotNet;
using Kintai.VisionCore;
using QT.Raltazo.Vision.VisionCommon;
using ZenviNo.UI;
using Utility;
using ViewWindow.Model;

namespace ZenviNo
{
    /// <summary>
    /// 算法工具
    /// </summary>
    [Serializable]
    [Category("检测识别")]
    [DisplayName("椭圆测量")]
    public class FindEllipse : ToolBase
    {
        /// <summary>
        /// Job this tool runs in. GetImage resolves it lazily through GetJob and then uses it to
        /// read linked outputs; ExeModule stores results in its ResultsDic. Not serialized, so it
        /// is resolved again after loading.
        /// </summary>
        [NonSerialized]
        private Cthread unitCell;
        /// <summary>
        /// Current input image, replaced on every GetImage call. Not serialized, so it stays null
        /// until GetImage has run; ShowContour and ExeModule both stop early on null.
        /// </summary>
        [NonSerialized]
        private HImage Image;
        /// <summary>
        /// Like final_region, set to null before serialization when it holds no region.
        /// </summary>
        internal HRegion brush_region = new HRegion();
        /// <summary>
        /// Mask drawn by DrawMask. When it is initialized, the measuring code subtracts it from a
        /// full-image rectangle and reduces the image domain to what remains, so edges under the
        /// mask are not found.
        /// </summary>
        internal HRegion final_region = new HRegion();
        /// <summary>
        /// ROI list shared with the panel's view window. Only element 0 is read, and only
        /// model-data indices 0, 1, 3 and 4 are used, as row, column, radius1 and radius2.
        /// </summary>
        internal List<ROI> L_regions = new List<ROI>();
        public bool drawMode = false;
        /// <summary>
        /// Expected ellipse for the current run, one list per parameter. ShowContour and ExeModule
        /// clear and refill these lists, and the model is always built from index 0.
        /// </summary>
        internal List<HTuple> newExpecCircleRow = new List<HTuple>();
        internal List<HTuple> newExpectCircleCol = new List<HTuple>();
        internal List<HTuple> newExpectCircleRadius1 = new List<HTuple>();
        internal List<HTuple> newExpectCircleRadius2 = new List<HTuple>();
        internal List<HTuple> newExpectPhi = new List<HTuple>();
        [NonSerialized]
        internal HXLDCont contours;
        /// <summary>
        /// Name of the linked image output. The constructor sets it to the first image name of the
        /// selected job.
        /// </summary>
        internal string Linkstring = null;
        /// <summary>
        /// Name of the linked pose output. Null means no pose correction; GetImage resets it to
        /// null when the named output cannot be found.
        /// </summary>
        internal string Linkstring0 = null;
        /// <summary>
        /// Overlay switches. displayFeature and displayCircleCenter also decide whether the
        /// edge-point and centre outputs are published when ignoreNum is 0.
        /// </summary>
        internal bool displayCaliper = true;
        internal bool displayFeature = true;
        internal bool displayCircle = true;
        internal bool displayCircleCenter = true;
        /// <summary>
        /// One result object, reused and overwritten on every successful run, then stored as the
        /// single entry of ResultsList.
        /// </summary>
        CommonResult commonResult = new CommonResult();
        private List<CommonResult> ResultsList = new List<CommonResult>();
        /// <summary>
        /// HALCON measure_transition value. LoadForm shows "negative" as panel index 0 and any
        /// other value as index 1.
        /// </summary>
        internal string polarity = "positive";
        /// <summary>
        /// HALCON measure_select value. LoadForm maps "first", "last" and "all" to combo indices 0,
        /// 1 and 2.
        /// </summary>
        internal string edgeSelect = "all";
        /// <summary>
        /// Minimum fit score, passed as min_score; below it the metrology result is empty.
        /// </summary>
        internal double minScore = 0.1;
        /// <summary>
        /// Passed as max_num_iterations, capping the random-sampling iterations HALCON uses while
        /// fitting.
        /// </summary>
        internal int iterations = 50;
        /// <summary>
        /// Number of calipers placed around the ellipse (num_measures).
        /// </summary>
        internal int cliperNum = 30;
        /// <summary>
        /// Caliper half-length across the ellipse boundary (measure_length1). It is also passed as
        /// the initial length when the object is added.
        /// </summary>
        internal int ringRadiusLength = 30;
        /// <summary>
        /// Caliper half-width along the boundary (measure_length2).
        /// </summary>
        internal int caliperWidth = 5;
        /// <summary>
        /// Minimum edge amplitude (measure_threshold). It replaces the fixed 30 passed when the
        /// measure object is added.
        /// </summary>
        internal int threshold = 30;
        /// <summary>
        /// Centres found in the current run; ExeModule clears it at the start of every run.
        /// </summary>
        internal List<XY> circleCenter = new List<XY>();
        /// <summary>
        /// Row, column, phi, radius1 and radius2 of the last ellipse HALCON fitted. It holds five
        /// values or none, and its emptiness decides whether results are published.
        /// </summary>
        internal List<double> circleresult = new List<double>();
        /// <summary>
        /// Number of edge points, farthest from the fitted contour, that are dropped before
        /// refitting. 0 selects the plain path. A value larger than the number of edge points makes
        /// the array allocation throw, and the run then fails.
        /// </summary>
        internal int ignoreNum = 0;
        /// <summary>
        /// Poses read from the linked pose output. A nonzero Count is what turns on pose correction
        /// in LoadForm, ShowContour and ExeModule.
        /// </summary>
        internal List<XYU> L_result0 = new List<XYU>();
        /// <summary>
        /// Holds the pose when the linked output is a single XYU instead of a list.
        /// </summary>
        internal XYU L_result1 = new XYU();
        /// <summary>
        /// Current reference pose, copied from the first linked pose on every GetImage call.
        /// Point.X is used as the row and Point.Y as the column.
        /// </summary>
        internal XYU point1 = new XYU();
        [NonSerialized]
        object linkedImage = new object();
        [NonSerialized]
        object linkedPose = new object();
        /// <summary>
        /// Pose at which the ROI was drawn. Index 0 is always read as the source of the rigid shift
        /// toward point1.
        /// </summary>
        internal List<XYU> templatePose = new List<XYU>(); 

        /// <summary>
        /// A new tool links the selected job's first image and draws a default ellipse scaled to
        /// that image. For a 1600×1200 image the centre is at row 300, column 400, with radii 200
        /// and 160; with no image it uses fixed values.
        /// </summary>
        public FindEllipse()
        {
            // Requires a node to be selected in the tool panel's job tree, since its text names
            // the job.
            this.Linkstring = Cthread.FindJobByName(UI_Tool.M_instance.jobView.SelectedNode.Text).GetFirstImageName();
            UI_FindElipse.Instance.linkControl_image.Text = Linkstring;
            this.GetImage();
            if (this.Image != null)
            {
                HTuple width;
                HTuple height;
                this.Image.GetImageSize(out width, out height);
                UI_FindElipse.Instance.hWindow_Final1.viewWindow.genEllipse(height.D / 4, width.D / 4, 0, width.D / 8, width.D / 10, ref this.L_regions);
            }
            else
            {
                UI_FindElipse.Instance.hWindow_Final1.viewWindow.genEllipse(400, 200, 0, 200, 100, ref this.L_regions);
            }
            // Hands the panel this same list instance, so the ROI the user edits in the view is
            // the one this tool reads.
            UI_FindElipse.Instance.regions = this.L_regions;
            XYU point = new XYU();
            point.Point.X = 0;
            point.Point.Y = 0;
            // Seeds one template pose at row 0, column 0, so templatePose[0] exists before
            // SetTemplate or LoadForm first replaces it.
            this.templatePose.Add(point);
        }

        /// <summary>
        /// Refreshes the image and the optional reference pose from the job's outputs. It repaints
        /// the panel only when the panel is visible and this tool's job is the selected one. Any
        /// exception is caught and reported as a single red message.
        /// </summary>
        public void GetImage()
        {
            try
            {
                if (this.unitCell == null)
                {
                    // The job is looked up once and then reused.
                    this.unitCell = this.GetJob();
                }
                if (Linkstring != null)
                {
                    // The cast to HImage throws when the output has another type, and the outer
                    // catch then reports the failure.
                    this.linkedImage = this.unitCell.GetOutPutParamByName(Linkstring, UI_FindElipse.Instance.linkControl_image.DataType);
                    this.Image = (HImage)linkedImage;
                }
                if (Linkstring0 != null)
                {
                    this.linkedPose = this.unitCell.GetOutPutParamByName(Linkstring0, UI_FindElipse.Instance.linkControl_pose.DataType);
                    // A pose name that no longer resolves is unlinked. Later runs then skip pose
                    // correction instead of failing again.
                    if(linkedPose == null)
                    {
                        UI_Out.M_instance.Output("链接模块不存在",Color.Red);
                        Linkstring0 = null;
                        UI_FindElipse.Instance.linkControl_pose.Text = "";
                    }
                    else
                    {
                        try
                        {
                            // The linked output may be either a list of poses or a single pose; a
                            // failed list cast falls through to the catch below, which reads it as
                            // a list of one XYU. Only the first pose of a list is used.
                            this.L_result0 = (List<XYU>)linkedPose;
                            // An empty list leaves point1 unchanged, but L_result0.Count is then
                            // 0, so no correction uses it.
                            if (this.L_result0.Count > 0)
                            {
                                point1.Point.X = L_result0[0].Point.X;
                                point1.Point.Y = L_result0[0].Point.Y;
                                point1.U = L_result0[0].U;
                            }
                        }
                        catch
                        {
                            // If the value is neither a list nor an XYU, this cast throws too, and
                            // the outer catch reports the failure.
                            this.L_result1 = (XYU)linkedPose;
                            this.L_result0 = new List<XYU> { this.L_result1 };
                            point1.Point.X = this.L_result1.Point.X;
                            point1.Point.Y = this.L_result1.Point.Y;
                            point1.U = this.L_result1.U;
                        }
                    }
                }
                if (this.Image != null)
                {
                    if (UI_FindElipse.Instance.Visible && this.unitCell.jobName == Cthread.FindJobByName(UI_Tool.M_instance.jobView.SelectedNode.Text).jobName)
                    {
                       UI_FindElipse.Instance.hWindow_Final1.HobjectToHimage(this.Image);
                    }
                }
            }
            catch
            {
                UI_Out.M_instance.Output("获取对象失败", Color.Red);
            }
        }

        /// <summary>
        /// Takes the current reference pose as the template. Later poses then move the ROI only by
        /// how far they differ from this one. Without a linked pose the old template is kept.
        /// Fields are copied into a new XYU because GetImage keeps overwriting point1.
        /// </summary>
        internal void SetTemplate()
        {
            if(this.L_result0.Count != 0)
            {
                this.templatePose.Clear();
                XYU point = new XYU();
                point.Point.X = point1.Point.X;
                point.Point.Y = point1.Point.Y;
                point.U = point1.U;
                templatePose.Add(point);
            }
        }
        /// <summary>
        /// Fills the panel from the stored settings. When a pose is linked, the ROI is redrawn at
        /// its pose-shifted centre and the template is reset to the current pose. Exceptions are
        /// logged, not rethrown.
        /// </summary>
        internal void LoadForm()
        {
            try
            {
                HTuple hv_Row;
                HTuple hv_Column;
                HTuple hv_Radius1;
                HTuple hv_Radius2;
                if (this.L_result0.Count != 0)
                {
                    HTuple hv_HomMat2D = null;

                    // Builds the rigid transform from the template pose to the current one.
                    // Example: template (100, 200, angle 0) and current (110, 230, angle 0) give a
                    // shift of +10 rows and +30 columns, so an ROI centred at (300, 400) moves to
                    // (310, 430).
                    HOperatorSet.VectorAngleToRigid(templatePose[0].Point.X, templatePose[0].Point.Y, templatePose[0].U, point1.Point.X, point1.Point.Y, point1.U, out hv_HomMat2D);
                    HOperatorSet.AffineTransPixel(hv_HomMat2D, this.L_regions[0].getModelData()[0], this.L_regions[0].getModelData()[1], out hv_Row, out hv_Column);
                    // Only the centre goes through the transform; the radii are kept, and the
                    // ellipse is redrawn with the angle argument set to 0.
                    hv_Radius1 = this.L_regions[0].getModelData()[3].D;
                    hv_Radius2 = this.L_regions[0].getModelData()[4].D;
                }
                else
                {
                    hv_Row = this.L_regions[0].getModelData()[0];
                    hv_Column = this.L_regions[0].getModelData()[1];
                    hv_Radius1 = this.L_regions[0].getModelData()[3].D;
                    hv_Radius2 = this.L_regions[0].getModelData()[4].D;
                }
                if (this.Image != null)
                {
                    UI_FindElipse.Instance.hWindow_Final1.HobjectToHimage(this.Image);
                    // Both branches redraw the ROI; clearing first ensures the list then holds
                    // only the new ellipse.
                    if (this.L_regions.Count == 0)
                    {
                        UI_FindElipse.Instance.hWindow_Final1.viewWindow.genEllipse(hv_Row, hv_Column, 0, hv_Radius1, hv_Radius2, ref this.L_regions);
                        UI_FindElipse.Instance.regions = this.L_regions;
                    }
                    else
                    {
                        this.L_regions.Clear();
                        UI_FindElipse.Instance.hWindow_Final1.viewWindow.genEllipse(hv_Row, hv_Column, 0, hv_Radius1, hv_Radius2, ref this.L_regions);
                        UI_FindElipse.Instance.regions = this.L_regions;
                    }
                    // trans is false because the ROI has just been moved to the shifted place, and
                    // shifting it again would double the offset.
                    this.ShowContour(false,false);
                }
                // Same as SetTemplate: once the outline has been redrawn at its shifted place, the
                // current reference becomes the template so the shift is not applied twice.
                if(this.L_result0.Count != 0)
                {
                    this.templatePose.Clear();
                    XYU point = new XYU();
                    point.Point.X = point1.Point.X;
                    point.Point.Y = point1.Point.Y;
                    point.U = point1.U;
                    templatePose.Add(point);
                }

                // An unknown value leaves the combo box as it was.
                switch (this.edgeSelect)
                {
                    case "first":
                        UI_FindElipse.Instance.cbx_edgeSelect.SelectedIndex = 0;
                        break;
                    case "last":
                        UI_FindElipse.Instance.cbx_edgeSelect.SelectedIndex = 1;
                        break;
                    case "all":
                        UI_FindElipse.Instance.cbx_edgeSelect.SelectedIndex = 2;
                        break;
                }
                UI_FindElipse.Instance.tbx_minScore.Value = this.minScore;                  //卡尺分数
                UI_FindElipse.Instance.tbx_ringRadiusLength.Value = this.ringRadiusLength;    //长度1
                UI_FindElipse.Instance.tbx_threshold.Value = this.threshold;                  //对比度
                UI_FindElipse.Instance.tbx_caliperNum.Value = this.cliperNum;                 //卡尺数量
                if (this.polarity == "negative")
                {
                    UI_FindElipse.Instance.cbx_polarity.SelectedIndex = 0;                    //极性
                }
                else
                {
                    UI_FindElipse.Instance.cbx_polarity.SelectedIndex = 1;                    //极性
                }

                UI_FindElipse.Instance.ckb_displayCaliper.Checked = this.displayCaliper;      //显示卡尺
                UI_FindElipse.Instance.ckb_displayFeature.Checked = this.displayFeature;
                UI_FindElipse.Instance.ckb_displayCircle.Checked = this.displayCircle;
                UI_FindElipse.Instance.ckb_displayCircleCenter.Checked = this.displayCircleCenter;


                UI_FindElipse.Instance.tbx_caliperWidth.Value = this.caliperWidth;         //长度2
                UI_FindElipse.Instance.tbx_iterations.Value = this.iterations;               //迭代次数
                UI_FindElipse.Instance.tbx_ignoreNum.Value = this.ignoreNum;                  //忽略点数
            }
            catch(Exception e)
            {
                Log.SaveError(e);
            }
        }

        /// <summary>
        /// Preview for the settings panel. It builds a one-off metrology model from the ROI,
        /// measures the image (masked if a mask exists), and redraws the image with optional
        /// calipers, edge crosses and the fitted contour. Nothing is published, and exceptions are
        /// swallowed, so a failure just leaves the window as it was.
        /// </summary>
        internal void ShowContour(bool showROI,bool trans = true)
        {
            try
            {
                if (this.Image == null)
                {
                    return ;
                }


                if (this.L_result0.Count != 0)
                {
                    // trans true shifts the ROI centre by the pose, as ExeModule does; false
                    // measures at the ROI exactly as drawn.
                    if (trans)
                    {
                        this.newExpecCircleRow.Clear();
                        this.newExpectCircleCol.Clear();
                        this.newExpectCircleRadius1.Clear();
                        this.newExpectCircleRadius2.Clear();
                        HTuple hv_HomMat2D = null; HTuple hv_Qx = null; HTuple hv_Qy = null;

                        HOperatorSet.VectorAngleToRigid(templatePose[0].Point.X, templatePose[0].Point.Y, templatePose[0].U, point1.Point.X, point1.Point.Y, point1.U, out hv_HomMat2D);
                        HOperatorSet.AffineTransPixel(hv_HomMat2D, this.L_regions[0].getModelData()[0], this.L_regions[0].getModelData()[1], out hv_Qx, out hv_Qy);
                        newExpecCircleRow.Add(hv_Qx);
                        newExpectCircleCol.Add(hv_Qy);
                        newExpectCircleRadius1.Add(this.L_regions[0].getModelData()[3].D);
                        newExpectCircleRadius2.Add(this.L_regions[0].getModelData()[4].D);
                    }
                    else
                    {
                        this.newExpecCircleRow.Clear();
                        this.newExpectCircleCol.Clear();
                        this.newExpectCircleRadius1.Clear();
                        this.newExpectCircleRadius2.Clear();
                        newExpecCircleRow.Add(this.L_regions[0].getModelData()[0]);
                        newExpectCircleCol.Add(this.L_regions[0].getModelData()[1]);
                        newExpectCircleRadius1.Add(this.L_regions[0].getModelData()[3].D);
                        newExpectCircleRadius2.Add(this.L_regions[0].getModelData()[4].D);

                    }
                }
                else
                {
                    this.newExpecCircleRow.Clear();
                    this.newExpectCircleCol.Clear();
                    this.newExpectCircleRadius1.Clear();
                    this.newExpectCircleRadius2.Clear();
                    newExpecCircleRow.Add(this.L_regions[0].getModelData()[0]);
                    newExpectCircleCol.Add(this.L_regions[0].getModelData()[1]);
                    newExpectCircleRadius1.Add(this.L_regions[0].getModelData()[3].D);
                    newExpectCircleRadius2.Add(this.L_regions[0].getModelData()[4].D);
                }
                // A fresh model is created for each preview, so parameter changes take effect
                // without any cached state.
                HMetrologyModel hMetrologyModel = new HMetrologyModel();
                hMetrologyModel.CreateMetrologyModel();
                HTuple width;
                HTuple height;
                this.Image.GetImageSize(out width, out height);
                // HALCON takes width first, then height.
                hMetrologyModel.SetMetrologyModelImageSize(width[0], height[0]);

                // Arguments are centre, angle 0, the two radii, the caliper half-length and
                // half-width, smoothing sigma 1 and threshold 30; the settings below then override
                // them for every object.
                hMetrologyModel.AddMetrologyObjectEllipseMeasure(newExpecCircleRow[0], newExpectCircleCol[0], 0
                    , newExpectCircleRadius1[0], newExpectCircleRadius2[0], this.ringRadiusLength, this.caliperWidth, 1, 30, new HTuple(), new HTuple());

                hMetrologyModel.SetMetrologyObjectParam("all", "measure_transition", polarity);
                hMetrologyModel.SetMetrologyObjectParam("all", "max_num_iterations", iterations);
                hMetrologyModel.SetMetrologyObjectParam("all", "num_measures", cliperNum);//卡尺数量 N
                hMetrologyModel.SetMetrologyObjectParam("all", "measure_length1", ringRadiusLength);//长度1
                hMetrologyModel.SetMetrologyObjectParam("all", "measure_length2", caliperWidth); //长度2
                hMetrologyModel.SetMetrologyObjectParam("all", "measure_threshold", threshold);//对比度
                hMetrologyModel.SetMetrologyObjectParam("all", "measure_select", this.edgeSelect);//选取
                hMetrologyModel.SetMetrologyObjectParam("all", "min_score", this.minScore);//卡尺分数
                // The mask is removed by taking a rectangle spanning the whole image minus the
                // mask, so measuring only sees the remaining domain.
                if (this.final_region != null && this.final_region.IsInitialized())
                {
                    HImage ho_ImageReduced;
                    HRegion hRegion = new HRegion();
                    hRegion.GenRectangle1(0, 0, height, width);
                    hRegion = hRegion.Difference(final_region);
                    ho_ImageReduced = Image.ReduceDomain(hRegion);
                    hMetrologyModel.ApplyMetrologyModel(ho_ImageReduced);
                }
                else
                {
                    hMetrologyModel.ApplyMetrologyModel(this.Image);
                }
                // Returns the caliper rectangles as contours, plus the row and column of every
                // edge point found.
                HXLDCont hXLDCont = hMetrologyModel.GetMetrologyObjectMeasures("all", "all", out HTuple row, out HTuple column);
                // Clearing before redrawing the image removes overlays left by earlier previews.
                UI_FindElipse.Instance.hWindow_Final1.getHWindowControl().HalconWindow.ClearWindow();

                UI_FindElipse.Instance.hWindow_Final1.HobjectToHimage(this.Image);
                // showROI also draws the editable ROI and the caliper rectangles in blue.
                if (showROI)
                {
                    UI_FindElipse.Instance.hWindow_Final1.viewWindow.displayROI(this.L_regions);//画ROI
                    UI_FindElipse.Instance.hWindow_Final1.DispObj(hXLDCont, "blue");
                }

                if (this.displayFeature)
                {
                    HXLDCont hXLDCont2 = new HXLDCont();
                    HOperatorSet.GetPart(UI_FindElipse.Instance.hWindow_Final1.getHWindowControl().HalconWindow, out HTuple Row1_image, out HTuple Column1_image, out HTuple Row2_image, out HTuple Column2_image);
                    // Cross size follows the visible image height, so crosses keep the same size
                    // on screen at any zoom. A 900-row view gives 900 / 90 + 1 = 11 pixels.
                    hXLDCont2.GenCrossContourXld(row, column, (Row2_image - Row1_image) / 90.0 + 1, 0);
                    UI_FindElipse.Instance.hWindow_Final1.DispObj(hXLDCont2, "orange");
                }

                // 1.5 is the sampling resolution of the fitted contour in pixels.
                HXLDCont modelContours = hMetrologyModel.GetMetrologyObjectResultContour("all", "all", 1.5);
                UI_FindElipse.Instance.hWindow_Final1.DispObj(modelContours, "green");
                hMetrologyModel.ClearMetrologyModel();
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Lets the user draw a mask in the panel window; SetROI's result replaces final_region.
        /// Errors are ignored, which keeps the previous mask.
        /// </summary>
        internal void DrawMask()
        {
            try
            {
                if (this.final_region == null || this.final_region.IsInitialized() == false)
                {
                    this.final_region = new HRegion();
                }
                this.final_region = UI_FindElipse.Instance.hWindow_Final1.SetROI(final_region);                
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs the tool. It refreshes its inputs, shifts the ROI by the linked pose, measures,
        /// draws overlays where the run mode allows, and publishes the ellipse values and contours.
        /// Any exception sets the run-status output to false and returns false.
        /// </summary>
        public override bool ExeModule()
        {
            try
            {


                // Refreshes the image and pose every run, so the ROI follows the latest reference.
                this.GetImage();
                if (this.Image == null)
                {
                    UI_Out.M_instance.Output("无图像输入", System.Drawing.Color.Red);
                    return false;
                }
                // The panel instance is required because overlays and result fields are written to
                // it even when it is not shown.
                if (UI_FindElipse.Instance == null)
                {
                    UI_Out.M_instance.OutputMsg("未实例，需要重新配置参数", System.Drawing.Color.Red);
                    return false;
                }

                newExpecCircleRow.Clear();
                newExpectCircleCol.Clear();
                newExpectCircleRadius1.Clear();
                newExpectCircleRadius2.Clear();

                // Every pass uses the same templatePose[0] and point1, so the lists receive
                // L_result0.Count identical entries.
                if (this.L_result0.Count != 0)
                {
                    for (int i = 0; i < this.L_result0.Count; i++)
                    {
                        HTuple hv_HomMat2D = null; HTuple hv_Qx = null; HTuple hv_Qy = null;

                        HOperatorSet.VectorAngleToRigid(templatePose[0].Point.X, templatePose[0].Point.Y, templatePose[0].U, point1.Point.X, point1.Point.Y, point1.U, out hv_HomMat2D);
                        HOperatorSet.AffineTransPixel(hv_HomMat2D, this.L_regions[0].getModelData()[0], this.L_regions[0].getModelData()[1], out hv_Qx, out hv_Qy);
                        newExpecCircleRow.Add(hv_Qx);
                        newExpectCircleCol.Add(hv_Qy);
                        newExpectCircleRadius1.Add(this.L_regions[0].getModelData()[3].D);
                        newExpectCircleRadius2.Add(this.L_regions[0].getModelData()[4].D);
                    }
                }
                else
                {
                    newExpecCircleRow.Add(this.L_regions[0].getModelData()[0]);
                    newExpectCircleCol.Add(this.L_regions[0].getModelData()[1]);
                    newExpectCircleRadius1.Add(this.L_regions[0].getModelData()[3].D);
                    newExpectCircleRadius2.Add(this.L_regions[0].getModelData()[4].D);
                }
                this.circleCenter.Clear();
                this.circleresult.Clear();
                List<Ellipse> ellipses = new List<Ellipse>();
                // One model per expected entry. Each pass reads index 0, and circleresult is
                // cleared before it is filled, so the last pass with a fit decides the published
                // values.
                for (int i = 0; i < this.newExpectCircleCol.Count; i++)
                {
                    HMetrologyModel hMetrologyModel = new HMetrologyModel();
                    hMetrologyModel.CreateMetrologyModel();
                    HTuple width;
                    HTuple height;
                    this.Image.GetImageSize(out width, out height);
                    hMetrologyModel.SetMetrologyModelImageSize(width[0], height[0]);

                    hMetrologyModel.AddMetrologyObjectEllipseMeasure(newExpecCircleRow[0], newExpectCircleCol[0], 0
                        , newExpectCircleRadius1[0], newExpectCircleRadius2[0], this.ringRadiusLength, this.caliperWidth, 1, 30, new HTuple(), new HTuple());

                    hMetrologyModel.SetMetrologyObjectParam("all", "measure_transition", polarity);
                    hMetrologyModel.SetMetrologyObjectParam("all", "max_num_iterations", iterations);
                    hMetrologyModel.SetMetrologyObjectParam("all", "num_measures", cliperNum);
                    hMetrologyModel.SetMetrologyObjectParam("all", "measure_length1", ringRadiusLength);
                    hMetrologyModel.SetMetrologyObjectParam("all", "measure_length2", caliperWidth);
                    hMetrologyModel.SetMetrologyObjectParam("all", "measure_threshold", threshold);
                    hMetrologyModel.SetMetrologyObjectParam("all", "measure_select", this.edgeSelect);
                    hMetrologyModel.SetMetrologyObjectParam("all", "min_score", this.minScore);
                    if (this.final_region != null && this.final_region.IsInitialized())
                    {
                        HImage ho_ImageReduced;
                        HRegion hRegion = new HRegion();
                        hRegion.GenRectangle1(0, 0, height, width);
                        hRegion = hRegion.Difference(final_region);
                        ho_ImageReduced = Image.ReduceDomain(hRegion);
                        hMetrologyModel.ApplyMetrologyModel(ho_ImageReduced);
                    }
                    else
                    {
                        hMetrologyModel.ApplyMetrologyModel(this.Image);
                    }
                    // Calipers go to the panel window when the tool is run from the panel
                    // (Runtool). Otherwise they go to the main image window, and only when the
                    // main form is shown and Operatoolrun is false; the other overlays follow the
                    // same pattern.
                    if (this.displayCaliper)
                    {
                        this.contours = hMetrologyModel.GetMetrologyObjectMeasures("all", "all", out HTuple row2, out HTuple column2);
                        if (Runtool)
                        {
                            UI_FindElipse.Instance.hWindow_Final1.DispObj(contours, "blue");
                        }
                        else
                        {
                            if (Solution.mainFormShown)
                            {

                               if(!Operatoolrun)
                               {
                                    this.GetImageWindowControl().hwc_imageWindow.DispObj(contours, "blue");

                               }
                            }
                        }

                    }
                    // For an ellipse, "all_param" returns row, column, phi, radius1, radius2.
                    // Fewer than five values means no ellipse was fitted, and no result values
                    // are then published.
                    HTuple results = hMetrologyModel.GetMetrologyObjectResult("all", "all", "result_type", "all_param");
                    // Fitted ellipse as a contour sampled every 1.5 pixels. It is empty when no
                    // ellipse was found.
                    HXLDCont modelContours = hMetrologyModel.GetMetrologyObjectResultContour("all", "all", 1.5);
                    // With ignoreNum at 0, HALCON's own fit is used and published as it is.
                    if (this.ignoreNum == 0)
                    {
                        if (results.Length >= 5)
                        {
                            XY point = new XY();
                            point.X = results[0];
                            point.Y = results[1];
                            circleCenter.Add(point);  //获取中心点
                            // Cleared so that it holds exactly this ellipse's five values.
                            if (this.circleresult != null)
                                this.circleresult.Clear();
                            else
                                this.circleresult = new List<double>();
                            circleresult.Add(results[0]);
                            circleresult.Add(results[1]);
                            circleresult.Add(results[2]);
                            circleresult.Add(results[3]);
                            circleresult.Add(results[4]);
                            if (displayCircleCenter)
                            {
                                //根据中心框架绘画十字
                                HXLDCont centerCross = new HXLDCont();
                                HOperatorSet.GetPart(UI_FindElipse.Instance.hWindow_Final1.getHWindowControl().HalconWindow, out HTuple Row1_image, out HTuple Column1_image, out HTuple Row2_image, out HTuple Column2_image);
                                // The centre cross uses a larger divisor than the edge crosses. A
                                // 900-row view gives 900 / 20 + 1 = 46 pixels, against 11 for edge
                                // points.
                                centerCross.GenCrossContourXld(point.X, point.Y, (Row2_image - Row1_image) / 20.0 + 1, 0);//生成十字
                                HXLD xl = new HXLD(centerCross);//转换为其他格式
                                List<HXLD> hXLDs = new List<HXLD>();
                                hXLDs.Add(xl);
                                // The centre-cross output is written only when displayCircleCenter
                                // is on.
                                this.AddOutPutParam("结果椭圆心", DataType.HXLD.ToString(), hXLDs);
                                if (Runtool)
                                {
                                    // The colour is red when jobName equals one specific name, and
                                    // green otherwise.
                                    UI_FindElipse.Instance.hWindow_Final1.DispObj(centerCross, jobName == "查找大圆" ? "red" : "green");
                                }
                                else
                                {
                                    if (Solution.mainFormShown)
                                    {
                                        if (!Operatoolrun)
                                        {
                                            this.GetImageWindowControl().hwc_imageWindow.DispObj(centerCross, jobName == "查找大圆" ? "red" : "green");

                                        }
                                    }
                                }
                            }
                        }

                        // The edge-point output is written only when displayFeature is on.
                        if (this.displayFeature)
                        {
                            this.contours = hMetrologyModel.GetMetrologyObjectMeasures("all", "all", out HTuple row, out HTuple column);
                            HXLDCont hXLDCont2 = new HXLDCont();
                            HOperatorSet.GetPart(UI_FindElipse.Instance.hWindow_Final1.getHWindowControl().HalconWindow, out HTuple Row1_image, out HTuple Column1_image, out HTuple Row2_image, out HTuple Column2_image);
                            hXLDCont2.GenCrossContourXld(row, column, (Row2_image - Row1_image) / 90.0 + 1, 0);
                            HXLD xl2 = new HXLD(hXLDCont2);
                            List<HXLD> hXLDs2 = new List<HXLD>();
                            hXLDs2.Add(xl2);
                            this.AddOutPutParam("卡尺点", DataType.HXLD.ToString(), hXLDs2);
                            if (Runtool)
                            {
                                UI_FindElipse.Instance.hWindow_Final1.DispObj(hXLDCont2, "orange");
                            }
                            else
                            {
                                if (Solution.mainFormShown)
                                {
                                    if (!Operatoolrun)
                                    {
                                        this.GetImageWindowControl().hwc_imageWindow.DispObj(hXLDCont2, "orange");

                                    }
                                }
                            }
                        }



                        if (this.displayCircle)
                        {
                            if (Runtool)
                            {
                                UI_FindElipse.Instance.hWindow_Final1.DispObj(modelContours, "green");
                            }
                            else
                            {
                                if (Solution.mainFormShown)
                                {
                                    if (!Operatoolrun)
                                    {
                                        this.GetImageWindowControl().hwc_imageWindow.DispObj(modelContours, "green");

                                    }
                                }
                            }
                        }
                        // The result contour is published whatever the display switches say.
                        HXLD xl3 = new HXLD(modelContours);
                        List<HXLD> hXLDs3 = new List<HXLD>();
                        hXLDs3.Add(xl3);
                        this.AddOutPutParam("结果椭圆", DataType.HXLD.ToString(), hXLDs3);

                        // Releases the HALCON model handle created for this pass.
                        HOperatorSet.ClearMetrologyModel(hMetrologyModel);
                    }
                    else
                    {
                        // With ignoreNum above 0, the published values still come from HALCON's
                        // fit. The outlier-trimmed refit below only feeds the ellipses list and
                        // its drawing.
                        if (results.Length >= 5)
                        {
                            XY point = new XY();
                            point.X = results[0];
                            point.Y = results[1];
                            circleCenter.Add(point);  //获取中心点
                            if (this.circleresult != null)
                                this.circleresult.Clear();
                            else
                                this.circleresult = new List<double>();

                            circleresult.Add(results[0]);
                            circleresult.Add(results[1]);
                            circleresult.Add(results[2]);
                            circleresult.Add(results[3]);
                            circleresult.Add(results[4]);
                            HXLDCont outCircleCenter = new HXLDCont();
                            // This centre cross is drawn without checking displayCircleCenter, and
                            // no centre output is published on this path.
                            if (Runtool)
                            {
                                HOperatorSet.GetPart(UI_FindElipse.Instance.hWindow_Final1.getHWindowControl().HalconWindow, out HTuple Row1_image, out HTuple Column1_image, out HTuple Row2_image, out HTuple Column2_image);
                                outCircleCenter.GenCrossContourXld(point.X, point.Y, (Row2_image - Row1_image) / 90.0 + 1, 0);//生成十字
                                UI_FindElipse.Instance.hWindow_Final1.DispObj(outCircleCenter, "green");
                            }
                            else
                            {

                                HOperatorSet.GetPart(GetImageWindowControl().hwc_imageWindow.getHWindowControl().HalconWindow, out HTuple Row1_image, out HTuple Column1_image, out HTuple Row2_image, out HTuple Column2_image);
                                outCircleCenter.GenCrossContourXld(point.X, point.Y, (Row2_image - Row1_image) / 90.0 + 1, 0);//生成十字
                                if (Solution.mainFormShown)
                                {
                                    if (!Operatoolrun)
                                    {
                                        this.GetImageWindowControl().hwc_imageWindow.DispObj(outCircleCenter, "green");

                                    }
                                }
                            }
                        }
                        if (this.displayCircle)
                        {
                            if (Runtool)
                            {
                                UI_FindElipse.Instance.hWindow_Final1.DispObj(modelContours, "green");
                            }
                            else
                            {
                                if (!Operatoolrun)
                                {
                                    this.GetImageWindowControl().hwc_imageWindow.DispObj(modelContours, "green");

                                }
                            }

                        }

                        // Edge points are taken again here because the trimming below needs their
                        // coordinates.
                        this.contours = hMetrologyModel.GetMetrologyObjectMeasures("all", "all", out HTuple rows, out HTuple cols);

                        List<EdgePoint> points = new List<EdgePoint>();
                        for (int j = 0; j < rows.TupleLength(); j++)
                        {
                            // DistancePc returns the minimum and maximum distance from the point
                            // to the contour; the minimum is each edge point's distance to the
                            // fitted ellipse.
                            HOperatorSet.DistancePc(modelContours, rows[j], cols[j], out HTuple distance, out HTuple distance2);
                            EdgePoint point = new EdgePoint();
                            point.row = rows[j];
                            point.col = cols[j];
                            point.distance = distance.D;

                            points.Add(point);
                        }

                        // Sorts the points by distance, nearest first, so the last ignoreNum
                        // entries are the worst outliers.
                        for (int s = 0; s < points.Count - 1; s++)
                        {
                            for (int z = s + 1; z < points.Count; z++)
                            {
                                if (points[s].distance > points[z].distance)
                                {
                                    EdgePoint tmp = points[s];
                                    points[s] = points[z];
                                    points[z] = tmp;
                                }
                            }
                        }
                        // Keeps the nearest points. With 30 edge points and ignoreNum 5, the first
                        // 25 are kept. If ignoreNum exceeds the count, the size is negative, the
                        // allocation throws, and the run reports failure.
                        double[] row = new double[points.Count - this.ignoreNum];
                        double[] col = new double[points.Count - this.ignoreNum];
                        for (int p = 0; p < points.Count - this.ignoreNum; p++)
                        {
                            // Coordinates pass through float, which reduces their precision before
                            // the refit.
                            row[p] = (float)points[p].row;
                            col[p] = (float)points[p].col;
                        }
                        HXLDCont keptContour = new HXLDCont();
                        keptContour.GenContourPolygonXld(new HTuple(row), new HTuple(col));
                        // Fits an algebraic (fitzgibbon) ellipse through all kept points; -1 means
                        // no limit on the number of points used.
                        keptContour.FitEllipseContourXld("fitzgibbon", -1, 0, 0, 200, 3, 2, out HTuple keptRow, out HTuple keptCol, out HTuple keptPhi, out HTuple keptRadius1, out HTuple keptRadius2, out HTuple startPhi, out HTuple endPhi, out HTuple pointOrder);
                        // One ellipse is added per pass, so ellipses[i] is the refit from this
                        // pass.
                        ellipses.Add(new Ellipse { X = keptRow, Y = keptCol, Phi = keptPhi, R1 = keptRadius1, R2 = keptRadius2 });
                        if (this.displayCircle)
                        {
                            // Only the panel path draws the refit ellipse.
                            if (Runtool)
                            {
                                HOperatorSet.SetColor(UI_FindElipse.Instance.hWindow_Final1.getHWindowControl().HalconWindow, "green");
                                HOperatorSet.DispEllipse(UI_FindElipse.Instance.hWindow_Final1.getHWindowControl().HalconWindow, ellipses[i].X, ellipses[i].Y, ellipses[i].Phi, ellipses[i].R1, ellipses[i].R2);
                            }
                            else
                            {
                                HRegion ellipsehRegion = new HRegion();
                                ellipsehRegion.GenEllipse(ellipses[i].X, ellipses[i].Y, ellipses[i].Phi, ellipses[i].R1, ellipses[i].R2);


                                HOperatorSet.SetColor(this.GetImageWindowControl().WindowHandle, "green");

                            }
                        }

                        if (this.displayFeature)
                        {
                            // Kept points are drawn in one colour and dropped points in another,
                            // so the effect of ignoreNum can be checked by eye.
                            HTuple circleRow = new HTuple();
                            HTuple circleCol = new HTuple();
                            for (int p = 0; p < points.Count - this.ignoreNum; p++)
                            {
                                circleRow[p] = points[p].row;
                                circleCol[p] = points[p].col;
                            }
                            HXLDCont hXLDCont = new HXLDCont();
                            HOperatorSet.GetPart(UI_FindElipse.Instance.hWindow_Final1.getHWindowControl().HalconWindow, out HTuple Row1_image, out HTuple Column1_image, out HTuple Row2_image, out HTuple Column2_image);
                            hXLDCont.GenCrossContourXld(circleRow, circleCol, (Row2_image - Row1_image) / 90.0 + 1, 0);
                            if (Runtool)
                            {
                                UI_FindElipse.Instance.hWindow_Final1.DispObj(hXLDCont, "#ffb529");
                            }
                            else
                            {
                                if (!Operatoolrun)
                                {
                                    this.GetImageWindowControl().hwc_imageWindow.DispObj(hXLDCont, "#ffb529");
                                }
                            }



                            HTuple badRow = new HTuple();
                            HTuple badCol = new HTuple();

                            // Maps indices Count - ignoreNum … Count - 1 to 0 … ignoreNum - 1.
                            // With 30 points and ignoreNum 5, indices 25 to 29 become 0 to 4.
                            for (int p = points.Count - this.ignoreNum; p < points.Count; p++)
                            {
                                badRow[p - points.Count + this.ignoreNum] = points[p].row;
                                badCol[p - points.Count + this.ignoreNum] = points[p].col;
                            }

                            // Reuses the same contour object; GenCrossContourXld replaces its
                            // previous crosses.
                            hXLDCont.GenCrossContourXld(badRow, badCol, (Row2_image - Row1_image) / 90.0 + 1, 0);
                            if (Runtool)
                            {
                                UI_FindElipse.Instance.hWindow_Final1.DispObj(hXLDCont, "red");
                            }
                            else
                            {
                                if (Solution.mainFormShown)
                                {
                                    if (!Operatoolrun)
                                    {
                                        this.GetImageWindowControl().hwc_imageWindow.DispObj(hXLDCont, "orange");
                                    }
                                }
                            }
                        }
                        hMetrologyModel.ClearMetrologyModel();
                    }
                }
                // Publishes only when some pass produced a fit. If none did, this run writes none
                // of these outputs, and the panel fields keep their old values. Values are rounded
                // to five decimals.
                if(circleresult.Count != 0)
                {
                    UI_FindElipse.Instance.cNumeric_centerX.Value = Math.Round(circleresult[0], 5).ToString();          //圆心X
                    UI_FindElipse.Instance.cNumeric_centerY.Value = Math.Round(circleresult[1], 5).ToString();          //圆心Y
                    UI_FindElipse.Instance.cNumeric_angle.Value = Math.Round(circleresult[2], 5).ToString();          //角度
                    UI_FindElipse.Instance.cNumeric_length1.Value = Math.Round(circleresult[3], 5).ToString();          //长度1
                    UI_FindElipse.Instance.cNumeric_length2.Value = Math.Round(circleresult[4], 5).ToString();          //长度2
                    AddOutPutParam("圆心X", DataType.double0.ToString(), Math.Round(circleresult[0], 5));        //圆心X
                    AddOutPutParam("圆心Y", DataType.double0.ToString(), Math.Round(circleresult[1], 5));        //圆心Y
                    AddOutPutParam("角度", DataType.double0.ToString(), Math.Round(circleresult[2], 5));         //角度
                    AddOutPutParam("长度1", DataType.double0.ToString(), Math.Round(circleresult[3], 5));        //长度1
                    AddOutPutParam("长度2", DataType.double0.ToString(), Math.Round(circleresult[4], 5));        //长度2

                    if (commonResult == null) commonResult = new CommonResult();
                    if (ResultsList == null) ResultsList = new List<CommonResult>();
                    // ResultsList is the instance stored in the job's dictionary, so clearing it
                    // and adding one result leaves that entry with only the current result.
                    if (ResultsList.Count > 0) ResultsList.Clear();

                    if (unitCell.ResultsDic == null) unitCell.ResultsDic = new Dictionary<string, List<CommonResult>>();
                    // The entry is keyed by module name and created on first use; the assignment
                    // below also points the entry at this list.
                    if (!unitCell.ResultsDic.ContainsKey(ModuleParam.ModuleName)) unitCell.ResultsDic.Add(ModuleParam.ModuleName, ResultsList); 

                    commonResult.ProjectId = ModuleParam.ProjectID;
                    commonResult.Tooltype = ModuleParam.tooltype;
                    // Only the centre and the angle go into the shared result; the radii are
                    // published only as outputs.
                    commonResult.Q_ROW = Math.Round(circleresult[0], 5);
                    commonResult.Q_COL = Math.Round(circleresult[1], 5);
                    commonResult.Q_Angle = Math.Round(circleresult[2], 5);
                    ResultsList.Add(commonResult);
                    unitCell.ResultsDic[ModuleParam.ModuleName] = ResultsList;
                }
             
                // Status is true whenever no exception occurred, even if no ellipse was found.
                AddOutPutParam("模块运行状态", DataType.Bool.ToString(), true);
                return true;
            }
            catch (Exception e)
            {
                // Any failure inside the run, including a bad ignoreNum or a failed cast, ends
                // here with status false.
                AddOutPutParam("模块运行状态", DataType.Bool.ToString(), false);
                Log.SaveError(e);
                return false;
            }
        }

        /// <summary>
        /// Before serialization, a region that holds nothing is stored as null. The measuring code
        /// and DrawMask both accept null, as "no mask" and "start a new region" respectively.
        /// </summary>
        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            if (this.brush_region != null)
            {
                if (this.brush_region.IsInitialized() == false)
                {
                    this.brush_region = null;
                }
            }

            if (this.final_region != null)
            {
                if (this.final_region.IsInitialized() == false)
                {
                    this.final_region = null;
                }
            }
           
        }
    }


}
