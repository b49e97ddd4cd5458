/*
 * Wraps one simulation component that stands for a single tool sphere of a robot's safety
 * configuration and presents it as an ISafetyZoneComponent. The constructor either adopts a
 * component that carries the sphere token or builds a new one. A new component gets Number, Token,
 * enable, position and radius properties and a feature tree, and is attached to the robot flange.
 * While the wrapper lives, a parent-change handler hands the component to another job map when it
 * is attached to that job map's robot. xmlAdd and xmlImport write and read the sphere as a
 * ToolSphere XML element, and Dispose removes the two handlers the wrapper subscribed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;

namespace NordaVio.Applications.ViewModels
{
    using Caliburn.Micro;
    using Helpers;
    using Services;
    using VisualComponents.Create3D;

    /// <summary>
    /// A wrapper is not moved between robots: on handover a new wrapper is built for the same
    /// component and this one is disposed.
    /// </summary>
    public class SafetyZoneToolSphereViewModel : PropertyChangedBase, ISafetyZoneComponent, IDisposable
    {
        /// <summary>
        /// Value of the component's Token property, compared case-insensitively by
        /// IsSafetyZoneToolSpehre, and the prefix of Name.
        /// </summary>
        public const string C_TOKEN = "SafetyToolSphere";
        private NordaVio.Applications.JobMap.JobMapViewModel m_JobMap;
        private ISimComponent m_Component;

        /// <summary>
        /// jobmap is required because component creation, numbering, the icon and the menu text all
        /// read through it. A component is built only when makeComponent is true and comp is null
        /// or lacks the token. With makeComponent false, comp is stored as given, even when it is
        /// null or of another kind.
        /// </summary>
        public SafetyZoneToolSphereViewModel(NordaVio.Applications.JobMap.JobMapViewModel jobmap, ISimComponent comp = null, bool makeComponent = true)
        {
            if (jobmap == null) throw new ArgumentNullException("jobmap");
            // Must come before the Component assignment, whose setter walks m_JobMap's world to
            // give the component a Number.
            this.JobMap = jobmap;

            if ((comp == null || !IsSafetyZoneToolSpehre(comp)) && makeComponent) Component = createComponent();
            else Component = comp;

            if (Component != null)
            {
                Component.ParentChanged += Component_ParentChanged;
                // Clears the offset to the reference node, so placement comes only from the parent
                // node and the X, Y, Z driven transform feature.
                Component.TransformationInReference = Matrix.Identity;
            }
        }

        /// <summary>
        /// Returns without change when there is no component or job map, the component is detached,
        /// it sits on the world root, or it is still on this job map's robot or robot world node.
        /// Only a parent belonging to another job map's robot leads to a handover.
        /// </summary>
        private void Component_ParentChanged(object sender, EventArgs e)
        {
            if (m_Component == null)
                return;
            if (m_JobMap == null)
                return;
            if (m_Component?.RootNode?.Parent == null)
                return;
            if (m_Component.RootNode.Parent == JobMap.JobMaps.LANDALIASim.World.WorldRoot)
                return;
            if (m_Component.RootNode.Parent.Component == m_JobMap.Robot.Component || m_Component.RootNode.Parent == m_JobMap.Robot.Controller.RobotWorldNode)
                return;

            // The first global job map whose robot component or robot world node is the new parent
            // takes over. If none matches, the wrapper stays as it is.
            foreach (NordaVio.Applications.JobMap.JobMapViewModel jobmap in NordaVio.Applications.JobMap.JobMapsViewModel.GlobalJobMaps.JobMaps)
            {
                if (m_Component.RootNode.Parent.Component == jobmap.Robot.Component || m_Component.RootNode.Parent == jobmap.Robot.Controller.RobotWorldNode)//sphere attached to another robot
                {
                    // Order matters: the component leaves this list, the new wrapper for the same
                    // component joins the target, and then Dispose unsubscribes this wrapper so
                    // only the new one reacts to later changes. The new wrapper keeps the existing
                    // Number because the property is already there.
                    m_JobMap.Robot.SafetyZone.Children.Remove(m_Component);
                    jobmap.Robot.SafetyZone.Children.Add(new SafetyZoneToolSphereViewModel(jobmap, m_Component));
                    Dispose();
                    return;
                }
            }


        }

        /// <summary>
        /// Token plus Number formatted to two digits, for example Number 3 gives
        /// SafetyToolSphere03. The component's own Name property is not used here. Its change event
        /// only triggers the refresh.
        /// </summary>
        public string Name
        {
            get
            {
                if (m_Component != null) return C_TOKEN + ((int)m_Component.GetProperty("Number").Value).ToString("00");
                return C_TOKEN;
            }
        }

        public ISimComponent Component
        {
            get
            {
                return m_Component;
            }
            // Components without a Number are numbered by their position among the world's tool
            // spheres in list order. The count stops at this component, so the second tool sphere
            // listed gets 2. If the component is not in the list, n ends as the total count of
            // tool spheres.
            private set
            {
                m_Component = value;
                if (m_Component != null)
                {
                    m_Component.GetProperty("Name").PropertyChanged += ComponentName_PropertyChanged;
                    if (!m_Component.HasProperty("Number"))
                    {
                        int n = 0;
                        foreach (ISimComponent node in m_JobMap.JobMaps.LANDALIASim.World.Components)
                        {
                            if (IsSafetyZoneToolSpehre(node))
                            {
                                n++;
                                if (node == m_Component) break;
                            }
                        }
                        m_Component.CreatePoperty("Number", n, PropertyConstraintType.Single, true, true, true, false, false, false, false);
                    }
                }
                NotifyOfPropertyChange(() => Component);
                NotifyOfPropertyChange(() => Name);
            }
        }

        public NordaVio.Applications.JobMap.JobMapViewModel JobMap
        {
            get
            {
                return m_JobMap;
            }
            private set
            {
                m_JobMap = value;
                NotifyOfPropertyChange(() => JobMap);
            }
        }

        /// <summary>
        /// SVG path text looked up in the language database by key.
        /// </summary>
        public string ImageSvg { get { return m_JobMap.JobMaps.LanguageDatabase.GetStr("PATH_SAFETYZONE_TOOLSPHERE"); } }

        /// <summary>
        /// Raised when the component's Name property changes, so bindings to Component and Name
        /// refresh.
        /// </summary>
        private void ComponentName_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange(() => Component);
            NotifyOfPropertyChange(() => Name);
        }

        /// <summary>
        /// comp must not be null, since its token is read directly.
        /// </summary>
        public static bool IsSafetyZoneToolSpehre(ISimComponent comp)
        {
            return comp.GetToken().Equals(C_TOKEN, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The new Number is one more than the world's tool-sphere count. That count is taken
        /// before this component receives its Token property.
        /// </summary>
        private ISimComponent createComponent()
        {
            System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
            ISimComponent output = m_JobMap.JobMaps.LANDALIASim.World.CreateComponent(m_JobMap.Robot.Name + "_SafetyToolSphere");

            int n = m_JobMap.JobMaps.LANDALIASim.World.Components.Where(IsSafetyZoneToolSpehre).Count();
            output.CreatePoperty("Number", n + 1, PropertyConstraintType.Single, true, false, true, true, false, false, false);
            output.CreatePoperty("Token", C_TOKEN, PropertyConstraintType.Single, false, false, true, true, false, false, false);

            output.CreatePoperty("SphereEnabled", true, PropertyConstraintType.Single, true, true, true, true, true, false, false);
            output.CreatePoperty("X", 0.0, -10000.0, 10000.0, true, true, true, true, true, false, false);
            output.CreatePoperty("Y", 0.0, -10000.0, 10000.0, true, true, true, true, true, false, false);
            output.CreatePoperty("Z", 0.0, -10000.0, 10000.0, true, true, true, true, true, false, false);
            output.CreatePoperty("Radius", 250.0, 0.0, 10000.0, true, true, true, true, true, false, false);


            // The transform expression and the sphere radius name the X, Y, Z and Radius
            // properties, so editing those properties moves and resizes the sphere once it is
            // rebuilt.
            var ft = output.RootNode.RootFeature.CreateFeature<ITransformFeature>();
            ft.Expression = "Tx(X).Ty(Y).Tz(Z)";
            var sph = ft.CreateFeature<ISphereFeature>();
            sph.GetProperty("Radius").Value = "Radius";
            sph.GetProperty("Material").Value = m_JobMap.JobMaps.LANDALIASim.FindMaterial("transp_yellow", false);

            output.GetProperty("Category").Value = "Safety Configuration";
            // Attaching to the flange makes the sphere follow the tool. Lock and Rebuild run after
            // the whole feature tree exists, then a render is requested.
            output.RootNode.AttachTo(m_JobMap.Robot.Controller.FlangeNode);
            output.IsLocked = true;
            output.Rebuild();
            m_JobMap.JobMaps.RenderService.RequestRender();

            return output;
        }

        /// <summary>
        /// Default means the Name attribute equals one of two prefixes, a space and the element's
        /// own Number attribute, and no SphereEnabled child holds anything but 0. For example, Name
        /// ToolSphere 2 with Number 2 and SphereEnabled 0 is default. A missing SphereEnabled child
        /// also counts as default. Every child node must be an element, since the loop casts each
        /// one.
        /// </summary>
        public static bool IsDefaultXml(XmlElement toolElement)
        {
            if (!toolElement.GetAttribute("Name").Equals("ToolSphere " + toolElement.GetAttribute("Number") ) &&
                !toolElement.GetAttribute("Name").Equals("WerkzeugKugel " + toolElement.GetAttribute("Number") ))
                return false;
            foreach (XmlElement toolSubelement in toolElement.ChildNodes)
            {
                switch (toolSubelement.Name)
                {
                    case "SphereEnabled":
                        if (toolSubelement.InnerText != "0") return false;
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// i is only a fallback. When the component has a Number property, that value replaces i in
        /// both the Name fallback and the Number attribute.
        /// </summary>
        public void xmlAdd(XmlElement xmlFatherElement, XmlDocument odoc, int i)
        {
            System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
            XmlElement SafetyToolSphere = odoc.CreateElement("ToolSphere");
            xmlFatherElement.AppendChild(SafetyToolSphere);
            if (Component.HasProperty("Number")) i = (int)Component.GetProperty("Number").Value;
            
            // The Name fallback follows the ToolSphere-plus-number form that IsDefaultXml accepts.
            SafetyToolSphere.SetAttribute("Name", Component.TryGetPropertyVal("Name", "ToolSphere " + i.ToString(ic)));
            SafetyToolSphere.SetAttribute("Number", i.ToString(ic));

            XmlElement SafetyToolSphereEnabled = odoc.CreateElement("SphereEnabled");
            // Written as 1 or 0. xmlImport treats only 1 as true.
            SafetyToolSphereEnabled.InnerText = Component.TryGetPropertyVal("SphereEnabled", false) ? "1" : "0";
            SafetyToolSphere.AppendChild(SafetyToolSphereEnabled);


            XmlElement SafetyToolSphereElementX = odoc.CreateElement("X");
            SafetyToolSphereElementX.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal("X", 0.0));
            SafetyToolSphere.AppendChild(SafetyToolSphereElementX);

            XmlElement SafetyToolSphereElementY = odoc.CreateElement("Y");
            SafetyToolSphereElementY.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal("Y", 0.0));
            SafetyToolSphere.AppendChild(SafetyToolSphereElementY);

            XmlElement SafetyToolSphereElementZ = odoc.CreateElement("Z");
            SafetyToolSphereElementZ.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal("Z", 0.0));
            SafetyToolSphere.AppendChild(SafetyToolSphereElementZ);


            XmlElement SafetyToolSphereElementRadius = odoc.CreateElement("Radius");
            SafetyToolSphereElementRadius.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal("Radius", 250.0));
            SafetyToolSphere.AppendChild(SafetyToolSphereElementRadius);


        }

        /// <summary>
        /// Static and independent of any job map: the candidate limit comes from the world of the
        /// IApplication resolved through IoC. If every attempt throws, the component keeps its
        /// previous name and no exception leaves the method.
        /// </summary>
        public static void setComponentName(ISimComponent Component, string name)
        {
            try
            {
                Component.GetProperty("Name").Value = name;
            }
            catch (Exception ex)
            {
                int i = 1;
                // name#1 .. name#n, n the number of components: one of them is free unless the name is refused for another reason
                while (i <= IoC.Get<IApplication>().World.Components.Count)
                {
                    try
                    {
                        string newname = name + "#" + i.ToString();
                        Component.GetProperty("Name").Value = newname;
                        break;
                    }
                    catch (Exception ex2)
                    {
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Applies an element in the form xmlAdd writes. The name goes through setComponentName
        /// first, then Number when both the property and the attribute exist, then each known
        /// child. Unknown children and properties that GetProperty reports as null are skipped.
        /// SphereEnabled text other than 1 disables the sphere, and non-numeric Number or
        /// coordinate text makes XmlConvert throw.
        /// </summary>
        public void xmlImport(System.Xml.XmlElement toolElement)
        {
            if (Component == null) return;

            setComponentName(Component, toolElement.GetAttribute("Name"));

            IProperty p;
            p = Component.GetProperty("Number");
            if(p!=null)
                if (toolElement.HasAttribute("Number")) p.Value = XmlConvert.ToInt32(toolElement.GetAttribute("Number"));

            foreach (XmlElement toolSubelement in toolElement.ChildNodes)
            {
                switch (toolSubelement.Name)
                {
                    case "SphereEnabled":
                        p = Component.GetProperty("SphereEnabled");
                        if (p != null)
                            p.Value = toolSubelement.InnerText == "1" ? true : false;
                        break;
                    case "X":
                        p = Component.GetProperty("X");
                        if (p != null)
                            p.Value = XmlConvert.ToDouble(toolSubelement.InnerText);
                        break;
                    case "Y":
                        p = Component.GetProperty("Y");
                        if (p != null)
                            p.Value = XmlConvert.ToDouble(toolSubelement.InnerText);
                        break;
                    case "Z":
                        p = Component.GetProperty("Z");
                        if (p != null)
                            p.Value = XmlConvert.ToDouble(toolSubelement.InnerText);
                        break;
                    case "Radius":
                        p = Component.GetProperty("Radius");
                        if (p != null)
                            p.Value = XmlConvert.ToDouble(toolSubelement.InnerText);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Only deletes the component from the world. The wrapper is not disposed here and is not
        /// removed from any safety zone list.
        /// </summary>
        public void Delete()
        {
            m_JobMap.JobMaps.LANDALIASim.World.DeleteComponent(m_Component);
        }

        /// <summary>
        /// Builds a context menu with a single delete entry that runs Delete through a
        /// RelayCommand. The header, icon and tag come from the language database.
        /// </summary>
        public System.Windows.Controls.ContextMenu GetContextMenu()
        {
            System.Windows.Controls.ContextMenu mnuOptions = new System.Windows.Controls.ContextMenu();

            ILanguageDatabase ldb = JobMap.JobMaps.LanguageDatabase;

            System.Windows.Controls.MenuItem mnuOptions_delete = new System.Windows.Controls.MenuItem();
            mnuOptions_delete.Header = ldb.GetStr("BTN_DELETE");
            mnuOptions_delete.Command = getDeleteCommand();
            mnuOptions_delete.Icon = ldb.getSVGPath("PATH_MNU_DELETE");
            mnuOptions_delete.Tag = ldb.GetStr("PATH_MNU_DELETE");
            mnuOptions.Items.Add(mnuOptions_delete);
            return mnuOptions;
        }
        public ICommand getDeleteCommand()
        {
            return new RelayCommand(param => { Delete(); });
        }



        /// <summary>
        /// Removes both handlers that the constructor and the Component setter attached. The
        /// component itself stays in the world.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (m_Component != null)
            {
                m_Component.GetProperty("Name").PropertyChanged -= ComponentName_PropertyChanged;
                m_Component.ParentChanged -= Component_ParentChanged;
            }
        }
    }
}
