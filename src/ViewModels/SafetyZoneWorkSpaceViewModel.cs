/*
 * Wraps one safety workspace component in the 3D world for a robot's job map. It builds the
 * component with its properties, geometry and a Python script, keeps it attached to the right
 * robot node, and lets the user drag its origin and corners with the translation tool. The
 * constructor either reuses a component that already carries the workspace token or creates a new
 * one. The Component setter then runs checkComponent, which adds any missing Number and button
 * properties, installs the script and subscribes the property handlers; Dispose removes those
 * subscriptions again. Moving the component under another robot hands it to that robot's job map
 * and disposes this instance. xmlAdd writes the property values as numeric codes, xmlImport reads
 * the same codes back, and IsDefaultXml tests whether an element holds only a default name and
 * zero ranges.
 */
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.Langauge;
using NordaVio.Applications.Services;
using NordaVio.Applications.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace NordaVio.Applications.ViewModels
{
    public class SafetyZoneWorkSpaceViewModel : PropertyChangedBase, ISafetyZoneComponent, IDisposable
    {
        /// <summary>
        /// This value is both the token that IsSafetyZoneWorkSpace compares against,
        /// case-insensitively, and the prefix of Name. Changing it therefore affects whether
        /// components that were saved with the old token are still recognised.
        /// </summary>
        public const string C_TOKEN = "SafetyWorkSpace";
        /// <summary>
        /// These property names are shared by createComponent, checkComponent, the handlers,
        /// Dispose and the XML code. The Move_* names are also hard-coded in the Python visibility
        /// script, so a rename has to be made in both places.
        /// </summary>
        const string PN_Reference_system = "Reference_system";
        const string PN_Number = "Number";
        const string PN_MoveOrigin = "Move_Origin";
        const string PN_MoveMax = "Move_Max";
        const string PN_MoveMin = "Move_Min";

        /// <summary>
        /// This is null only when the constructor gets no component and makeComponent is false. The
        /// property handlers are subscribed only when it is non-null, and Name and Dispose check it
        /// themselves.
        /// </summary>
        private ISimComponent m_Component;

        /// <summary>
        /// This is the job map whose robot owns the zone. It supplies the robot, the controller's
        /// world node, the world, and the language and render services.
        /// </summary>
        JobMapViewModel m_JobMap;

        /// <summary>
        /// comp is kept only when it already carries the workspace token or when makeComponent is
        /// false; otherwise a new component is built. For example, a plain non-workspace component
        /// with makeComponent true is replaced by a new one, while null with makeComponent false
        /// leaves Component null and skips every subscription.
        /// </summary>
        public SafetyZoneWorkSpaceViewModel(JobMapViewModel jobmap, ISimComponent comp = null, bool makeComponent = true)
        {
            if (jobmap == null)
            {
                throw new ArgumentNullException(nameof(jobmap));
            }
            // JobMap has to be assigned before Component, because createComponent and
            // checkComponent read JobMap to reach the world and the robot.
            JobMap = jobmap;
            if ((comp == null || !IsSafetyZoneWorkSpace(comp)) && makeComponent)
            {
                Component = createComponent();
            }
            else
            {
                Component = comp;
            }
            // Subscriptions are made only for a real component, so a view model without one
            // ignores both controller and parent events.
            if (Component != null)
            {
                // Both handlers are removed again in Dispose. The controller handler re-attaches
                // $WORLD zones when the robot's world node is replaced, and the parent handler
                // detects the zone being moved under another robot.
                JobMap.Robot.Controller.RobotWorldNodeChanged += Controller_RobotWorldNodeChanged;
                Component.ParentChanged += Component_ParentChanged;
                // The component's own transform is reset to identity, so its root sits on the
                // parent node's frame and any positional offset is carried by the Origin_* values.
                Component.TransformationInReference = VisualComponents.Create3D.Matrix.Identity;
            }
        }

        /// <summary>
        /// Decides whether a change of parent means the zone now belongs to another robot. It
        /// returns without change when there is no new parent, when the parent is the world root,
        /// or when it is still this robot's component or world node. Only a parent that matches
        /// another job map's robot starts the handover below.
        /// </summary>
        private void Component_ParentChanged(object sender, EventArgs e)
        {
            if (m_Component == null)
            {
                return;
            }
            if (m_JobMap == null)
            {
                return;
            }
            if (m_Component?.RootNode?.Parent == null)
            {
                return;
            }
            // Being dropped onto the world root keeps the zone with its current job map.
            if (m_Component.RootNode.Parent == JobMap.JobMaps.LANDALIASim.World.WorldRoot)
            {
                return;
            }
            // The zone is still attached to this robot's component or its controller's world node,
            // so there is nothing to hand over.
            if (m_Component.RootNode.Parent.Component == m_JobMap.Robot.Component || m_Component.RootNode.Parent == m_JobMap.Robot.Controller.RobotWorldNode)
            {
                return;
            }

            //if it gets here it has been moved to another or another robot, lets find out!
            foreach (JobMapViewModel j in JobMapsViewModel.GlobalJobMaps.JobMaps)
            {
                // This checks the same two attachment points that the test above accepts for this
                // robot, now for each global job map's robot.
                if (m_Component.RootNode.Parent.Component == j.Robot.Component || m_Component.RootNode.Parent == j.Robot.Controller.RobotWorldNode)
                {
                    //found it, we can now delete ourselves
                    m_JobMap.Robot.SafetyZone.Children.Remove(m_Component);
                    // The new view model receives the existing component, which already carries
                    // the token, so its constructor reuses the component rather than creating
                    // another and then subscribes its own handlers.
                    j.Robot.SafetyZone.Children.Add(new SafetyZoneWorkSpaceViewModel(j, m_Component));
                    // Disposing after the handover unsubscribes this instance from the component
                    // and from the old controller, so only the new view model reacts to later
                    // changes. The return ends the search at the first matching job map.
                    Dispose();
                    return;
                }
            }
            //otherwise nothing happens, so the space just lives in our world anyway.
        }

        /// <summary>
        /// Only zones whose Reference_system is $WORLD follow the controller's new world node;
        /// $ROBROOT zones stay on the robot root. The sender is cast to IRobotController to get the
        /// new node.
        /// </summary>
        private void Controller_RobotWorldNodeChanged(object sender, EventArgs e)
        {
            var x = Component.GetProperty(PN_Reference_system);
            // The value is read as a string. A non-string value becomes null here and never
            // matches $WORLD, so the component is not re-attached.
            if (string.Equals("$WORLD", x.Value as string, StringComparison.InvariantCultureIgnoreCase))
            {
                Component.RootNode.AttachTo((sender as IRobotController).RobotWorldNode);
            }
        }

        /// <summary>
        /// Builds the name from the token plus the Number property formatted to two digits: Number
        /// 3 gives "SafetyWorkSpace03" and 12 gives "SafetyWorkSpace12". Value is cast to int, so
        /// Number must hold an int. Without a component the bare token is returned.
        /// </summary>
        public string Name => m_Component != null ? C_TOKEN + ((int)m_Component.GetProperty(PN_Number).Value).ToString("00") : C_TOKEN;

        public ISimComponent Component
        {
            get => m_Component;
            // m_Component is set first because checkComponent reads the field rather than its
            // argument. Notifications follow for both Component and Name, since Name is derived
            // from the component's Number.
            private set
            {
                m_Component = value;
                // A rename of the component raises the Component and Name notifications through
                // ComponentName_PropertyChanged; Dispose removes this subscription.
                if (m_Component != null)
                    m_Component.GetProperty("Name").PropertyChanged += ComponentName_PropertyChanged;
                checkComponent(m_Component);
                NotifyOfPropertyChange(nameof(Component));
                NotifyOfPropertyChange(nameof(Name));
            }
        }

        public JobMapViewModel JobMap
        {
            get => m_JobMap;
            private set
            {
                m_JobMap = value;
                NotifyOfPropertyChange(nameof(JobMap));
            }
        }

        /// <summary>
        /// Needs m_JobMap to be set, which the constructor guarantees by throwing on a null job
        /// map.
        /// </summary>
        public string ImageSvg => m_JobMap.JobMaps.LanguageDatabase.GetStr("PATH_SAFETYZONE_WORKSPACE");

        /// <summary>
        /// Brings a newly created or loaded component up to what the view model needs. It adds
        /// Number and the three Move_* button properties when they are absent, rewrites the
        /// SpaceChangeScript, and subscribes the button and Reference_system handlers.
        /// Reference_system is fetched without a null check, so the component must already have it.
        /// </summary>
        private void checkComponent(ISimComponent comp)
        {
            if (comp == null)
            {
                return;
            }
            // A component from createComponent already has Number; this branch numbers components
            // that were loaded without one.
            if (!cksTokens.HasProperty(m_Component, PN_Number))
            {
                //if we dont have a number we are probably the first zone -.-, now we need to first figure out how many zones exist!
                int number = 0;
                // Counts workspace components in world order up to and including this one, so the
                // result is this component's position among them. For example, world order [zoneA,
                // robot, zoneB (this), zoneC] gives 2. If this component is not in the list, the
                // count of all workspace components is used.
                var zones = JobMap.JobMaps.LANDALIASim.World.Components;
                foreach (var z in zones)
                {
                    if (IsSafetyZoneWorkSpace(z))
                    {
                        number++;
                        if (z == m_Component)
                        {
                            break;
                        }
                    }
                }
                // xmlImport later overwrites this value when the imported element has a Number
                // attribute.
                m_Component.CreatePoperty(PN_Number, number, PropertyConstraintType.ReadOnly, true, true, true, false, false, false, false);
            }

            // Each button property is looked up first and created only when it is missing, so
            // loading a saved component adds no duplicates. The handler is attached in either
            // case.
            var prop = m_Component.GetProperty(PN_MoveOrigin);
            if (prop == null)
            {
                prop = m_Component.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.ReadOnly);
                prop.Name = PN_MoveOrigin;
            }
            prop.PropertyChanged += MoveOrigin_PropertyChanged;
            prop = m_Component.GetProperty(PN_MoveMax);
            if (prop == null)
            {
                prop = m_Component.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.ReadOnly);
                prop.Name = PN_MoveMax;
            }
            prop.PropertyChanged += MoveMax_PropertyChanged;
            prop = m_Component.GetProperty(PN_MoveMin);
            if (prop == null)
            {
                prop = m_Component.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.ReadOnly);
                prop.Name = PN_MoveMin;
            }
            prop.PropertyChanged += MoveMin_PropertyChanged;
            // The script is regenerated on every check, so a saved component always ends up with
            // the current script text even if it already had one.
            CheckCreateSpaceChangeScript(m_Component);
            var p = m_Component.GetProperty(PN_Reference_system);
            // Switching between $WORLD and $ROBROOT re-attaches the component as soon as the value
            // changes.
            p.PropertyChanged += ReferenceSystem_PropertyChanged;
        }

        /// <summary>
        /// Re-attaches the component when Reference_system changes. $ROBROOT attaches it to the
        /// robot's root node; any other value, including an unexpected string, attaches it to the
        /// controller's world node. A render is then requested so the new placement shows. Unlike
        /// Controller_RobotWorldNodeChanged, this comparison is case-sensitive.
        /// </summary>
        private void ReferenceSystem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Value changes move the component; notifications about other members of the
            // property are ignored.
            if (e.PropertyName != nameof(IProperty.Value))
                return;
            // The fallback $WORLD leads to the world-node branch below.
            string refSys = m_Component.TryGetPropertyVal(PN_Reference_system, "$WORLD");
            if (refSys == "$ROBROOT")
            {
                m_Component.RootNode.AttachTo(JobMap.Robot.robot.RootNode);
            }
            else
            {
                m_Component.RootNode.AttachTo(JobMap.Robot.Controller.RobotWorldNode);
            }
            JobMap.JobMaps.RenderService.RequestRender();
        }

        /// <summary>
        /// This field is shared by the three Move_* handlers and their TransformationChanged
        /// callbacks. Each button press replaces it, and the callbacks read _service.Target when
        /// the event fires, so they always work on the most recently created manipulation target.
        /// </summary>
        private ITranslationRotationService _service;

        /// <summary>
        /// Opens the translation tool on the zone origin. It creates a non-visual manipulation
        /// target and places it at the component's world transform times the origin frame. It then
        /// hooks OriginTarget_TransformationChanged and publishes a ToggleManipulationToolMessage
        /// in translation mode.
        /// </summary>
        private void MoveOrigin_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IProperty.Value))
                return;
            _service = IoC.Get<ITranslationRotationService>();
            _service.Target = _service.CreateNonvisualManipulationTarget();


            Matrix pos = new Matrix();
            // Builds the same frame as the Origin getter: translations X, Y, Z and rotations A, B,
            // C, each read with a default of 0.0.
            var frame = new rFrame();
            frame.X = m_Component.TryGetPropertyVal("Origin_X", 0.0);
            frame.Y = m_Component.TryGetPropertyVal("Origin_Y", 0.0);
            frame.Z = m_Component.TryGetPropertyVal("Origin_Z", 0.0);
            frame.A = m_Component.TryGetPropertyVal("Origin_A", 0.0);
            frame.B = m_Component.TryGetPropertyVal("Origin_B", 0.0);
            frame.C = m_Component.TryGetPropertyVal("Origin_C", 0.0);
            pos = frame.GetMatrix();
            pos = Component.TransformationInWorld * pos; // put it into world coords.
            _service.Position = pos;
            // The target was created just above, so this subscription is to the new target only.
            _service.Target.TransformationChanged += OriginTarget_TransformationChanged;

            // The tool is shown through a message on the event aggregator. The manipulate view
            // model is switched to translation directly before the message is published.
            var mess = new ToggleManipulationToolMessage();
            mess.ShowTool = true;
            mess.ManipulationMode = ManipulationMode.Translation;
            var plotV = IoC.Get<IManipulateViewModel>();
            plotV.ActiveManipulationMode = ManipulationMode.Translation;
            IoC.Get<IEventAggregator>().Publish(mess);
        }

        /// <summary>
        /// Converts the dragged handle from world coordinates back into the component's frame by
        /// multiplying with the inverse of TransformationInWorld, which reverses the step in
        /// MoveOrigin_PropertyChanged. The int cast truncates positions to whole units: 123.7
        /// becomes 123.0 and -5.9 becomes -5.0. The angles A, B and C are stored without rounding.
        /// </summary>
        private void OriginTarget_TransformationChanged(object sender, EventArgs e)
        {
            var comp = Component;
            var newref = _service.Target.HandleReferenceInWorld;
            newref = Component.TransformationInWorld.Inverse() * newref;
            var frame = newref.GetFrame();
            comp.GetProperty("Origin_X").Value = Convert.ToDouble((int)frame.X);
            comp.GetProperty("Origin_Y").Value = Convert.ToDouble((int)frame.Y);
            comp.GetProperty("Origin_Z").Value = Convert.ToDouble((int)frame.Z);
            comp.GetProperty("Origin_A").Value = frame.A;
            comp.GetProperty("Origin_B").Value = frame.B;
            comp.GetProperty("Origin_C").Value = frame.C;
        }

        //transformation relative to origin.
        private Matrix Origin
        {
            // Reads Origin_X through Origin_C with 0.0 defaults and turns them into a matrix
            // through rFrame.GetMatrix. MoveMax and MoveMin place their corners at
            // TransformationInWorld * Origin * corner, which matches how the XMin/XMax transform
            // feature is nested under the origin feature.
            get
            {
                var frame = new rFrame();
                frame.X = m_Component.TryGetPropertyVal("Origin_X", 0.0);
                frame.Y = m_Component.TryGetPropertyVal("Origin_Y", 0.0);
                frame.Z = m_Component.TryGetPropertyVal("Origin_Z", 0.0);
                frame.A = m_Component.TryGetPropertyVal("Origin_A", 0.0);
                frame.B = m_Component.TryGetPropertyVal("Origin_B", 0.0);
                frame.C = m_Component.TryGetPropertyVal("Origin_C", 0.0);
                return frame.GetMatrix();
            }
            // Writes all six values without rounding, whereas OriginTarget_TransformationChanged
            // truncates the translations.
            set
            {
                rFrame frame = value.GetFrame();
                Component.GetProperty("Origin_X").Value = frame.X;
                Component.GetProperty("Origin_Y").Value = frame.Y;
                Component.GetProperty("Origin_Z").Value = frame.Z;
                Component.GetProperty("Origin_A").Value = frame.A;
                Component.GetProperty("Origin_B").Value = frame.B;
                Component.GetProperty("Origin_C").Value = frame.C;
            }
        }

        /// <summary>
        /// Follows the same flow as MoveOrigin_PropertyChanged, but the target starts at the
        /// XMax/YMax/ZMax corner expressed in the origin frame, and its callback writes XMax, YMax
        /// and ZMax. Only translations are read, since the corner has no orientation of its own.
        /// </summary>
        private void MoveMax_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IProperty.Value))
                return;
            _service = IoC.Get<ITranslationRotationService>();
            _service.Target = _service.CreateNonvisualManipulationTarget();


            Matrix pos = new Matrix();
            var frame = new rFrame();
            frame.X = m_Component.TryGetPropertyVal("XMax", 0.0);
            frame.Y = m_Component.TryGetPropertyVal("YMax", 0.0);
            frame.Z = m_Component.TryGetPropertyVal("ZMax", 0.0);
            pos = frame.GetMatrix();
            // Example: with the component at the world origin, Origin_X 500 and no rotations, an
            // XMax of 1000 puts the handle at world X 1500.
            pos = Component.TransformationInWorld * Origin * pos;
            _service.Position = pos;
            _service.Target.TransformationChanged += MaxTarget_TransformationChanged;

            var mess = new ToggleManipulationToolMessage();
            mess.ShowTool = true;
            mess.ManipulationMode = ManipulationMode.Translation;
            var plotV = IoC.Get<IManipulateViewModel>();
            plotV.ActiveManipulationMode = ManipulationMode.Translation;
            IoC.Get<IEventAggregator>().Publish(mess);
        }

        /// <summary>
        /// Maps the handle back through the inverse of (TransformationInWorld * Origin), so the
        /// stored values are relative to the zone origin, then truncates them to whole numbers.
        /// Continuing the example, dragging the handle to world X 1800.6 stores XMax 1300.0.
        /// </summary>
        private void MaxTarget_TransformationChanged(object sender, EventArgs e)
        {
            var comp = Component;
            var newref = _service.Target.HandleReferenceInWorld;
            newref = (Component.TransformationInWorld * Origin).Inverse() * newref;
            var frame = newref.GetFrame();
            comp.GetProperty("XMax").Value = Convert.ToDouble((int)frame.X);
            comp.GetProperty("YMax").Value = Convert.ToDouble((int)frame.Y);
            comp.GetProperty("ZMax").Value = Convert.ToDouble((int)frame.Z);
        }

        /// <summary>
        /// Mirrors MoveMax_PropertyChanged for the XMin/YMin/ZMin corner. Both corners feed the
        /// extent expression of the geometry: XMin 200 and XMax 1000 give an X extent of 800.
        /// </summary>
        private void MoveMin_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IProperty.Value))
                return;
            _service = IoC.Get<ITranslationRotationService>();
            _service.Target = _service.CreateNonvisualManipulationTarget();


            Matrix pos = new Matrix();
            var frame = new rFrame();
            frame.X = m_Component.TryGetPropertyVal("XMin", 0.0);
            frame.Y = m_Component.TryGetPropertyVal("YMin", 0.0);
            frame.Z = m_Component.TryGetPropertyVal("ZMin", 0.0);
            pos = frame.GetMatrix();
            pos = Component.TransformationInWorld * Origin * pos;
            _service.Position = pos;
            _service.Target.TransformationChanged += MinTarget_TransformationChanged;

            var mess = new ToggleManipulationToolMessage();
            mess.ShowTool = true;
            mess.ManipulationMode = ManipulationMode.Translation;
            var plotV = IoC.Get<IManipulateViewModel>();
            plotV.ActiveManipulationMode = ManipulationMode.Translation;
            IoC.Get<IEventAggregator>().Publish(mess);
        }

        /// <summary>
        /// Applies the same back-conversion and truncation as MaxTarget_TransformationChanged, but
        /// writes to the Min corner.
        /// </summary>
        private void MinTarget_TransformationChanged(object sender, EventArgs e)
        {
            var comp = Component;
            var newref = _service.Target.HandleReferenceInWorld;
            newref = (Component.TransformationInWorld * Origin).Inverse() * newref;
            var frame = newref.GetFrame();
            comp.GetProperty("XMin").Value = Convert.ToDouble((int)frame.X);
            comp.GetProperty("YMin").Value = Convert.ToDouble((int)frame.Y);
            comp.GetProperty("ZMin").Value = Convert.ToDouble((int)frame.Z);
        }

        /// <summary>
        /// This runs for any change notification from the Name property, not only Value ones, so
        /// bindings to Component and Name refresh whenever that property reports a change.
        /// </summary>
        private void ComponentName_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(nameof(Component));
            NotifyOfPropertyChange(nameof(Name));
        }

        /// <summary>
        /// The token returned by cksTokens.GetToken is compared with C_TOKEN case-insensitively;
        /// the component's name plays no part in this method.
        /// </summary>
        public static bool IsSafetyZoneWorkSpace(ISimComponent comp)
        {
            return string.Equals(cksTokens.GetToken(comp), C_TOKEN, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Builds a new workspace component in the world. It creates the property set, the three
        /// Move_* buttons, the SpaceChangeScript and a feature tree that draws the zone as scaled
        /// unit blocks. It then attaches the component to the controller's world node, locks it and
        /// rebuilds it. It relies on JobMap already being set, which the constructor ensures before
        /// calling it.
        /// </summary>
        private ISimComponent createComponent()
        {
            // The axis index is formatted with the invariant culture so the property names do not
            // depend on the machine's locale.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var result = JobMap.JobMaps.LANDALIASim.World.CreateComponent(JobMap.Robot.Name + "_SafetyWorkSpace");
            IProperty prop;
            //first figure out the number of the workspace based on the number of safety configs
            //the safety zones will have the number of space config + 1
            var x = JobMap.JobMaps.LANDALIASim.World.Components.Where((c) => { return IsSafetyZoneWorkSpace(c); }).Count();
            result.CreatePoperty(PN_Number, x + 1, PropertyConstraintType.ReadOnly, isVisible: true, canRead: true);
            result.CreatePoperty("Token", C_TOKEN, PropertyConstraintType.ReadOnly, isVisible: false, canRead: true);
            // The choice strings here are the exact values that xmlAdd and xmlImport switch on and
            // that the switch feature expressions compare with. A changed spelling falls through
            // to the defaults in those places.
            result.CreatePoperty("Type", "working space", isEditable: true, isClearable: true,
                choices: new string[] { "working space", "protected space" });
            result.CreatePoperty("Activation", "always off", canRead: true, isClearable: true, isEditable: true,
              choices: new string[] { "always off", "always active", "by input" });
            prop = result.CreatePoperty("Space_Type", "Cartesian space", canRead: true, isClearable: true, isEditable: true,
              choices: new string[] { "Cartesian space", "Axis space" });
            result.CreatePoperty("Stop_at_boundaries", true, PropertyConstraintType.ReadOnly, isVisible: true, isClearable: true, isEditable: true);
            // V_Max is limited to 0.5..30000 and starts at the upper limit, which is also the
            // fallback that xmlAdd passes.
            prop = result.CreatePoperty("V_Max", 30000.0, 0.5, 30000.0, canRead: true, isClearable: true, isEditable: true);
            result.CreatePoperty("Vmax_valid_if", "not used", canRead: true, isClearable: true, isEditable: true, choices: new string[]
              { "not used", "Space not violated", "Space violated"});
            result.CreatePoperty("Stop_if_mastering_test_not_yet_done", false, PropertyConstraintType.ReadOnly, isVisible: true, isClearable: true,
              isEditable: true);
            // The default is $WORLD, but the component is attached to the controller's world node
            // at the end either way. That is the same node the $WORLD branch of
            // ReferenceSystem_PropertyChanged uses.
            result.CreatePoperty(PN_Reference_system, "$WORLD", canRead: true, isClearable: true, isEditable: true,
              choices: new string[] {"$WORLD",
  "$ROBROOT"});
            // Translations allow ±30000. The rotations allow ±180 for A and C but only ±90 for B.
            prop = result.CreatePoperty("Origin_X", 0.0, -30000.0, 30000.0, canRead: true, isClearable: true, isEditable: true);
            prop = result.CreatePoperty("Origin_Y", 0.0, -30000.0, 30000.0, canRead: true, isClearable: true, isEditable: true);
            prop = result.CreatePoperty("Origin_Z", 0.0, -30000.0, 30000.0, canRead: true, isClearable: true, isEditable: true);
            prop = result.CreatePoperty("Origin_A", 0.0, -180.0, 180.0, canRead: true, isClearable: true, isEditable: true);
            prop = result.CreatePoperty("Origin_B", 0.0, -90.0, 90.0, canRead: true, isClearable: true, isEditable: true);
            prop = result.CreatePoperty("Origin_C", 0.0, -180.0, 180.0, canRead: true, isClearable: true, isEditable: true);
            prop = result.CreatePoperty("XMin", 0.0, -30000.0, 30000.0, canRead: true, isClearable: true, isEditable: true);
            prop = result.CreatePoperty("YMin", 0.0, -30000.0, 30000.0, canRead: true, isClearable: true, isEditable: true);
            prop = result.CreatePoperty("ZMin", 0.0, -30000.0, 30000.0, canRead: true, isClearable: true, isEditable: true);
            // The default extent runs from the Min corner 0,0,0 to the Max corner 1000,1000,1000.
            prop = result.CreatePoperty("XMax", 1000.0, -30000.0, 30000.0, canRead: true, isClearable: true, isEditable: true);
            prop = result.CreatePoperty("YMax", 1000.0, -30000.0, 30000.0, canRead: true, isClearable: true, isEditable: true);
            prop = result.CreatePoperty("ZMax", 1000.0, -30000.0, 30000.0, canRead: true, isClearable: true, isEditable: true);
            // Creates 24 axis slots whatever the robot's joint count; xmlAdd writes only as many
            // axes as the robot has joints. Names are padded to two digits, so i = 7 gives
            // Axis_07_Enabled, Axis_07_Min and Axis_07_Max. This is the same pattern the Python
            // script builds with zfill(2).
            for (int i = 1; i <= 24; i++)
            {
                string axis = "Axis_" + i.ToString(inv).Trim().PadLeft(2, '0') + "_";
                // The axis slots start hidden. The SpaceChangeScript shows them only in Axis
                // space, and shows Min and Max only when the slot's Enabled is true.
                result.CreatePoperty(axis + "Enabled", false, PropertyConstraintType.ReadOnly, isVisible: false, isClearable: true, isEditable: true);
                result.CreatePoperty(axis + "Min", 0.0, -30000.0, 30000.0, isVisible: false, canRead: true, isClearable: true, isEditable: true);
                result.CreatePoperty(axis + "Max", 0.0, -30000.0, 30000.0, isVisible: false, canRead: true, isClearable: true, isEditable: true);
            }
            // The buttons are created here without a check. checkComponent, which runs later
            // through the Component setter, finds them by name and only adds the handlers.
            prop = result.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.ReadOnly);
            prop.Name = PN_MoveOrigin;
            prop = result.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.ReadOnly);
            prop.Name = PN_MoveMax;
            prop = result.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.ReadOnly);
            prop.Name = PN_MoveMin;
            // The script is installed here and again by checkComponent. The second call overwrites
            // the same SpaceChangeScript behavior rather than adding another one.
            CheckCreateSpaceChangeScript(result);
            // This switch's Choice expression evaluates to 1 for Cartesian space and 0 for any
            // other Space_Type.
            var visibility = result.RootNode.RootFeature.CreateFeature<ISwitchFeature>();
            visibility.GetProperty("Choice").Value = "(Space_Type==\"Cartesian space\") ";
            // The transform translates by Origin_X/Y/Z and then rotates about Z by A, Y by B and X
            // by C, using the same six values the Origin getter turns into a matrix.
            var origin = result.RootNode.RootFeature.CreateFeature<ITransformFeature>();
            origin.Expression = "Tx(Origin_X).Ty(Origin_Y).Tz(Origin_Z).Rz(Origin_A).Ry(Origin_B).Rx(Origin_C)";
            // This feature is nested under the origin. It moves to the Min corner and scales by
            // the extents, which turns the 1x1x1 blocks below into the zone box. For example, XMin
            // 200 and XMax 1000 give a translation of 200 and a scale of 800 along X.
            var maxextend = origin.CreateFeature<ITransformFeature>();
            maxextend.Expression = "Tx(XMin).Ty(YMin).Tz(ZMin).Sx(XMax-XMin).Sy(YMax-YMin).Sz(ZMax-ZMin)";
            // Choice evaluates to 2 for "working space" and to 1 for any other Type. The two
            // blocks below are created in that order, the green one first and the red one second.
            var space = maxextend.CreateFeature<ISwitchFeature>();
            space.GetProperty("Choice").Value = "(Type==\"working space\") + 1 ";
            var nonv = space.CreateFeature<IBlockFeature>();
            // The dimensions are expression strings of 1, so the parent scale alone sets the box
            // size.
            nonv.GetProperty("Length").Value = "1";
            nonv.GetProperty("Width").Value = "1";
            nonv.GetProperty("Height").Value = "1";
            nonv.GetProperty("Material").Value = m_JobMap.JobMaps.LANDALIASim.FindMaterial("transp_green", false);
            var protective = space.CreateFeature<IBlockFeature>();
            protective.GetProperty("Length").Value = "1";
            protective.GetProperty("Width").Value = "1";
            protective.GetProperty("Height").Value = "1";
            protective.GetProperty("Material").Value = m_JobMap.JobMaps.LANDALIASim.FindMaterial("transp_red", false);

            //attach to robot
            result.RootNode.AttachTo(JobMap.Robot.Controller.RobotWorldNode);
            // Rebuild is called only after all properties and features exist, so the feature
            // expressions are evaluated with them. The render request then shows the result.
            result.GetProperty("Category").Value = "Safety Configuration";
            result.IsLocked = true;
            result.Rebuild();
            JobMap.JobMaps.RenderService.RequestRender();
            return result;
        }

        /// <summary>
        /// Builds the Python source that toggles property visibility with Space_Type and installs
        /// it as the component's SpaceChangeScript behavior. The behavior is created only when
        /// FindBehavior returns none. The method is static and touches only the component passed
        /// in, so createComponent can call it before the component is wrapped.
        /// </summary>
        private static void CheckCreateSpaceChangeScript(ISimComponent result)
        {
            StringBuilder pythonScript = new StringBuilder();
            pythonScript.AppendLine("from vcScript import *");
            pythonScript.AppendLine("");
            pythonScript.AppendLine("comp = getComponent()");
            pythonScript.AppendLine("app = getApplication()");
            pythonScript.AppendLine("");
            // In Cartesian space v is True: the Origin, Min, Max and Move_* properties are shown
            // and every axis slot is hidden. In Axis space the Enabled flags are shown, and each
            // Min/Max pair is shown only when its Enabled is True.
            pythonScript.AppendLine("def OnSpace_TypeChanged(prop):");
            pythonScript.AppendLine("  v = (Space_Type_prop.Value == \"Cartesian space\")");
            pythonScript.AppendLine("  comp.getProperty(\"Origin_X\").IsVisible = v ");
            pythonScript.AppendLine("  comp.getProperty(\"Origin_Y\").IsVisible = v ");
            pythonScript.AppendLine("  comp.getProperty(\"Origin_Z\").IsVisible = v ");
            pythonScript.AppendLine("  comp.getProperty(\"Origin_A\").IsVisible = v ");
            pythonScript.AppendLine("  comp.getProperty(\"Origin_B\").IsVisible = v ");
            pythonScript.AppendLine("  comp.getProperty(\"Origin_C\").IsVisible = v ");
            pythonScript.AppendLine("  comp.getProperty(\"XMin\").IsVisible = v ");
            pythonScript.AppendLine("  comp.getProperty(\"YMin\").IsVisible = v ");
            pythonScript.AppendLine("  comp.getProperty(\"ZMin\").IsVisible = v ");
            pythonScript.AppendLine("  comp.getProperty(\"XMax\").IsVisible = v ");
            pythonScript.AppendLine("  comp.getProperty(\"YMax\").IsVisible = v ");
            pythonScript.AppendLine("  comp.getProperty(\"ZMax\").IsVisible = v");
            pythonScript.AppendLine("  comp.getProperty(\"Move_Origin\").IsVisible = v");
            pythonScript.AppendLine("  comp.getProperty(\"Move_Max\").IsVisible = v");
            pythonScript.AppendLine("  comp.getProperty(\"Move_Min\").IsVisible = v");
            pythonScript.AppendLine("");
            // range(1,25) covers axes 1 to 24, matching the 24 slots created in createComponent.
            pythonScript.AppendLine("  for i in range(1,25):");
            pythonScript.AppendLine("    sa = \"Axis_\" + str(i).zfill(2) + \"_\"");
            pythonScript.AppendLine("    comp.getProperty(sa + \"Enabled\").IsVisible = not v ");
            pythonScript.AppendLine("    v2 = comp.getProperty(sa + \"Enabled\").Value");
            pythonScript.AppendLine("    comp.getProperty(sa + \"Min\").IsVisible = (not v) and v2");
            pythonScript.AppendLine("    comp.getProperty(sa + \"Max\").IsVisible = (not v) and v2");
            pythonScript.AppendLine("  #endfor");
            pythonScript.AppendLine(" ");
            pythonScript.AppendLine("#enddef");
            pythonScript.AppendLine("");
            // The handler is bound to Space_Type and to all 24 Enabled properties, so ticking an
            // axis reveals its bounds straight away.
            pythonScript.AppendLine("Space_Type_prop = comp.getProperty(\"Space_Type\")");
            pythonScript.AppendLine("Space_Type_prop.OnChanged = OnSpace_TypeChanged");
            pythonScript.AppendLine("props = []");
            pythonScript.AppendLine("for i in range(1,25):");
            pythonScript.AppendLine("  sa = \"Axis_\" + str(i).zfill(2) + \"_\"");
            pythonScript.AppendLine("  prop = comp.getProperty(sa + \"Enabled\")");
            pythonScript.AppendLine("  props.append(prop)");
            pythonScript.AppendLine("  prop.OnChanged = OnSpace_TypeChanged");
            pythonScript.AppendLine("");

            // Looking the behavior up by name means repeated calls replace the script text of the
            // existing behavior instead of adding another one.
            var script = result.FindBehavior("SpaceChangeScript") as IPythonScript;
            if (script == null)
            {
                script = result.RootNode.CreateBehaviorByType(BehaviorType.PythonScript) as IPythonScript;
                script.Name = "SpaceChangeScript";
            }
            script.Script = pythonScript.ToString();
        }

        /// <summary>
        /// Reports whether an exported WorkspaceMonitoring element still holds default content. The
        /// name must be "Space" plus the Number attribute, with no space as xmlAdd builds it, or
        /// the other accepted form. Every value under AxisRange and CartesianRange must also parse
        /// to 0. For example, Name "Space2" with Number "2" passes the name test, but "Space 2"
        /// does not. Other children, such as Activation, are not inspected.
        /// </summary>
        public static bool IsDefaultXml(XmlElement workSpaceElement)
        {
            //first check name
            //"Raum " + number is accepted as default name as well
            if (!workSpaceElement.GetAttribute("Name").Equals("Space" + workSpaceElement.GetAttribute(PN_Number)) &&
                !workSpaceElement.GetAttribute("Name").Equals("Raum " + workSpaceElement.GetAttribute(PN_Number)))
            {
                return false;
            }
            // The foreach casts every child to XmlElement, so the element is expected to contain
            // only element children.
            foreach (XmlElement node in workSpaceElement.ChildNodes)
            {
                switch (node.Name)
                {
                    // The children of each Axis element are parsed, so an AxisEnabled of 1 makes
                    // the element non-default just as a non-zero bound does.
                    case "AxisRange": //then iterate over all axis
                        {
                            foreach (XmlElement axis in node.ChildNodes)
                            {
                                foreach (XmlElement axisLow in axis.ChildNodes)
                                {
                                    if (XmlConvert.ToDouble(axisLow.InnerText) != 0)
                                    {
                                        return false;
                                    }
                                }
                            }
                            break;
                        }
                    case "CartesianRange":
                        {
                            foreach (XmlElement pos in node.ChildNodes)
                            {
                                if (XmlConvert.ToDouble(pos.InnerText) != 0)
                                {
                                    return false;
                                }
                            }
                            break;
                        }
                }
            }

            return true;
        }

        /// <summary>
        /// Appends one WorkspaceMonitoring element under xmlFatherElement and fills it from the
        /// component, turning each choice string into the numeric code that xmlImport maps back.
        /// The parameter i is used only when the component has no Number property; otherwise the
        /// stored Number is used. An unknown string is written as the same code as that property's
        /// default choice.
        /// </summary>
        internal void xmlAdd(XmlElement xmlFatherElement, XmlDocument odoc, int i)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            System.Xml.XmlElement xmlElement = odoc.CreateElement("WorkspaceMonitoring");
            xmlFatherElement.AppendChild(xmlElement);

            if (cksTokens.HasProperty(Component, PN_Number))
                i = (int)Component.GetProperty(PN_Number).Value;
            // The fallback name uses the effective number, for example "Space3", which is the
            // pattern IsDefaultXml checks.
            xmlElement.SetAttribute("Name", m_Component.TryGetPropertyVal("Name", "Space" + i.ToString(inv)));
            xmlElement.SetAttribute(PN_Number, i.ToString(inv));

            System.Xml.XmlElement activationElement = odoc.CreateElement("Activation");
            // Codes: always off is 255, always active is 0 and by input is 50. xmlImport reverses
            // exactly these three and turns any other code into always off.
            string str = m_Component.TryGetPropertyVal("Activation", "always off");
            switch (str)
            {
                case "always off":
                    {
                        activationElement.InnerText = "255";
                        break;
                    }
                case "always active":
                    {
                        activationElement.InnerText = "0";
                        break;
                    }
                case "by input":
                    {
                        activationElement.InnerText = "50";
                        break;
                    }
                default:
                    {
                        activationElement.InnerText = "255";
                        break;
                    }
            }
            xmlElement.AppendChild(activationElement);

            System.Xml.XmlElement robotStopsElement = odoc.CreateElement("RobotStops");
            // Booleans are written as 1 or 0.
            robotStopsElement.InnerText = m_Component.TryGetPropertyVal("Stop_at_boundaries", true) ? "1" : "0";
            xmlElement.AppendChild(robotStopsElement);

            System.Xml.XmlElement rangeTypeElement = odoc.CreateElement("RangeType");
            // Cartesian space is written as 1 and Axis space as 0. On import only 0 selects Axis
            // space, so any other code comes back as Cartesian.
            str = m_Component.TryGetPropertyVal("Space_Type", "Cartesian space");
            switch (str)
            {
                case "Cartesian space":
                    {
                        rangeTypeElement.InnerText = "1";
                        break;
                    }
                case "Axis space":
                    {
                        rangeTypeElement.InnerText = "0";
                        break;
                    }
                default:
                    {
                        rangeTypeElement.InnerText = "1";
                        break;
                    }
            }
            xmlElement.AppendChild(rangeTypeElement);

            System.Xml.XmlElement isProtectedSpaceElement = odoc.CreateElement("IsProtectedSpace");
            // Protected space is written as 1, and import treats only 1 as protected.
            str = m_Component.TryGetPropertyVal("Type", "working space");
            switch (str)
            {
                case "working space":
                    {
                        isProtectedSpaceElement.InnerText = "0";
                        break;
                    }
                case "protected space":
                    {
                        isProtectedSpaceElement.InnerText = "1";
                        break;
                    }
                default:
                    {
                        isProtectedSpaceElement.InnerText = "0";
                        break;
                    }
            }
            xmlElement.AppendChild(isProtectedSpaceElement);


            System.Xml.XmlElement monitoringStopElement = odoc.CreateElement("MonitoringStop");
            // The fallback here is true, while createComponent creates this property with the
            // value false.
            monitoringStopElement.InnerText = m_Component.TryGetPropertyVal("Stop_if_mastering_test_not_yet_done", true) ? "1" : "0";
            xmlElement.AppendChild(monitoringStopElement);

            System.Xml.XmlElement checkCartesianSpeedInProtectedAreaElement = odoc.CreateElement("CheckCartesianSpeedInProtectedArea");
            // Not used is 0, Space not violated is 3 and Space violated is 6; import maps any
            // other code to not used.
            str = m_Component.TryGetPropertyVal("Vmax_valid_if", "not used");
            switch (str)
            {
                case "not used":
                    {
                        checkCartesianSpeedInProtectedAreaElement.InnerText = "0";
                        break;
                    }
                case "Space not violated":
                    {
                        checkCartesianSpeedInProtectedAreaElement.InnerText = "3";
                        break;
                    }
                case "Space violated":
                    {
                        checkCartesianSpeedInProtectedAreaElement.InnerText = "6";
                        break;
                    }
                default:
                    {
                        checkCartesianSpeedInProtectedAreaElement.InnerText = "0";
                        break;
                    }
            }
            xmlElement.AppendChild(checkCartesianSpeedInProtectedAreaElement);

            System.Xml.XmlElement cartVelElement = odoc.CreateElement("CartVel");
            cartVelElement.InnerText = XmlConvert.ToString(m_Component.TryGetPropertyVal("V_Max", 30000.0));
            xmlElement.AppendChild(cartVelElement);

            System.Xml.XmlElement referenceRobRootElement = odoc.CreateElement("ReferenceRobRoot");
            // $WORLD is written as 0 and $ROBROOT as 1; on import only 1 yields $ROBROOT.
            str = m_Component.TryGetPropertyVal(PN_Reference_system, "$WORLD");
            switch (str)
            {
                case "$WORLD":
                    {
                        referenceRobRootElement.InnerText = "0";
                        break;
                    }
                case "$ROBROOT":
                    {
                        referenceRobRootElement.InnerText = "1";
                        break;
                    }
                default:
                    {
                        referenceRobRootElement.InnerText = "0";
                        break;
                    }
            }
            xmlElement.AppendChild(referenceRobRootElement);

            System.Xml.XmlElement axisRangeElement = odoc.CreateElement("AxisRange");
            xmlElement.AppendChild(axisRangeElement);
            // Axis Number attributes are written without padding (for example 7), while the
            // property names are padded (Axis_07_); xmlImport pads the number again when it reads
            // it. Components built by createComponent have 24 axis slots.
            for (int j = 1; j <= m_JobMap.Robot.Joints.Count; j++)
            {
                System.Xml.XmlElement axisElement = odoc.CreateElement("Axis");
                axisElement.SetAttribute(PN_Number, j.ToString(inv));
                axisRangeElement.AppendChild(axisElement);

                System.Xml.XmlElement axisEnabledElement = odoc.CreateElement("AxisEnabled");
                axisEnabledElement.InnerText = m_Component.TryGetPropertyVal("Axis_" + j.ToString(inv).Trim().PadLeft(2, '0') + "_Enabled", false) ? "1" : "0";
                axisElement.AppendChild(axisEnabledElement);

                System.Xml.XmlElement axisLowerBoundElement = odoc.CreateElement("AxisLowerBound");
                axisLowerBoundElement.InnerText = XmlConvert.ToString(m_Component.TryGetPropertyVal("Axis_" + j.ToString(inv).Trim().PadLeft(2, '0') + "_Min", 0.0));
                axisElement.AppendChild(axisLowerBoundElement);

                System.Xml.XmlElement axisUpperBoundElement = odoc.CreateElement("AxisUpperBound");
                axisUpperBoundElement.InnerText = XmlConvert.ToString(m_Component.TryGetPropertyVal("Axis_" + j.ToString(inv).Trim().PadLeft(2, '0') + "_Max", 0.0));
                axisElement.AppendChild(axisUpperBoundElement);
            }

            // CartesianRange holds the origin X, Y, Z, A, B and C, followed by X1/X2, Y1/Y2 and
            // Z1/Z2 for the Min and Max corners. xmlImport maps the same tags back by name, so
            // their order does not matter there.
            System.Xml.XmlElement cartesianRangeElement = odoc.CreateElement("CartesianRange");
            xmlElement.AppendChild(cartesianRangeElement);

            System.Xml.XmlElement xElement = odoc.CreateElement("X");
            xElement.InnerText = XmlConvert.ToString(m_Component.TryGetPropertyVal("Origin_X", 0.0));
            cartesianRangeElement.AppendChild(xElement);

            System.Xml.XmlElement yElement = odoc.CreateElement("Y");
            yElement.InnerText = XmlConvert.ToString(m_Component.TryGetPropertyVal("Origin_Y", 0.0));
            cartesianRangeElement.AppendChild(yElement);

            System.Xml.XmlElement zElement = odoc.CreateElement("Z");
            zElement.InnerText = XmlConvert.ToString(m_Component.TryGetPropertyVal("Origin_Z", 0.0));
            cartesianRangeElement.AppendChild(zElement);

            System.Xml.XmlElement aElement = odoc.CreateElement("A");
            aElement.InnerText = XmlConvert.ToString(m_Component.TryGetPropertyVal("Origin_A", 0.0));
            cartesianRangeElement.AppendChild(aElement);

            System.Xml.XmlElement bElement = odoc.CreateElement("B");
            bElement.InnerText = XmlConvert.ToString(m_Component.TryGetPropertyVal("Origin_B", 0.0));
            cartesianRangeElement.AppendChild(bElement);

            System.Xml.XmlElement cElement = odoc.CreateElement("C");
            cElement.InnerText = XmlConvert.ToString(m_Component.TryGetPropertyVal("Origin_C", 0.0));
            cartesianRangeElement.AppendChild(cElement);

            System.Xml.XmlElement x1Element = odoc.CreateElement("X1");
            x1Element.InnerText = XmlConvert.ToString(m_Component.TryGetPropertyVal("XMin", 0.0));
            cartesianRangeElement.AppendChild(x1Element);

            System.Xml.XmlElement x2Element = odoc.CreateElement("X2");
            x2Element.InnerText = XmlConvert.ToString(m_Component.TryGetPropertyVal("XMax", 0.0));
            cartesianRangeElement.AppendChild(x2Element);

            System.Xml.XmlElement y1Element = odoc.CreateElement("Y1");
            y1Element.InnerText = XmlConvert.ToString(m_Component.TryGetPropertyVal("YMin", 0.0));
            cartesianRangeElement.AppendChild(y1Element);

            System.Xml.XmlElement y2Element = odoc.CreateElement("Y2");
            y2Element.InnerText = XmlConvert.ToString(m_Component.TryGetPropertyVal("YMax", 0.0));
            cartesianRangeElement.AppendChild(y2Element);

            System.Xml.XmlElement z1Element = odoc.CreateElement("Z1");
            z1Element.InnerText = XmlConvert.ToString(m_Component.TryGetPropertyVal("ZMin", 0.0));
            cartesianRangeElement.AppendChild(z1Element);

            System.Xml.XmlElement z2Element = odoc.CreateElement("Z2");
            z2Element.InnerText = XmlConvert.ToString(m_Component.TryGetPropertyVal("ZMax", 0.0));
            cartesianRangeElement.AppendChild(z2Element);
        }

        /// <summary>
        /// Sets the Name property and treats any exception from the setter as a refused name, then
        /// tries suffixed variants of it.
        /// </summary>
        static public void setComponentName(ISimComponent Component, string name)
        {
            try
            {
                Component.GetProperty("Name").Value = name;
                return;
            }
            catch (Exception)
            {
            }
            // name#1 .. name#n, n the number of components: one of them is free unless the name is refused for another reason
            for (int i = 1; i <= IoC.Get<IApplication>().World.Components.Count; i++)
            {
                try
                {
                    // Example: if "Space1" is refused, the candidates are "Space1#1", "Space1#2"
                    // and so on, and the first accepted one ends the loop. No exception from the
                    // setter leaves this method.
                    string s = name + "#" + i;
                    Component.GetProperty("Name").Value = s;
                    break;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Applies an exported element to the existing component. The name is set first, with the
        /// #n fallback of setComponentName, then Number when both the property and the attribute
        /// exist, then each known child element. Unknown tags are skipped, and the null checks skip
        /// properties the component lacks, so a partial element updates only what it contains.
        /// </summary>
        internal void xmlImport(XmlElement workSpaceElement)
        {
            if (Component == null)
                return;

            setComponentName(Component, workSpaceElement.GetAttribute("Name"));
            var prop = m_Component.GetProperty(PN_Number);
            if (prop != null && workSpaceElement.HasAttribute(PN_Number))
            {
                // XmlConvert.ToInt32 throws on text that is not an integer. The stored value is an
                // int, which the cast in the Name getter requires.
                prop.Value = XmlConvert.ToInt32(workSpaceElement.GetAttribute(PN_Number));
            }
            string value;
            foreach (System.Xml.XmlElement xmlElement in workSpaceElement.ChildNodes)
            {
                switch (xmlElement.Name)
                {
                    case "Activation":
                        prop = m_Component.GetProperty("Activation");
                        if (xmlElement.InnerText == "255")
                        {
                            value = "always off";
                        }
                        else
                        {
                            if (xmlElement.InnerText == "0")
                            {
                                value = "always active";
                            }
                            else
                            {
                                if (xmlElement.InnerText == "50")
                                {
                                    value = "by input";
                                }
                                else
                                {
                                    value = "always off";
                                }
                            }
                        }
                        if (prop != null)
                            prop.Value = value;
                        break;
                    // Only the text 1 counts as true; anything else, including "true", sets false.
                    case "RobotStops":
                        prop = m_Component.GetProperty("Stop_at_boundaries");
                        if (prop != null)
                            prop.Value = (xmlElement.InnerText == "1");
                        break;
                    case "RangeType":
                        prop = m_Component.GetProperty("Space_Type");
                        if (xmlElement.InnerText == "0")
                        {
                            value = "Axis space";
                        }
                        else
                        {
                            value = "Cartesian space";
                        }
                        if (prop != null)
                            prop.Value = value;
                        break;
                    case "IsProtectedSpace":
                        prop = m_Component.GetProperty("Type");
                        if (xmlElement.InnerText == "1")
                        {
                            value = "protected space";
                        }
                        else
                        {
                            value = "working space";
                        }
                        if (prop != null)
                            prop.Value = value;
                        break;
                    case "MonitoringStop":
                        prop = m_Component.GetProperty("Stop_if_mastering_test_not_yet_done");
                        if (prop != null)
                            prop.Value = xmlElement.InnerText == "1";
                        break;
                    case "CheckCartesianSpeedInProtectedArea":
                        {
                            prop = m_Component.GetProperty("Vmax_valid_if");
                            if (xmlElement.InnerText == "0")
                            {
                                value = "not used";
                            }
                            else
                            {
                                if (xmlElement.InnerText == "3")
                                {
                                    value = "Space not violated";
                                }
                                else
                                {
                                    if (xmlElement.InnerText == "6")
                                    {
                                        value = "Space violated";
                                    }
                                    else
                                    {
                                        value = "not used";
                                    }
                                }
                            }

                            if (prop != null)
                                prop.Value = value;
                            break;
                        }
                    case "CartVel":
                        prop = m_Component.GetProperty("V_Max");
                        if (prop != null)
                            prop.Value = System.Xml.XmlConvert.ToDouble(xmlElement.InnerText);
                        break;
                    case "ReferenceRobRoot":
                        {
                            // Setting Reference_system goes through the handler subscribed in
                            // checkComponent, so an import that changes it also re-attaches the
                            // component.
                            prop = m_Component.GetProperty(PN_Reference_system);
                            if (xmlElement.InnerText == "1")
                            {
                                value = "$ROBROOT";
                            }
                            else
                            {
                                value = "$WORLD";
                            }
                            if (prop != null)
                                prop.Value = value;
                            break;
                        }
                    case "AxisRange":
                        {
                            foreach (System.Xml.XmlElement axisElement in xmlElement.ChildNodes)
                            {
                                if (axisElement.Name == "Axis")
                                {
                                    string axisNumber = axisElement.GetAttribute(PN_Number);
                                    // Pads the attribute to two digits to rebuild the property
                                    // name: "3" gives Axis_03_ and "12" stays unchanged. An Axis
                                    // element without a Number gives "00", which matches no slot
                                    // created by createComponent.
                                    axisNumber = axisNumber.PadLeft(2, '0');
                                    foreach (System.Xml.XmlElement boundElement in axisElement.ChildNodes)
                                    {
                                        switch (boundElement.Name)
                                        {
                                            case "AxisEnabled":
                                                prop = m_Component.GetProperty("Axis_" + axisNumber + "_Enabled");
                                                if (prop != null)
                                                    prop.Value = boundElement.InnerText == "1";
                                                break;
                                            case "AxisLowerBound":
                                                prop = m_Component.GetProperty("Axis_" + axisNumber + "_Min");
                                                if (prop != null)
                                                    prop.Value = System.Xml.XmlConvert.ToDouble(boundElement.InnerText);
                                                break;
                                            case "AxisUpperBound":
                                                prop = m_Component.GetProperty("Axis_" + axisNumber + "_Max");
                                                if (prop != null)
                                                    prop.Value = System.Xml.XmlConvert.ToDouble(boundElement.InnerText);
                                                break;
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    case "CartesianRange":
                        {
                            // Each tag maps to the property xmlAdd read it from, so an export
                            // followed by an import round-trips the Cartesian values.
                            foreach (System.Xml.XmlElement rangeElement in xmlElement.ChildNodes)
                            {
                                switch (rangeElement.Name)
                                {
                                    case "X":
                                        prop = m_Component.GetProperty("Origin_X");
                                        if (prop != null)
                                            prop.Value = System.Xml.XmlConvert.ToDouble(rangeElement.InnerText);
                                        break;
                                    case "Y":
                                        prop = m_Component.GetProperty("Origin_Y");
                                        if (prop != null)
                                            prop.Value = System.Xml.XmlConvert.ToDouble(rangeElement.InnerText);
                                        break;
                                    case "Z":
                                        prop = m_Component.GetProperty("Origin_Z");
                                        if (prop != null)
                                            prop.Value = System.Xml.XmlConvert.ToDouble(rangeElement.InnerText);
                                        break;
                                    case "A":
                                        prop = m_Component.GetProperty("Origin_A");
                                        if (prop != null)
                                            prop.Value = System.Xml.XmlConvert.ToDouble(rangeElement.InnerText);
                                        break;
                                    case "B":
                                        prop = m_Component.GetProperty("Origin_B");
                                        if (prop != null)
                                            prop.Value = System.Xml.XmlConvert.ToDouble(rangeElement.InnerText);
                                        break;
                                    case "C":
                                        prop = m_Component.GetProperty("Origin_C");
                                        if (prop != null)
                                            prop.Value = System.Xml.XmlConvert.ToDouble(rangeElement.InnerText);
                                        break;
                                    case "X1":
                                        prop = m_Component.GetProperty("XMin");
                                        if (prop != null)
                                            prop.Value = System.Xml.XmlConvert.ToDouble(rangeElement.InnerText);
                                        break;
                                    case "Y1":
                                        prop = m_Component.GetProperty("YMin");
                                        if (prop != null)
                                            prop.Value = System.Xml.XmlConvert.ToDouble(rangeElement.InnerText);
                                        break;
                                    case "Z1":
                                        prop = m_Component.GetProperty("ZMin");
                                        if (prop != null)
                                            prop.Value = System.Xml.XmlConvert.ToDouble(rangeElement.InnerText);
                                        break;
                                    case "X2":
                                        prop = m_Component.GetProperty("XMax");
                                        if (prop != null)
                                            prop.Value = System.Xml.XmlConvert.ToDouble(rangeElement.InnerText);
                                        break;
                                    case "Y2":
                                        prop = m_Component.GetProperty("YMax");
                                        if (prop != null)
                                            prop.Value = System.Xml.XmlConvert.ToDouble(rangeElement.InnerText);
                                        break;
                                    case "Z2":
                                        prop = m_Component.GetProperty("ZMax");
                                        if (prop != null)
                                            prop.Value = System.Xml.XmlConvert.ToDouble(rangeElement.InnerText);
                                        break;
                                }
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Deletes the wrapped component from the world. It is reached from the context menu
        /// through getDeleteCommand.
        /// </summary>
        public void Delete()
        {
            JobMap.JobMaps.LANDALIASim.World.DeleteComponent(m_Component);
        }

        /// <summary>
        /// Builds a one-item context menu whose header, icon and tag come from the language
        /// database; the item's command calls Delete.
        /// </summary>
        public ContextMenu GetContextMenu()
        {
            ContextMenu menu = new ContextMenu();
            var lang = JobMap.JobMaps.LanguageDatabase;
            var mnuItemDelete = new MenuItem();
            mnuItemDelete.Header = lang.GetStr("BTN_DELETE");
            mnuItemDelete.Command = getDeleteCommand();
            mnuItemDelete.Icon = lang.getSVGPath("PATH_MNU_DELETE");
            mnuItemDelete.Tag = lang.GetStr("PATH_MNU_DELETE");
            menu.Items.Add(mnuItemDelete);

            return menu;
        }

        public ICommand getDeleteCommand()
        {
            // The command parameter is ignored, and each call creates a new RelayCommand.
            return new RelayCommand((param) => Delete());
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Runs the same unsubscription whatever the value of the disposing flag. It looks up Name,
        /// the three Move_* buttons and Reference_system by name, so those properties must still
        /// exist on the component.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_JobMap != null)
            {
                // The controller is reached through the job map, matching the subscription made in
                // the constructor.
                m_JobMap.Robot.Controller.RobotWorldNodeChanged -= Controller_RobotWorldNodeChanged;
            }
            if (m_Component != null)
            {
                m_Component.ParentChanged -= Component_ParentChanged;
                m_Component.GetProperty("Name").PropertyChanged -= ComponentName_PropertyChanged;
                m_Component.GetProperty(PN_MoveOrigin).PropertyChanged -= MoveOrigin_PropertyChanged;
                m_Component.GetProperty(PN_MoveMax).PropertyChanged -= MoveMax_PropertyChanged;
                m_Component.GetProperty(PN_MoveMin).PropertyChanged -= MoveMin_PropertyChanged;
                m_Component.GetProperty(PN_Reference_system).PropertyChanged -= ReferenceSystem_PropertyChanged;
            }
        }
    }
}
