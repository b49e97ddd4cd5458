/*
 * Tracks the components of the simulation world and sorts each one into one of three roles: a
 * robot whose controller view model is kept in Controllers, an RSL map tied to the global job
 * maps, or a regular component that is watched for new behaviours. Setup waits until the
 * application raises InitializedChanged, then subscribes to world add and remove events. Behaviour
 * add and remove handlers run the classification again, so a component can move between roles as
 * its behaviours change. XmlSave writes one child per controller under a ControllerMap element,
 * and XmlLoad matches those children back to controllers by component name.
 */
namespace NordaVio.Applications.ViewModels
{
    using VisualComponents.UX.Shared; 
    using VisualComponents.Create3D;

    using System.ComponentModel.Composition;
    using System.Windows.Controls;

    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.Xml;

    using NordaVio.Applications;
    using NordaVio.Applications.Interfaces;
    using NordaVio.Applications.JobMap;
    using NordaVio.Applications.JobMap.Helpers;
    using Helpers;
    using Caliburn.Micro;
    using Applications.Services;
    using System.Windows;
    /// <summary>
    /// us this to see the controllers currently beeing controlled by sim application
    /// </summary>
    [Export(typeof(IDockableScreen))]
    [Export(typeof(ControllerMapViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ControllerMapViewModel : DockableScreen
    {
        /// <summary>
        /// private containers
        /// </summary>
        private ObservableKeyedCollection<ISimComponent, ControllerViewModel> m_Controllers;

        /// <summary>
        /// Gets or sets offline app service.
        /// </summary>
        [Import]
        public IApplication LANDALIASim { get; set; }

        /// <summary>
        /// Gets or sets messages service.
        /// </summary>
        [Import]
        public IMessages Msg { get; set; }

        /// <summary>
        /// Gets or sets help service.
        /// </summary>
        [Import]
        public IHelp Help { get; set; }

        /// <summary>
        /// Gets or sets localization service.
        /// </summary>
        [Import]
        public ILanguageDatabase LanguageDatabase { get; set; }

        /// <summary>
        /// Gets or sets the render service.
        /// </summary>
        [Import]
        private Lazy<IRenderService> _renderService { get; set; }

        /// <returns>
        /// The <see cref="IRenderService"/>.
        /// </returns>
        public IRenderService RenderService
        {
            // The render service is resolved lazily, on the first read of this property rather
            // than at composition.
            get { return this._renderService.Value; }
        }

        /// <summary>
        /// Gets or sets the window manager.
        /// </summary>
        [Import(typeof(IDockAwareWindowManager))]
        private IDockAwareWindowManager m_windowManager { get; set; }

        /// <summary>
        /// Gets the controllers.
        /// </summary>
        /// <value>The controllers.</value>
        public ObservableKeyedCollection<ISimComponent, ControllerViewModel> Controllers { get { return this.m_Controllers; } }

        /// <summary>
        /// Gets or sets the event aggregator.
        /// </summary>
        [Import(typeof(IEventAggregator))]
        private IEventAggregator m_EventAggregator { get; set; }

        /// <summary>
        /// Gets or sets the application context.
        /// </summary>
        [Import(typeof(IApplicationContext))]
        private IApplicationContext m_ApplicationContext { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ControllerMapViewModel" /> class.
        /// </summary>
        /// <param name="app">The application.</param>
        [ImportingConstructor]
        public ControllerMapViewModel(IApplication app)
        {
            this.LANDALIASim = app;

            // This literal caption is only a placeholder until initialization, when a localized
            // label replaces it if a localization service is available.
            this.DisplayName = "Controller Map";
            this.IsPinned = true;
            this.PaneLocation = DesiredPaneLocation.Floating;
            this.PaneOrientation = System.Windows.Controls.Orientation.Horizontal;
            this.DesiredPanePosition = 1;
            this.TabGroupId = "Vc_R_TabGroup";
            this.ContextFilter = "Teach";
            this.Height = double.NaN;
            this.PanelId = "ControllerMap";

            // Real setup waits for this event, because the world is not used before the
            // application reports initialization.
            LANDALIASim.InitializedChanged += LANDALIASim_InitializedChanged;
        }

        private void LANDALIASim_InitializedChanged(object sender, EventArgs e)
        {
            // If IoC returns no localization service, the English caption set in the constructor
            // is kept.
            ILocalizationService localizationService = IoC.Get<ILocalizationService>();
            if(localizationService != null)
            {
                this.DisplayName = localizationService.GetText("LBL_CONTROLLER_MAP");
            }

            // Unsubscribing first means the setup below runs once, even if the event fires again.
            LANDALIASim.InitializedChanged -= LANDALIASim_InitializedChanged;
            
            // The collection is keyed by each controller's Robot.Component, so Contains and the
            // indexer take an ISimComponent directly. Until this line runs, Controllers returns
            // null.
            m_Controllers = new ObservableKeyedCollection<ISimComponent, ControllerViewModel>(x => x.Robot.Component);

            LANDALIASim.World.ComponentAdded += World_ComponentAdded;
            LANDALIASim.World.ComponentRemoving += World_ComponentRemoving;

            // User files for the generators and the button file are prepared once, right after the
            // world subscriptions.
            InitializeUserFiles();
        }

        private void InitializeUserFiles()
        {
            GenHtml.InitializeUserFiles();
            GenKrl.InitializeUserFiles();
            ButtonFile.InitializeUserFiles();
        }

        private void World_ComponentRemoving(object sender, ComponentRemovingEventArgs e)
        {
            // Both removals are tried because each one returns early when the component does not
            // hold that role.
            this.RemoveRobot(e.Component);
            this.RemoveRslMap(e.Component);
            // This covers the regular-component role. The robot and RSL handlers are detached
            // inside RemoveRobot and RemoveRslMap.
            e.Component.BehaviorAdded -= regularComponent_BehaviorAdded;
        }

        private void World_ComponentAdded(object sender, ComponentAddedEventArgs e)
        {
            this.AddComponent(e.Component);
        }

        /// <summary>
        /// Adds the component as robot, rsl map or regular component.
        /// </summary>
        private void AddComponent(ISimComponent component)
        {
            // removed first to make sure not to have it in multiple places
            component.BehaviorAdded -= regularComponent_BehaviorAdded;

            // Order matters here. A component that is a robot but fails to initialize makes
            // AddRobot return false, then AddRslMap rejects it as a robot, so it ends up as a
            // regular component.
            if (AddRobot(component)) return;

            if (AddRslMap(component)) return;

            // Every other component is watched, so a later behaviour such as a controller or an
            // executor can promote it.
            AddRegularComponent(component);
        }

        private bool AddRegularComponent(ISimComponent regularComponent)
        {
            regularComponent.BehaviorAdded += regularComponent_BehaviorAdded;
            return true;
        }

        private void regularComponent_BehaviorAdded(object sender, BehaviorAddedEventArgs e)
        {
            // Each new behaviour runs the full classification again, and AddComponent detaches
            // this handler before it does so.
            AddComponent((ISimComponent)sender);
        }

        /// <summary>
        /// Adds the robot.
        /// </summary>
        /// <param name="robotComponent">The robot component.</param>
        private bool AddRobot(ISimComponent robotComponent)
        {
            // This guard keeps a robot from being added twice when its classification runs again.
            if (this.Controllers.Contains(robotComponent)) return false;
            if (!CmoRobotViewModel.isRobot(robotComponent, false)) return false;

            CmoRobotViewModel robot = new CmoRobotViewModel(robotComponent);
            // Only a robot that initialized is listed. Returning false lets AddComponent try the
            // remaining roles.
            if (robot.IsInitialized)
            {
                this.m_Controllers.Add(robot.ControllerViewModel);
                // This handler is attached only to components in Controllers, so the indexer
                // lookup in robotComponent_BehaviorRemoving finds an entry.
                robotComponent.BehaviorRemoving += robotComponent_BehaviorRemoving;
                // Raised by hand because changes made inside the collection do not notify through
                // this property's name.
                this.NotifyOfPropertyChange("Controllers");
                return true;
            }

            return false;
        }

        private void RemoveRobot(ISimComponent robotComponent)
        {
            if (!this.Controllers.Contains(robotComponent)) return; // not relevant, we only care about IRobot instances

            var controller = this.Controllers[robotComponent];
            this.Controllers.Remove(controller);
            // The entry is removed from the collection before it is disposed, so bindings never
            // see a disposed controller.
            controller.Dispose();
            robotComponent.BehaviorRemoving -= robotComponent_BehaviorRemoving;
            this.NotifyOfPropertyChange("Controllers");
        }

        private void robotComponent_BehaviorRemoving(object sender, BehaviorRemovingEventArgs e)
        {
            ISimComponent component = (ISimComponent)sender;
            CmoRobotViewModel robot = Controllers[component].Robot;

            // Only removing the controller or the RSL executor demotes the robot. Removing any
            // other behaviour leaves it listed.
            if(robot.Controller == e.Behavior || robot.rslExecutor == e.Behavior)
            {
                RemoveRobot(component);

                // Once demoted, the component is tried as an RSL map first and falls back to the
                // regular role. The robot check is skipped because it just failed.
                if (AddRslMap(component)) return;

                AddRegularComponent(component);
            }
        }

        private bool AddRslMap(ISimComponent rslComponent)
        {
            // This also rejects components already listed as robots, so one component never holds
            // two roles.
            if (this.Controllers.Contains(rslComponent)) return false; // or robot
            
            if (CmoRobotViewModel.isRobot(rslComponent, false)) return false; // this is a robot
            
            // check for Robot Executor
            IRobotExecutor executor = rslComponent.Behaviors.FirstOrDefault(t => t is IRobotExecutor) as IRobotExecutor;
            if (executor != null)
            {
                // When a component has both kinds of executor, the IRobotExecutor is used and the
                // IRslExecutor is ignored.
                RslMapViewModel rsl = new RslMapViewModel(JobMapsViewModel.GlobalJobMaps, executor);
            }
            else
            {
                // check for RSL Executor
                IRslExecutor executorRSL = rslComponent.Behaviors.FirstOrDefault(t => t is IRslExecutor) as IRslExecutor;
                if (executorRSL != null)
                {
                    RslMapViewModel rsl = new RslMapViewModel(JobMapsViewModel.GlobalJobMaps, executorRSL);
                }
                else
                {
                    return false;
                }
            }
                       

            // These handlers run the classification again whenever the component's behaviours
            // change while it holds the RSL role.
            rslComponent.BehaviorAdded += rslComponent_BehaviorAdded;
            rslComponent.BehaviorRemoving += rslComponent_BehaviorRemoving;
            return true;
        }

        private void rslComponent_BehaviorAdded(object sender, BehaviorAddedEventArgs e)
        {
            ISimComponent component = (ISimComponent)sender;
            // The component leaves the RSL role if it has become a robot or no longer qualifies as
            // an RSL map. AddComponent then picks its new role.
            if (CmoRobotViewModel.isRobot(component, false) || !RslMapViewModel.IsRslMap(component))
            {
                RemoveRslMap(component);
                AddComponent(component);
            }
        }

        private void rslComponent_BehaviorRemoving(object sender, BehaviorRemovingEventArgs e)
        {
            ISimComponent component = (ISimComponent)sender;
            // This is the same test as on addition. It runs while the behaviour is being removed.
            if (CmoRobotViewModel.isRobot(component, false) || !RslMapViewModel.IsRslMap(component))
            {
                RemoveRslMap(component);
                AddComponent(component);
            }
        }

        private void RemoveRslMap(ISimComponent component)
        {
            JobMapsViewModel jobMaps = JobMapsViewModel.GlobalJobMaps;
            // Without global job maps there is nothing to remove, and the handlers are left
            // untouched.
            if (jobMaps == null) return;

            // ToList takes a copy, so RemoveJobMap does not change the sequence while it is being
            // enumerated.
            List<IkbJobMap> toRemove = jobMaps.JobMaps.Where(t => t.Component == component).ToList();
            foreach (var item in toRemove)
            {
                item.Dispose();
                jobMaps.RemoveJobMap(item);

                // Removing a delegate that is not subscribed does nothing in C#, so repeating this
                // for each matched job map causes no harm.
                component.BehaviorAdded -= rslComponent_BehaviorAdded;
                component.BehaviorRemoving -= rslComponent_BehaviorRemoving;
            }
        }

        public void XmlLoad(XmlElement fatherElement)
        {
            // The XmlElement indexer returns the first child named ControllerMap, or null, which
            // ends the load.
            var cmap = fatherElement["ControllerMap"];
            if (cmap == null) return;

            foreach (var robotElement in cmap.ChildNodes.OfType<XmlElement>())
            {
                // Saved entries are matched by component name. An entry with no matching
                // controller is skipped, and if two controllers share a name the first one gets
                // the entry.
                var item = Controllers.FirstOrDefault(c => c.Robot.Component.Name == robotElement.GetAttribute("Name"));
                if (item == null) continue;

                // xmlGet reads every Robot element under the element it gets: hand it this robot's alone
                var holder = (XmlElement)cmap.CloneNode(false);
                // CloneNode(false) copies the ControllerMap element and its attributes without any
                // children. The deep clone then adds only this robot's subtree.
                holder.AppendChild(robotElement.CloneNode(true));
                item.Robot.xmlGet(holder);
            }
        }

        public void XmlSave(XmlElement fatherElement, XmlDocument document)
        {
            // The element is written even when there are no controllers. XmlLoad then finds no
            // children and loads nothing.
            var cmap = document.CreateElement("ControllerMap");
            fatherElement.AppendChild(cmap);

            foreach(var item in Controllers)
            {
                // Each controller writes its own child element under ControllerMap, and XmlLoad
                // reads that element back.
                item.xmlAdd(cmap, document);
            }
        }
    }
}
