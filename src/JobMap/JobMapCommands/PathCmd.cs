/*
 * Turns a taught path into a folder of robot motion statements and exposes editing actions on that
 * folder through statement properties. When the command is added, outdated versioned properties
 * are cleared, missing ones are created with defaults, and button-style properties are wired to
 * handlers. Selecting a curve starts an interactive teach action resolved from the IoC container.
 * Its completion callback replaces all child statements with linear moves, or with linear and
 * circular moves when arcs are detected. Smoothing, nozzle offset, reversing, label display and
 * reference-point clearing act on the existing children, and plain property values are written to
 * and read back from the command's XML parameters.
 */
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using static NordaVio.Applications.JobMap.JobMapCommands.rDeclarationInfo;
namespace NordaVio.Applications.JobMap.JobMapCommands
{
    public class PathCmd : ParCmd2Base
    {
        /// <summary>
        /// These keys and the node text are passed to the base Initialize call, which uses them for
        /// the node, its image, the button file and the XML element name.
        /// </summary>
        public const string C_XMLKEY = "PathCmd2";
        public const string C_BTNFILE = "applications_path.btn";
        public const string C_IMGKEY = "imgPathGen";
        public const string C_NODKEY = "APPATH2";
        public const string C_NODTXT = "PATH";
        public const string C_TOOLTIP = "TT_COMMAND_PATH";

        /// <summary>
        /// Hidden version marker stored on the statement. When its value differs from the current
        /// one, ClearOldProperties deletes the visible path properties so that InitializeProperties
        /// recreates them with current defaults and allowed values.
        /// </summary>
        public const string PN_PathVersion = "PathVersion";
        public const string PN_PathVersionCurrent = "1.2";


        /// <summary>
        /// Names of the statement properties this command creates and reads. xmlAdd and xmlGet skip
        /// any name containing a space or a colon, so the two "Apply ..." buttons are never
        /// serialized.
        /// </summary>
        public const string PN_PathName = "Name";
        public const string PN_SelectCurve = "SelectCurve";
        public const string PN_ClearCurve = "Clear";
        public const string PN_ReferencePoints = "ReferencePoints";
        public const string PN_LockAxis = "LockAxis";
        public const string PN_Interpolation = "Interpolation";
        public const string PN_Interpolate = "Interpolate";
        public const string PN_SmoothExternalAxes = "SmoothExternalAxes";
        public const string PN_InterpolationReference = "Reference";
        public const string PN_LockAxisCompensation = "LockAxisCompensation";
        public const string PN_ApplySmoothing = "Apply Smoothing";
        public const string PN_NozzleOffset = "NozzleOffset";
        public const string PN_ApplyNozzleOffset = "Apply Nozzle Offset";
        public const string PN_ShowLabels = "ShowLabels";
        public const string PN_RotationHandles = "RotationHandles";
        public const string PN_Reverse = "Reverse";
        public const string PN_ClearReferencePoints = "ClearReferencePoints";

        /// <summary>
        /// Allowed values of the CurveMotions property. AddRobotPoints compares against the LINCIRC
        /// value to decide whether detected arcs become circular motions.
        /// </summary>
        public const string PN_CurveMotions = "CurveMotions";
        public const string P_CurveMotions_LIN = "Lin";
        public const string P_CurveMotions_LINCIRC = "Lin+Circ";

        /// <summary>
        /// Teach action started by StartSelectCurve. It is kept so OnPathReady can read its results
        /// and Dispose can cancel it if it is still running. Null when no selection is pending.
        /// </summary>
        private IPathTeachAction _activeAction = null;

        public PathCmd(CustomStatementBase statement) : base(statement)
        {
        }

        /// <summary>
        /// Runs when the command is added: base setup first, and nothing more without a job map.
        /// ClearOldProperties must run before InitializeProperties so outdated properties are
        /// deleted before the missing ones are recreated with defaults.
        /// </summary>
        public override void OnAddInitialize()
        {
            base.OnAddInitialize();
            if (m_Jobmap == null)
            {
                return;
            }

            IniFile ini = new IniFile(m_FullButtonFileName);
            
            ClearOldProperties();
            InitializeProperties();
        }

        

        /// <summary>
        /// Example: a statement saved with version "1.1" loses every visible, non-internal property
        /// whose name lacks "::", after which the version property is hidden and set to "1.2". A
        /// statement with no version property at all is treated the same as an outdated one.
        /// </summary>
        private void ClearOldProperties()
        {
            IProperty pathVersionProperty = Statement.GetProperty(PN_PathVersion);
            if (pathVersionProperty == null || (string)pathVersionProperty.Value != PN_PathVersionCurrent)
            {
                // Internal, hidden and "::" properties survive. ToArray takes a snapshot, so
                // deleting properties does not modify the sequence being enumerated.
                Statement.Properties.Where(prop => prop.IsVisible && !prop.IsInternal && !prop.Name.Contains("::"))
                    .ToArray()
                    .ForEach(it =>
                    {
                        Statement.DeleteProperty(it);
                    });
            }

            // The version property is created only when missing. In both branches it ends up
            // hidden and holding the current version.
            if (pathVersionProperty == null)
            {
                pathVersionProperty = Statement.CreateProperty(typeof(string), PropertyConstraintType.Constant);
                pathVersionProperty.Name = PN_PathVersion;
                pathVersionProperty.IsVisible = false;
                pathVersionProperty.Value = PN_PathVersionCurrent;
            }
            else
            {
                pathVersionProperty.IsVisible = false;
                pathVersionProperty.Value = PN_PathVersionCurrent;
            }
        }

        /// <summary>
        /// Creates the path properties of the statement that are missing and listens to the buttons and switches.
        /// </summary>
        private void InitializeProperties()
        {
            IProperty prop;
            // Each handler is removed before being added, so calling this method again on the same
            // statement does not attach it twice and fire twice per click.
            prop = GetOrCreatePathProperty(typeof(IButtonProperty), PN_SelectCurve, null);
            prop.PropertyChanged -= prop_SelectCurveButtonPropertyChanged;
            prop.PropertyChanged += prop_SelectCurveButtonPropertyChanged;
            prop = GetOrCreatePathProperty(typeof(IButtonProperty), PN_ClearCurve, null);
            prop.PropertyChanged -= prop_PN_ClearCurve;
            prop.PropertyChanged += prop_PN_ClearCurve;
            // Each string property gets its allowed values with the first one as default.
            // ExecuteSmoothing and AddRobotPoints compare against these literal values, so
            // renaming a value here must be matched there.
            GetOrCreatePathProperty(typeof(string), PN_CurveMotions, P_CurveMotions_LIN, P_CurveMotions_LIN, P_CurveMotions_LINCIRC);

            GetOrCreatePathProperty(typeof(string), PN_LockAxis, "None", "None", "X", "Y", "Z", "Approach Axis");
            GetOrCreatePathProperty(typeof(string), PN_Interpolation, "Euclidian", "Euclidian", "Travel", "Travel All");
            GetOrCreatePathProperty(typeof(string), PN_InterpolationReference, "World", "World", "Base");
            GetOrCreatePathProperty(typeof(bool), PN_SmoothExternalAxes, false);
            GetOrCreatePathProperty(typeof(bool), PN_LockAxisCompensation, false);
            prop = GetOrCreatePathProperty(typeof(IButtonProperty), PN_ApplySmoothing, null);
            prop.PropertyChanged -= prop_ApplySmoothingChanged;
            prop.PropertyChanged += prop_ApplySmoothingChanged;

            GetOrCreatePathProperty(typeof(double), PN_NozzleOffset, 0.0);
            prop = GetOrCreatePathProperty(typeof(IButtonProperty), PN_ApplyNozzleOffset, null);
            prop.PropertyChanged -= prop_ApplyNozzleOffsetChanged;
            prop.PropertyChanged += prop_ApplyNozzleOffsetChanged;

            prop = GetOrCreatePathProperty(typeof(bool), PN_ShowLabels, true);
            prop.PropertyChanged -= prop_ShowLabelsChanged;
            prop.PropertyChanged += prop_ShowLabelsChanged;
            prop = GetOrCreatePathProperty(typeof(IButtonProperty), PN_Reverse, null);
            prop.PropertyChanged -= prop_ReverseChanged;
            prop.PropertyChanged += prop_ReverseChanged;
            prop = GetOrCreatePathProperty(typeof(IButtonProperty), PN_ClearReferencePoints, null);
            prop.PropertyChanged -= prop_PN_ClearReferencePointsChanged;
            prop.PropertyChanged += prop_PN_ClearReferencePointsChanged;
        }

        /// <summary>
        /// An existing property is returned untouched, so defaults and allowed values apply only on
        /// creation. Supplying allowed values makes the property ValuesOnly, and only string
        /// properties receive them. A null default, as used for buttons, leaves the value unset.
        /// </summary>
        private IProperty GetOrCreatePathProperty(Type type, string name, object defaultValue, params string[] allowedValues)
        {
            IProperty prop = Statement.GetProperty(name);
            if (prop != null)
            {
                return prop;
            }
            prop = Statement.CreateProperty(type, allowedValues.Length > 0 ? PropertyConstraintType.ValuesOnly : PropertyConstraintType.Unconstrained);
            prop.Name = name;
            if (prop is IProperty<string> stringProp && allowedValues.Length > 0)
            {
                stringProp.AllowedValues.Clear();
                foreach (string value in allowedValues)
                {
                    var typedVal = new PropertyAllowedValue<string>();
                    typedVal.Value = value;
                    typedVal.Name = value;
                    typedVal.LocalizedName = value;
                    stringProp.AllowedValues.Add(typedVal);
                }
            }
            if (defaultValue != null)
            {
                prop.Value = defaultValue;
            }
            return prop;
        }

        /// <summary>
        /// Guarded by m_initialized, so repeated calls return true without registering with the
        /// base again.
        /// </summary>
        public override bool Initialize(JobMapViewModel jobmap)
        {
            if (m_initialized)
            {
                return true;
            }
            base.Initialize(jobmap, C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE, C_XMLKEY);

            // Any instance specific commands can be executed here before initializing the parameters.
            return true;
        }

        

        public override bool CanHaveChildren
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Any non-null command may be nested under a path folder, and the folder may be placed
        /// under any non-null parent.
        /// </summary>
        public override bool CanHaveAsChild(IkbJobMapCommand newChild)
        {
            return newChild != null;
        }

        public override bool CanHaveAsParent(IkbJobMapCommand newParent)
        {
            return newParent != null;
        }

        /// <summary>
        /// Read and written through the base parameter accessors rather than as a statement
        /// property. xmlAdd and xmlGet skip this name.
        /// </summary>
        public string PathName
        {
            get
            {
                return (string)GetParameterValueByName(PN_PathName);
            }
            set
            {
                this.SetParameterValueByName(PN_PathName, value);
            }
        }

        /// <summary>
        /// Returns an empty string when the property is missing, and the setter silently does
        /// nothing in that case. Without the property, AddRobotPoints never matches the LINCIRC
        /// value and emits only linear moves.
        /// </summary>
        public string CurveMotions
        {
            get
            {
                IProperty property = Statement.GetProperty(PN_CurveMotions);
                if (property == null)
                {
                    return String.Empty;
                }

                return property.Value as String;
            }
            set
            {
                IProperty property = Statement.GetProperty(PN_CurveMotions);
                if (property == null)
                {
                    return;
                }

                property.Value = value;
            }
        }

        /// <summary>
        /// Executes the path by entering this folder's scope and continuing, so the child motion
        /// statements run in order.
        /// </summary>
        public override void ProcessSimulationNode(IExecutor executor)
        {
            executor.JumpToScope(this.Scope);
            executor.Continue();
            return;
        }

        /// <summary>
        /// This simulation step ends immediately and reports the node text. No motion target is
        /// set.
        /// </summary>
        public override void ProcessSimulationNode(out String PrintMessage, ref IMotionTarget motiontarget, ref eSimulationState state, ref eSimulationInfo info)
        {
            state = eSimulationState.eSIMSTATE_END;
            PrintMessage = m_nodText;

            return;
        }

        /// <summary>
        /// Cancels any pending curve selection and unhooks every handler attached in
        /// InitializeProperties before base disposal, so later button presses do not reach this
        /// instance.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (this._activeAction != null)
            {
                this._activeAction.CancelAction();
                this._activeAction = null;
            }

            if (Statement != null)
            {
                IProperty prop = null;

                prop = Statement.GetProperty(PN_SelectCurve);
                if (prop != null)
                {
                    prop.PropertyChanged -= prop_SelectCurveButtonPropertyChanged;
                    prop = null;
                }

                prop = Statement.GetProperty(PN_ClearCurve);
                if (prop != null)
                {
                    prop.PropertyChanged -= prop_PN_ClearCurve;
                    prop = null;
                }

                prop = Statement.GetProperty(PN_ApplySmoothing);
                if (prop != null)
                {
                    prop.PropertyChanged -= prop_ApplySmoothingChanged;
                    prop = null;
                }
                prop = Statement.GetProperty(PN_ApplyNozzleOffset);
                if (prop != null)
                {
                    prop.PropertyChanged -= prop_ApplyNozzleOffsetChanged;
                    prop = null;
                }

                prop = Statement.GetProperty(PN_ShowLabels);
                if (prop != null)
                {
                    prop.PropertyChanged -= prop_ShowLabelsChanged;
                    prop = null;
                }

                prop = Statement.GetProperty(PN_Reverse);
                if (prop != null)
                {
                    prop.PropertyChanged -= prop_ReverseChanged;
                    prop = null;
                }
                prop = Statement.GetProperty(PN_ClearReferencePoints);
                if (prop != null)
                {
                    prop.PropertyChanged -= prop_PN_ClearReferencePointsChanged;
                    prop = null;
                }
                
                
            }
            base.Dispose(disposing);
        }

        void prop_SelectCurveButtonPropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            StartSelectCurve();
        }

        /// <summary>
        /// Curve selection is gated on a license feature looked up by name. Without it, a localized
        /// message is shown and no action starts. With it, the teach action is resolved from the
        /// IoC container, stored in _activeAction and started with OnPathReady as its completion
        /// callback.
        /// </summary>
        public void StartSelectCurve()
        {
            var app = Caliburn.Micro.IoC.Get<IApplication>();
            var mainProductName = app.LicenseConfiguration.MainProduct.Features.FirstOrDefault(pf => pf.Name == "prod_kuka_pro")?.Name;

            if (mainProductName != null)
            {
                this._activeAction = Caliburn.Micro.IoC.Get<IPathTeachAction>();
                this._activeAction.StartAction(OnPathReady);
            }
            else
            {
                VcMessageBox.Show(this.m_Jobmap.JobMaps.LanguageDatabase.GetStr("MSG_FUNCTIONALITY_ONLY_IN_KUKASIM_PRO"), true);
                return;
            }
        }

        /// <summary>
        /// Completion callback of the teach action. Nothing happens without a job map or while the
        /// simulation is running. Points are added only when the action completed without
        /// cancellation or error; otherwise the action is still released and the command
        /// reselected.
        /// </summary>
        void OnPathReady(Object sender, Caliburn.Micro.ResultCompletionEventArgs args)
        {
            if (this.Jobmap == null)
            {
                return;
            }

            if (this.Jobmap.JobMaps.LANDALIASim.Simulation.IsRunning)
            {
                return;
            }

            if (!args.WasCancelled && args.Error == null)
            {
                this.AddRobotPoints(this._activeAction);
            }

            this._activeAction = null;

            // Clearing and then setting IsSelected makes the selection change even when the
            // command was already selected. The job map's current command then points here again.
            this.IsSelected = false;
            this.IsSelected = true;
            this.Jobmap.CurrentCommand = this;
        }

        /// <summary>
        /// Rebuilds the children from the taught points. The robot's current base and tool are set
        /// to the ones chosen in the action, and all existing children are deleted. Then one
        /// statement per point, or per detected arc, is appended in path order. Selection updates
        /// across job maps are paused for the rebuild and restored in finally, even if creation
        /// throws.
        /// </summary>
        private void AddRobotPoints(IPathTeachAction pathTeachAction)
        {
            if (pathTeachAction == null)
            {
                return;
            }
            IRobot targetRobot = pathTeachAction.TargetRobot;
            IRobotFrame selectedBase = pathTeachAction.SelectedBase;
            IRobotFrame selectedTool = pathTeachAction.SelectedTool;
            double Speed_mms = pathTeachAction.MotionSpeed;
            List<PathTeachPoint> selectedPath = pathTeachAction.SelectedPathPoints;

            

            

            // Set before the motion target is created, so the target and the statements
            // initialized from it use the chosen base and tool.
            targetRobot.RobotController.CurrentBase = selectedBase;
            targetRobot.RobotController.CurrentTool = selectedTool;

            this.m_Jobmap.JobMaps.UpdateSelectionAllJobmaps = false;
            try
            {
              

                // Existing children are deleted first, so teaching a new curve replaces the
                // previous path instead of appending to it.
                Children.ToArray().ForEach(it =>
                {
                    this.Jobmap.DeleteCommand(it, false);
                });


                using (IMotionTarget motionTarget = targetRobot.RobotController.CreateTarget())
                {


                    // External TCP is used only when both base and tool are interpolated at the
                    // extremity flange. In that case each point's matrix is multiplied on the left
                    // by the tool's inverse world transform times the base's world transform;
                    // otherwise conversion stays identity.
                    motionTarget.ExternalTcp = ((selectedBase != null && selectedBase.IpoMode == RobotFrameIpoMode.ExtremityFlange) && (selectedTool != null && selectedTool.IpoMode == RobotFrameIpoMode.ExtremityFlange));
                    Matrix conversion = Matrix.Identity;
                    if (motionTarget.ExternalTcp)
                    {
                        conversion = selectedTool.TransformationInWorld.Inverse() * selectedBase.TransformationInWorld;
                    }
                    


                    // Arc mode: for each point i, the next point's source edge is asked for a
                    // single arc at its curve distance. If point i and the following points lie on
                    // that circle, point i becomes a linear move and the run of arc points becomes
                    // circular motions.
                    if (this.CurveMotions == P_CurveMotions_LINCIRC)
                    {
                        int i2 = 0;
                        for(int i = 0; i< selectedPath.Count; i++)
                        {
                            PathTeachPoint selectedPath_Point_i = selectedPath[i];

                            int new_index = i + 1;

                            bool handled = false;

                            // Requires a next point that came from an edge with a non-negative
                            // curve distance. The last point, and points without source curve
                            // data, fall through to a plain linear move.
                            if (new_index < selectedPath.Count && selectedPath[new_index].OriginalEdge != null && selectedPath[new_index].OriginalCurveDistance >= 0)
                            {
                                PathTeachPoint point2 = selectedPath[new_index];
                                IEdge edge = point2.OriginalEdge.GetSingleArc(point2.OriginalCurveDistance);
                                if (edge != null)
                                {
                                    int new_index2 = i + 1;
                                    int new_index3 = i + 1;

                                    // Arc geometry is expressed relative to the selected base, or
                                    // to the robot world node when no base is selected. The on-arc
                                    // tests below compare the taught positions against this
                                    // geometry.
                                    Matrix m = ((selectedBase != null) ? selectedBase.TransformationInWorld : targetRobot.RobotController.RobotWorldNode.TransformationInWorld);

                                    System.Tuple<Vector3, Vector3> centerAndNormal = edge.GetArcCenterAndNormal(1.0);
                                    Matrix transformationInWorld = point2.OriginalVisual.TransformationInWorld;
                                    Matrix mm = m.Inverse() * transformationInWorld;
                                    Vector3 arccenter = centerAndNormal.Item1 * mm;
                                    // The radius is the distance from the arc's first endpoint to
                                    // its center.
                                    double len = (edge.Endpoints.Item1 * mm - arccenter).Length;

                                    Vector3 arcnorm = centerAndNormal.Item2.TransformDirection(mm);

                                    // Plane tolerance is 2% of the radius; for example, a 50 mm
                                    // radius allows up to 1 mm along the arc normal.
                                    double tol1 = len * 2 * 0.01;


                                    // Walks back from i+1, stopping at i. A point counts as on the
                                    // arc when its distance from the center is within 1% of the
                                    // radius and its offset along the arc normal is below tol1.
                                    // new_index2 ends as i when point i lies on the arc, otherwise
                                    // it stays i+1.
                                    while (new_index2 - 1 >= 0)
                                    {
                                        Vector3 offset = selectedPath[new_index2 - 1].RightHandedPosition.GetP() - arccenter;
                                        if (!(Math.Abs(offset.Length / len - 1.0) < 0.01 && Math.Abs(Vector3.Dot(offset, arcnorm)) < tol1))
                                        {
                                            break;
                                        }
                                        new_index2--;
                                        if (new_index2 == i)
                                        {
                                            break;
                                        }
                                    }


                                    // Extends the run forward while the following points pass the
                                    // same test. new_index3 ends at the last consecutive point on
                                    // the arc.
                                    while (new_index3 + 1 < selectedPath.Count)
                                    {
                                        Vector3 offset = selectedPath[new_index3 + 1].RightHandedPosition.GetP() - arccenter;
                                        if (!(Math.Abs(offset.Length / len - 1.0) < 0.01 && Math.Abs(Vector3.Dot(offset, arcnorm)) < tol1))
                                        {
                                            break;
                                        }
                                        new_index3++;
                                    }


                                    // The run is used only when it spans more than one point and
                                    // starts at or before i, that is, when point i itself lies on
                                    // the arc.
                                    if (new_index3 > new_index2 && new_index2 <= i)
                                    {
                                        handled = true;


                                        i2++;

                                        if (new_index2 < i)
                                        {
                                            this.CreateCircX(new_index2, new_index3, selectedPath, conversion, motionTarget, pathTeachAction, arccenter);
                                        }

                                        if (new_index2 == i)
                                        {
                                            // Point i is reached with a linear move named after
                                            // its 1-based index, then the span from i to
                                            // new_index3 becomes circular motions. Example: points
                                            // 0 to 4 on a circle and point 5 off it. At i=0 this
                                            // emits P1 as a linear move plus circles covering
                                            // 0..4, and the loop resumes at 5, which becomes P6.
                                            this.CreateLin("P" + (i + 1), conversion * selectedPath[new_index2].RightHandedPosition, motionTarget, pathTeachAction);
                                            this.CreateCircX(new_index2, new_index3, selectedPath, conversion, motionTarget, pathTeachAction, arccenter);
                                        }



                                        // Setting i to the run's end makes the loop's i++ continue
                                        // with the first point after the arc, so arc points get no
                                        // linear moves of their own.
                                        i = new_index3;

                                    }
                                }

                            }



                            // Points not consumed by an arc become linear moves. Names follow the
                            // source index, so arc points leave gaps in the numbering.
                            if (!handled)
                            {
                                this.CreateLin("P" + (i + 1), conversion * selectedPath_Point_i.RightHandedPosition, motionTarget, pathTeachAction);
                            }
                            
                            
                        }
                    }

                    else
                    {

                        // Linear-only mode: one linear move per taught point, in order, named P1,
                        // P2 and so on.
                        int i1 = -1;
                        foreach (PathTeachPoint point in selectedPath)
                        {
                            i1++;
                            CreateLin("P" + (i1 + 1), conversion * point.RightHandedPosition, motionTarget, pathTeachAction);
                        }
                    }
                    
                }


            }
            finally
            {
                this.m_Jobmap.JobMaps.UpdateSelectionAllJobmaps = true;
            }


            // A redraw is requested once the rebuilt children exist.
            Jobmap.JobMaps.RenderService.RequestRender();
        }
        

        /// <summary>
        /// Appends a linear statement as the last child of this folder. The shared motion target is
        /// moved to the given matrix before the command is initialized from it, so the target's
        /// previous matrix does not matter. The position is marked as a visible non-reference
        /// point, then speed and approximation are set in one batched change.
        /// </summary>
        public IPositionStatement CreateLin(String name, Matrix localRightHandedPosition, IMotionTarget motionTarget, IPathTeachAction pathTeachAction)
        {
            LinStatement linStatement = this.Jobmap.AddCommandNode<LinStatement>(this);
            LinCmd linCommand = linStatement.LinCommand;

            motionTarget.TargetMatrix = localRightHandedPosition;
            linCommand.InitializeFromMotionTarget(this.Jobmap, motionTarget, name);
           
            IPositionFrame position = linStatement.Positions[0];
            IProperty prop = position.GetProperty("ReferencePoint");
            prop.Value = false;
            prop.IsVisible = true;
            linCommand.MultipleParametersChangeStart();
            // Taught speed is divided by 1000; for example, 250 becomes 0.25.
            linCommand.velAbs = pathTeachAction.MotionSpeed / 1000;
            linCommand.Approximation = 1;
            linCommand.MultipleParametersChangeEnd(true);
            
            return linStatement;
        }

        /// <summary>
        /// Emits circular motions for points startindex..endindex on one circle, using the middle
        /// index as the aux point. Example: 0 and 4 give middle 2, so one circle ends at point 4
        /// via point 2. When the start and end directions from the center coincide (angle below
        /// 1e-4) but the middle direction does not, as on a closed circle, the span is halved at
        /// the middle. Each half is handled the same way, so 0 to 8 becomes 0 to 4 and 4 to 8.
        /// </summary>
        public void CreateCircX(int startindex, int endindex, List<PathTeachPoint> selectedPath, Matrix conversion, IMotionTarget motiontarget, IPathTeachAction pathTeachAction, Vector3 arccenter)
        {
            int middle = (int)Math.Floor((startindex + endindex) / 2.0);

            PathTeachPoint startpoint = selectedPath[startindex];
            PathTeachPoint middlepoint = selectedPath[middle];
            PathTeachPoint endpoint = selectedPath[endindex];


            Vector3 v1 = startpoint.RightHandedPosition.GetP() - arccenter;
            v1.Normalize();

            Vector3 v2 = endpoint.RightHandedPosition.GetP() - arccenter;
            v2.Normalize();

            Vector3 v3 = middlepoint.RightHandedPosition.GetP() - arccenter;
            v3.Normalize();

            // Angles are measured between the center-to-point directions. Each dot product is
            // clamped to [-1, 1] so rounding cannot push it outside the domain of Acos and yield
            // NaN.
            double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3.Dot(v1, v2))));

            double angle2 = Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3.Dot(v1, v3))));

            if (angle > Math.PI || (Math.Abs(angle) < 0.0001 && Math.Abs(angle2) > 0.0001))
            {

                CreateCircX(startindex, middle, selectedPath, conversion, motiontarget, pathTeachAction, arccenter);
                CreateCircX(middle, endindex, selectedPath, conversion, motiontarget, pathTeachAction, arccenter);
            }
            else
            {
                this.CreateCirc(conversion * endpoint.RightHandedPosition, conversion * middlepoint.RightHandedPosition, motiontarget, pathTeachAction);
            }
        }

        /// <summary>
        /// Creates a circular motion command from the given end position and auxiliary position.
        /// </summary>
        public IPositionStatement CreateCirc(Matrix localRightHandedPosition, Matrix localRightHandedPosition_aux, IMotionTarget motionTarget, IPathTeachAction pathTeachAction)
        {
            // Builds a circular statement. The end and aux RSL points are derived in turn from the
            // same motion target, so each TargetMatrix assignment must come directly before its
            // conversion.
            CircStatement circStatement = this.Jobmap.AddCommandNode<CircStatement>(this);
            CircCmd circCommand = circStatement.CircCommand;
            circCommand.MultipleParametersChangeStart();

            motionTarget.TargetMatrix = localRightHandedPosition;
            rRSLPoint circEndPoint;
            NordaVio.Applications.Helpers.cksHelpers.getRslPointFromMotionTarget(motionTarget, out circEndPoint, this.Jobmap.Robot);

            motionTarget.TargetMatrix = localRightHandedPosition_aux;
            rRSLPoint auxPoint;
            NordaVio.Applications.Helpers.cksHelpers.getRslPointFromMotionTarget(motionTarget, out auxPoint, this.Jobmap.Robot);


            CPointParameter circAuxParameter = circCommand.GetParameter("AuxPoint") as CPointParameter;
            rNamedRslPoint circAux = circAuxParameter.NamedRslPoint;
            circAux.rslPoint = auxPoint;

            CPointParameter circEndParameter = circCommand.GetParameter("EndPoint") as CPointParameter;
            rNamedRslPoint circEnd = circEndParameter.NamedRslPoint;
            circEnd.rslPoint = circEndPoint;

            CDeclarationParameter declarationParameter = circCommand.GetParameter("LData") as CDeclarationParameter;
            rDeclarationInfo declaration = declarationParameter.DeclarationInfo;

            // The motion data declaration is named after the aux point with a "CPDAT" prefix. When
            // the current name differs, GetNewName supplies a name based on that prefix.
            if (declaration.name != "CPDAT" + circAux.name)
            {
                declaration.name = declarationParameter.GetNewName("CPDAT" + circAux.name, null, null);
            }
            
            // Each parameter is assigned, pushed to the robot variable and saved into the
            // statement, in that order.
            circAuxParameter.Value = circAux;
            circAuxParameter.UpdateParameterVariableInRobot();
            circAuxParameter.SaveParameterInStatement();

            circEndParameter.Value = circEnd;
            circEndParameter.UpdateParameterVariableInRobot();
            circEndParameter.SaveParameterInStatement();

            // AutoCleanUp is on only while the declaration is stored, and switched off afterwards.
            declarationParameter.AutoCleanUp = true;
            declarationParameter.Value = declaration;
            declarationParameter.UpdateParameterVariableInRobot();
            declarationParameter.SaveParameterInStatement();
            declarationParameter.AutoCleanUp = false;

            // Uses the same speed scaling as CreateLin and sets "Continuous" to "1".
            circCommand.SetParameterValueByName("Vel", pathTeachAction.MotionSpeed / 1000);
            circCommand.SetParameterValueByName("Continuous", "1");

            circCommand.MultipleParametersChangeEnd(true);
            
            return circStatement;
        }

        private void prop_ShowLabelsChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.UpdateLabelVisibility();
        }

        private void prop_ApplySmoothingChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.ExecuteSmoothing();
        }
        private void prop_ApplyNozzleOffsetChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.ExecuteNozzleOffsetting();
        }

        /// <summary>
        /// Reads the path properties, maps them to the smoothing action's settings, and runs it on
        /// this folder's scope with the active robot target; the outcome goes to the console.
        /// Requires the properties created by InitializeProperties, because their values are cast
        /// without null checks.
        /// </summary>
        public void ExecuteSmoothing()
        {
            IPropertyContainer cmd = this.Statement;
            ITeachContext teachCnt = Caliburn.Micro.IoC.Get<ITeachContext>();
            IConsoleViewModel consoleVm = Caliburn.Micro.IoC.Get<IConsoleViewModel>();
            IPathSmoothAction pathSmoothAction = Caliburn.Micro.IoC.Get<IPathSmoothAction>();

            pathSmoothAction.TargetFolder = this.Scope;
            pathSmoothAction.TargetTcp = teachCnt.ActiveRobotTarget;

            string securedAxis = (string)cmd.GetProperty(PN_LockAxis).Value;
            // Lock axis names map to codes: X to 1, Y to 2, Z to 3, "Approach Axis" to 4, anything
            // else to 0.
            pathSmoothAction.LockAxis = securedAxis == "X" ? 1 : securedAxis == "Y" ? 2 : securedAxis == "Z" ? 3 : securedAxis == "Approach Axis" ? 4 : 0;

            string interpolationType = (string)cmd.GetProperty(PN_Interpolation).Value;
            // Exactly one of the three flags is true for each allowed Interpolation value.
            // "Travel" selects the closest-travel option and "Travel All" the full travel option.
            pathSmoothAction.InterpolateEuclidian = interpolationType == "Euclidian";
            pathSmoothAction.InterpolateTravel = interpolationType == "Travel All";
            pathSmoothAction.InterpolateTravelClosest = interpolationType == "Travel";

            bool interpolateExtAx = (bool)cmd.GetProperty(PN_SmoothExternalAxes).Value;
            pathSmoothAction.InterpolateOrientation = true;
            pathSmoothAction.InterpolateExternalAxes = interpolateExtAx;

            pathSmoothAction.InterpolateInWorldSpace = (string)cmd.GetProperty(PN_InterpolationReference).Value == "World";

            pathSmoothAction.LockAxisCompensation = (bool)cmd.GetProperty(PN_LockAxisCompensation).Value;

            // A false return is reported as missing reference positions.
            if (!pathSmoothAction.ApplyPathSmoothing())
            {
                consoleVm.AppendText("Path Smoothing: Failed to find any reference positions. Please mark at least one position as a reference.");
            }
            else
            {
                consoleVm.AppendText("Path Smoothing: Done using " + pathSmoothAction.ReferencePointCount + " reference points.");
            }
        }
        /// <summary>
        /// Same setup as ExecuteSmoothing, but only the nozzle offset is passed. A false return is
        /// reported as too few reference positions.
        /// </summary>
        public void ExecuteNozzleOffsetting()
        {
            IPropertyContainer cmd = this.Statement;
            ITeachContext teachCnt = Caliburn.Micro.IoC.Get<ITeachContext>();
            IConsoleViewModel consoleVm = Caliburn.Micro.IoC.Get<IConsoleViewModel>();
            IPathSmoothAction pathSmoothAction = Caliburn.Micro.IoC.Get<IPathSmoothAction>();

            pathSmoothAction.TargetFolder = this.Scope;
            pathSmoothAction.TargetTcp = teachCnt.ActiveRobotTarget;

            pathSmoothAction.NozzleOffset = (double)cmd.GetProperty(PN_NozzleOffset).Value;

            if (!pathSmoothAction.ApplyNozzleOffset())
            {
                consoleVm.AppendText("Nozzle Offsetting: Failed to find enough reference positions. Please mark at least two positions as references.");
            }
            else
            {
                consoleVm.AppendText("Nozzle Offsetting: Done using " + pathSmoothAction.ReferencePointCount + " reference points.");
            }
        }

        /// <summary>
        /// Applies the ShowLabels value to the frame sets of every base of the active robot and to
        /// its default base and tool frame sets. It then makes the ReferencePoint property visible
        /// on the first position of each position statement in this scope.
        /// </summary>
        public void UpdateLabelVisibility()
        {
            ITeachContext teachCnt = Caliburn.Micro.IoC.Get<ITeachContext>();
            IConsoleViewModel consoleVm = Caliburn.Micro.IoC.Get<IConsoleViewModel>();

            IPropertyContainer cmd = this.Statement;
            bool showLabels = (bool)cmd.GetProperty(PN_ShowLabels).Value;

            IRobot targetRobot = teachCnt.ActiveRobot;
            if (targetRobot != null)
            {
                foreach (IRobotFrame bas in targetRobot.RobotController.Bases)
                {
                    bas.PositionFrameSet.ShowLabels = showLabels;
                }
                if (targetRobot.RobotController != null)
                {
                    targetRobot.RobotController.BaseListDefaultFrameSet.ShowLabels = showLabels;
                    targetRobot.RobotController.ToolListDefaultFrameSet.ShowLabels = showLabels;
                }
            }

            var positionStatements = Scope.Statements.OfType<IPositionStatement>().ToList();
            foreach (var iterPositionStatement in positionStatements)
            {
                var propRef = iterPositionStatement.Positions[0].GetProperty("ReferencePoint");
                if (propRef != null)
                {
                    if (!propRef.IsVisible)
                    {
                        propRef.IsVisible = true;
                    }
                }
            }

        }
        /// <summary>
        /// Reverses the children in place by moving each statement, from the second onward, to the
        /// front. Example: [A,B,C] becomes [B,A,C] after moving B, then [C,B,A] after moving C. The
        /// count does not change, so the indices stay valid while moving.
        /// </summary>
        private void prop_ReverseChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var folder = Statement as CustomScopeStatementBase;
            for (int it = 0; it < folder.Statements.Count; it++)
            {
                if (it != 0)
                {
                    folder.MoveStatement(folder.Statements[it], 0);
                }
            }
        }

        /// <summary>
        /// Sets ReferencePoint to false on every position of every position statement in this
        /// folder. A position that throws is skipped, so the rest are still cleared.
        /// </summary>
        private void prop_PN_ClearReferencePointsChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var folder = Statement as CustomScopeStatementBase;
            foreach (var iterStatement in folder.Statements)
            {
                if (iterStatement is IPositionStatement)
                {
                    IPositionStatement iterPositionStatement = iterStatement as IPositionStatement;
                    foreach (IPositionFrame iterPosition in iterPositionStatement.Positions)
                    {
                        try
                        {
                            IProperty prop = iterPosition.GetProperty("ReferencePoint");
                            if (prop != null)
                            {
                                prop.Value = false;
                            }
                        }
                        catch (Exception)
                        {

                        }

                    }
                }
            }
        }



        /// <summary>
        /// Deletes all children with cross-job-map selection updates paused, restores them in
        /// finally, then requests a redraw.
        /// </summary>
        private void prop_PN_ClearCurve(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.m_Jobmap.JobMaps.UpdateSelectionAllJobmaps = false;
            try
            {
                
                this.Children.ToArray().ForEach(it =>
                {
                    this.Jobmap.DeleteCommand(it, false);
                });
                
            }
            finally
            {
                this.m_Jobmap.JobMaps.UpdateSelectionAllJobmaps = true;
            }
            Jobmap.JobMaps.RenderService.RequestRender();
        }

        /// <summary>
        /// Writes each remaining property as a child element of the Parameters node produced by the
        /// base, named after the property. Booleans and doubles use XmlConvert's culture-invariant
        /// form, and strings are written as they are. Other types, such as buttons, and empty
        /// values produce no element.
        /// </summary>
        public override XmlElement xmlAdd(XmlElement xmlFatherElement, XmlDocument oDoc)
        {
            XmlElement xmlSelfElement = base.xmlAdd(xmlFatherElement,oDoc);
            XmlNode parametersNode = xmlSelfElement.SelectSingleNode("Parameters");
            var props = this.Statement.Properties;
            foreach(var prop in props)
            {
                if (prop.Name == PN_PathName)
                {
                    continue;
                }
                // Names with a colon or a space are skipped, since they could not serve as plain
                // element names.
                if (prop.Name.Contains(':'))
                {
                    continue;
                }
                if (prop.Name.Contains(' '))
                {
                    continue;
                }

                string valueasstring = string.Empty;
                if(prop.PropertyType == typeof(bool))
                {
                    valueasstring = XmlConvert.ToString((bool)prop.Value);
                }
                else if(prop.PropertyType == typeof(string))
                {
                    valueasstring = (string)prop.Value;
                }
                else if(prop.PropertyType == typeof(double))
                {
                    valueasstring = XmlConvert.ToString((double)prop.Value);
                }

                if(valueasstring != string.Empty)
                {
                    XmlElement parameterNode = oDoc.CreateElement(prop.Name);
                    parameterNode.InnerText = valueasstring;
                    parametersNode.AppendChild(parameterNode);
                }
            }
            return xmlSelfElement;
        }

        /// <summary>
        /// Reads back the values xmlAdd wrote, matching element names to property names with the
        /// same skips. Properties without an element keep their current value. Conversions use
        /// XmlConvert to match xmlAdd, so malformed boolean or number text throws.
        /// </summary>
        public override void xmlGet(XmlElement xmlSubElement)
        {
            base.xmlGet(xmlSubElement);
            XmlNode parametersNode = xmlSubElement.SelectSingleNode("Parameters");
            var props = this.Statement.Properties;
            foreach (var prop in props)
            {
                if(prop.Name == PN_PathName)
                {
                    continue;
                }
                if (prop.Name.Contains(':'))
                {
                    continue;
                }
                if (prop.Name.Contains(' '))
                {
                    continue;
                }

                XmlNode thisnode = parametersNode.SelectSingleNode(prop.Name);
                if(thisnode != null)
                {
                    if (prop.PropertyType == typeof(bool))
                    {
                        prop.Value = XmlConvert.ToBoolean(thisnode.InnerText);
                    }
                    else if (prop.PropertyType == typeof(string))
                    {
                        prop.Value = thisnode.InnerText;
                    }
                    else if (prop.PropertyType == typeof(double))
                    {
                        prop.Value = XmlConvert.ToDouble(thisnode.InnerText);
                    }
                }
                
            }
        }
    }
}
