/*
 * Links a layout component to a base or tool frame of a robot chosen from the job maps, for
 * environment calibration. The robot choice and the frame choice are stored as hidden string
 * properties on the component itself, so the picks stay with the component. The frame list is
 * rebuilt from whichever robot those properties select. TouchupFrame moves the component's
 * calibration frame onto the chosen robot frame. Calibrate instead moves the whole component so
 * its calibration frame lands on that robot frame. Event handlers attached by the lazy getters are
 * removed again in Dispose.
 */
using System;
using System.ComponentModel;
using System.Windows;

using Caliburn.Micro;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using NordaVio.Applications.JobMap;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using NordaVio.Applications.Interfaces;

namespace NordaVio.Applications.ViewModels
{
    public class RobotEnvCalibComponentViewModel : PropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Name of the frame feature that marks the component's calibration point; both calibration
        /// actions look it up or create it under this name.
        /// </summary>
        private const string CALIBRATION_FRAME_NAME = "EnvCalib";
        private const string CALIBRATION_BASE_PROPERTY_NAME = "EnvCalibBaseName";
        private const string CALIBRATION_ROBOT_PROPERTY_NAME = "EnvCalibRobotName";

        /// <summary>
        /// Default robot, used when no robot name is stored; it is also the way to reach the job
        /// maps, message output and render window.
        /// </summary>
        private CmoRobotViewModel m_robot = null;
        private ISimComponent m_Component = null;
        private IProperty<string> m_RobotNameProp = null;

        /// <summary>
        /// Robot whose Bases and Tools collections currently carry the CollectionChanged handler,
        /// kept so the next lookup or Dispose can detach it.
        /// </summary>
        private CmoRobotViewModel m_previousSelectedRobot = null;
        private IProperty<string> m_CalibNameProp = null;

        public RobotEnvCalibComponentViewModel(CmoRobotViewModel robotvm, ISimComponent comp)
        {
            m_Component = comp;

            m_robot = robotvm;
        }

        public ISimComponent Component
        {
            get { return m_Component; }
        }

        public string Name
        {
            get { return Component.Name; }
        }

        /// <summary>
        /// Raised by name after either action creates the feature, so bindings that depend on it
        /// refresh.
        /// </summary>
        public bool hasEnvCalibFrame
        {
            get
            {
                return Component.FindFeature(CALIBRATION_FRAME_NAME) != null;
            }
        }
        /// <summary>
        /// Lazily finds the stored robot-name property on the component, or creates it hidden if
        /// absent. The handler is attached only on first access, because later calls find the field
        /// already set.
        /// </summary>
        private IProperty<string> RobotNameProp
        {
            get
            {
                if (m_RobotNameProp == null)
                {
                    m_RobotNameProp = Component.GetProperty(CALIBRATION_ROBOT_PROPERTY_NAME) as IProperty<string>;
                    if (m_RobotNameProp == null)
                    {
                        m_RobotNameProp = Component.CreateProperty(typeof(string), PropertyConstraintType.EnumeratedValues) as IProperty<string>;
                        m_RobotNameProp.Name = CALIBRATION_ROBOT_PROPERTY_NAME;
                        m_RobotNameProp.IsVisible = false;
                    }
                    if (m_RobotNameProp != null)
                    {
                        var componentProp = m_RobotNameProp as IComponentProperty;
                        // Turned off so that writing a new robot name does not rebuild the
                        // component.
                        componentProp.RebuildsComponentWhenChanged = false;

                        m_RobotNameProp.PropertyChanged += RobotNameProp_PropertyChanged;
                    }
                }
                return m_RobotNameProp;
            }

        }

        /// <summary>
        /// Any change of the stored robot name changes which frames are offered and what the
        /// current frame name means, so all three dependent bindings refresh.
        /// </summary>
        private void RobotNameProp_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("RobotName");
            NotifyOfPropertyChange("CalibNameChoices");
            NotifyOfPropertyChange("CalibName");
        }

        public string RobotName
        {
            get
            {
                // With no property, the robot name reads as empty, which selectedRobot treats as
                // the default robot.
                if (RobotNameProp == null) return "";
                else return RobotNameProp.Value;
            }
            set
            {
                if (RobotNameProp != null)
                {
                    RobotNameProp.Value = value;
                }
            }
        }

        /// <summary>
        /// Rebuilt on every read from all job maps; the leading empty entry stands for the default
        /// robot.
        /// </summary>
        public Collection<string> RobotChoices
        {
            get
            {
                Collection<string> results = new Collection<string>();

                results.Add(string.Empty);
                foreach (IkbJobMap item in m_robot.JobMap.JobMaps.JobMaps)
                {
                    JobMapViewModel jobmapvm = item as JobMapViewModel;
                    if (jobmapvm != null)
                    {
                        results.Add((jobmapvm).Robot.Name);

                        // Removing before adding keeps exactly one handler per robot, even though
                        // this getter runs many times.
                        jobmapvm.Robot.NameChanged -= Robot_NameChanged;
                        jobmapvm.Robot.NameChanged += Robot_NameChanged;
                    }
                }

                return results;
            }
        }

        private void Robot_NameChanged(object sender, EventArgs e)
        {
            NotifyOfPropertyChange("RobotChoices");
        }

        /// <summary>
        /// Reading this has side effects: it moves the CollectionChanged handlers from the previous
        /// robot to the newly resolved one. A blank stored name resolves to the default robot, and
        /// a name with no match resolves to null.
        /// </summary>
        private CmoRobotViewModel selectedRobot
        {
            get
            {
                if (m_previousSelectedRobot != null)
                {
                    m_previousSelectedRobot.Bases.CollectionChanged -= CollectionChanged;
                    m_previousSelectedRobot.Tools.CollectionChanged -= CollectionChanged;
                }

                string robotname = RobotName;
                CmoRobotViewModel result = null;
                if (string.IsNullOrWhiteSpace(robotname))
                {
                    result = m_robot;
                }
                else
                {
                    foreach (IkbJobMap item in m_robot.JobMap.JobMaps.JobMaps)
                    {
                        JobMapViewModel jobmapvm = item as JobMapViewModel;
                        // Exact, case-sensitive match on the robot name; the first matching job
                        // map wins.
                        if (jobmapvm != null && jobmapvm.Robot.Name.Equals(robotname))
                        {
                            result = jobmapvm.Robot;
                            break;
                        }
                    }
                }

                m_previousSelectedRobot = result;

                if (m_previousSelectedRobot != null)
                {
                    m_previousSelectedRobot.Bases.CollectionChanged += CollectionChanged;
                    m_previousSelectedRobot.Tools.CollectionChanged += CollectionChanged;
                }

                return result;
            }
        }
        /// <summary>
        /// A base or tool being added to or removed from the selected robot changes the frame list.
        /// </summary>
        private void CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            NotifyOfPropertyChange("CalibNameChoices");
        }

        /// <summary>
        /// Same lazy find-or-create scheme as RobotNameProp, for the stored frame name.
        /// </summary>
        private IProperty<string> CalibNameProp
        {
            get
            {
                if (m_CalibNameProp == null)
                {
                    m_CalibNameProp = Component.GetProperty(CALIBRATION_BASE_PROPERTY_NAME) as IProperty<string>;
                    if (m_CalibNameProp == null)
                    {
                        m_CalibNameProp = Component.CreateProperty(typeof(string), PropertyConstraintType.EnumeratedValues) as IProperty<string>;
                        m_CalibNameProp.Name = CALIBRATION_BASE_PROPERTY_NAME;
                        m_CalibNameProp.IsVisible = false;
                    }
                    if (m_CalibNameProp != null)
                    {
                        var componentProp = m_CalibNameProp as IComponentProperty;
                        componentProp.RebuildsComponentWhenChanged = false;

                        m_CalibNameProp.PropertyChanged += CalibNameProp_PropertyChanged;
                    }
                }
                return m_CalibNameProp;
            }
        }

        private void CalibNameProp_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of the stored value matters here; other property notifications are
            // ignored.
            if (string.Equals("Value", e.PropertyName))
            {
                NotifyOfPropertyChange("CalibName");
            }
        }

        public string CalibName
        {
            get
            {
                if (CalibNameProp == null) return "";
                else return CalibNameProp.Value;
            }
            set
            {
                if (CalibNameProp != null)
                {
                    CalibNameProp.Value = value;
                }
            }
        }

        /// <summary>
        /// Maps each frame name to a display text of name plus description, after an empty entry
        /// for no selection. Bases come before tools. Names must be unique across both lists,
        /// because Dictionary.Add throws on a repeated key.
        /// </summary>
        public Dictionary<string, string> CalibNameChoices
        {
            get
            {
                // Read once, because every read of selectedRobot re-attaches handlers.
                var selectrobot = selectedRobot;

                Dictionary<string, string> results = new Dictionary<string, string>();

                results.Add(string.Empty, string.Empty);
                if (selectrobot != null)
                {
                    foreach (RobotFrameViewModel item in selectrobot.Bases)
                    {
                        results.Add(item.Name, item.Name + " : " + item.KukasimDescription);
                    }
                    foreach (RobotFrameViewModel item in selectrobot.Tools)
                    {
                        results.Add(item.Name, item.Name + " : " + item.KukasimDescription);
                    }
                }
                return results;
            }
        }

        /// <summary>
        /// Places the component's calibration frame on the chosen robot frame's world pose without
        /// moving the component. An existing frame is changed only after the user confirms.
        /// </summary>
        public void TouchupFrame()
        {
            IFeature calibFeature = null;
            ISimNode calibNode = null;
            IRobotFrame frame = null;
            Matrix calibM, nodeM, newM;

            if (hasEnvCalibFrame)
            {
                MessageBoxResult mbresult = VcMessageBox.Show("Touchup calibration frame", m_robot.JobMaps.LanguageDatabase.GetStr("LBL_UTIL_ENV_CALIBRATION"), MessageBoxButton.YesNo, theme: true);
                if (mbresult == MessageBoxResult.No)
                {
                    return;
                }

                NordaVio.Applications.Helpers.Components.FindFeatureAndNode(m_Component, CALIBRATION_FRAME_NAME, out calibNode, out calibFeature);
            }
            else
            {
                // No calibration frame yet, so one is created on the root feature and attached to
                // the root node.
                calibFeature = m_Component.RootNode.RootFeature.CreateFeature<IFrameFeature>();
                calibNode = m_Component.RootNode;
                calibFeature.Name = CALIBRATION_FRAME_NAME;
                m_robot.JobMaps.Msg.PrintMsg("MSG_FITFRAME_ADDED");

                NotifyOfPropertyChange("hasEnvCalibFrame");
            }

            // Returns quietly when no frame is chosen or the name can't be resolved.
            if (!getCalibrationMatrix(out calibM, out frame))
            {
                return;
            }

            nodeM = calibNode.TransformationInWorld;
            // The feature transform is relative to its node, so nodeM * newM equals calibM: the
            // feature ends at the robot frame's world pose.
            newM = nodeM.Inverse() * calibM;

            calibFeature.TransformationInReference = newM;

            // Needed so the new feature transform takes effect before rendering.
            m_Component.Rebuild();

            m_robot.JobMaps.LANDALIASim.ActiveWindow.Render();
        }


        /// <summary>
        /// Moves the whole component so its calibration frame coincides with the chosen robot
        /// frame, and creates that frame first if the component lacks one.
        /// </summary>
        public void Calibrate()
        {
            if (m_Component == null) return;
            if (m_robot == null) return;

            if (m_Component.IsLocked)
            {
                m_robot.JobMaps.Msg.PrintMsg("Component " + m_Component.Name + " is Locked.");
                return;
            }

            IFeature calibFeature;
            ISimNode calibNode;
            if (!hasEnvCalibFrame)
            {
                calibFeature = m_Component.RootNode.RootFeature.CreateFeature<IFrameFeature>();
                calibNode = m_Component.RootNode;
                calibFeature.Name = CALIBRATION_FRAME_NAME;
                m_robot.JobMaps.Msg.PrintMsg("MSG_FITFRAME_ADDED");

                NotifyOfPropertyChange("hasEnvCalibFrame");
            }

            // Looked up in both cases, so the feature and node come from the same helper whether
            // the frame was just created or already existed.
            NordaVio.Applications.Helpers.Components.FindFeatureAndNode(m_Component, CALIBRATION_FRAME_NAME, out calibNode, out calibFeature);

            IRobotFrame robotframe = null;
            Matrix calibM;
            if (!getCalibrationMatrix(out calibM, out robotframe))
            {
                return;
            }

            // Pose of the calibration frame relative to the component, used to place the root.
            Matrix feture = NordaVio.Applications.Helpers.Components.CalculateFeatureRefComp(m_Component, CALIBRATION_FRAME_NAME);

            Matrix standom = m_Component.RootNode.TransformationInWorld;
            Matrix newstandom = standom * feture;

            // Setting the root to calibM * feture⁻¹ means root * feture equals calibM, so the
            // calibration frame ends exactly at the robot frame.
            Matrix calibfixturem = calibM * feture.Inverse();
            m_Component.RootNode.TransformationInWorld = calibfixturem;

            m_robot.JobMaps.LANDALIASim.ActiveWindow.Render();

            // Runs after rendering the moved component and before the layout is marked modified.
            CorrectRobotFrame(calibM, robotframe);

            m_robot.JobMaps.LANDALIASim.SetLayoutModified();
        }

        /// <summary>
        /// Resolves the stored frame name to a robot frame on the selected robot. It returns false
        /// with an identity matrix and a null frame when the name is blank, no robot is resolved,
        /// or the name matches neither scheme.
        /// </summary>
        private bool getCalibrationMatrix(out Matrix calibM, out IRobotFrame robotframe)
        {
            calibM = Matrix.Identity;
            robotframe = null;
            string calibdata = CalibName;

            if (string.IsNullOrWhiteSpace(calibdata))
            {
                return false;
            }

            var selectrobot = selectedRobot;
            if (selectrobot == null)
            {
                return false;
            }

            // A name counts as a base only if GetBaseDataName gives back the same string for the
            // parsed number. Numbers are one-based: a name parsed as 3 selects index 2. Bases are
            // tried first, so a name valid under both schemes resolves to a base.
            int baseNr = RobotBasesViewModel.GetBaseDataNr(calibdata);
            if (calibdata.Equals(RobotBasesViewModel.GetBaseDataName(baseNr))
                && baseNr >= 1 && baseNr <= ((Collection<RobotBaseViewModel>)selectrobot.Bases).Count)
            {
                robotframe = ((Collection<RobotBaseViewModel>)selectrobot.Bases)[baseNr - 1].RobotFrame;
                calibM = robotframe.TransformationInWorld;

                return true;
            }

            // Same round-trip check as for bases, using the tool naming scheme.
            int toolNr = RobotToolsViewModel.GetToolDataNr(calibdata);
            if (calibdata.Equals(RobotToolsViewModel.GetToolDataName(toolNr))
                && toolNr >= 1 && toolNr <= ((Collection<RobotToolViewModel>)selectrobot.Tools).Count)
            {
                robotframe = ((Collection<RobotToolViewModel>)selectrobot.Tools)[toolNr - 1].RobotFrame;
                calibM = robotframe.TransformationInWorld;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the given world matrix back to the robot frame; a null frame means there is
        /// nothing to update.
        /// </summary>
        private void CorrectRobotFrame(Matrix calibM, IRobotFrame robotframe)
        {
            if (robotframe == null) return;

            robotframe.TransformationInWorld = calibM;
        }


        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Detaches every handler the getters attached. Fields are nulled, so a later read would
        /// re-create the subscriptions.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_RobotNameProp != null)
            {
                m_RobotNameProp.PropertyChanged -= RobotNameProp_PropertyChanged;
                m_RobotNameProp = null;
            }

            if (m_CalibNameProp != null)
            {
                m_CalibNameProp.PropertyChanged -= CalibNameProp_PropertyChanged;
                m_CalibNameProp = null;
            }

            // Robot name handlers are removed from every job map in the global collection,
            // matching the robots that RobotChoices subscribed to.
            var jobmaps = NordaVio.Applications.JobMap.JobMapsViewModel.GlobalJobMaps;
            if (jobmaps != null)
            {
                foreach (IkbJobMap item in jobmaps.JobMaps)
                {
                    var jobmapvm = item as JobMapViewModel;
                    if (jobmapvm != null)
                    {
                        jobmapvm.Robot.NameChanged -= Robot_NameChanged;
                    }
                }
                jobmaps = null;
            }


            if (m_previousSelectedRobot != null)
            {
                m_previousSelectedRobot.Bases.CollectionChanged -= CollectionChanged;
                m_previousSelectedRobot.Tools.CollectionChanged -= CollectionChanged;
                m_previousSelectedRobot = null;
            }
        }
    }
}
