/*
 * Wraps one simulation component that describes a robot tool for the safety configuration: a TCP
 * offset plus twelve numbered spheres, each with an enable flag, a position and a radius. The
 * constructor adopts a component carrying the tool token or builds one with all these properties
 * and a feature tree of a TCP frame and twelve switchable spheres, attached to the robot flange. A
 * parent-change handler passes the component to another job map's safety zone when it is attached
 * to that job map's robot, replacing this wrapper with a new one. xmlAdd writes a Tool element
 * with TCPVector children and twelve Sphere children. xmlImport maps the same names back onto the
 * component's properties, and Dispose removes the two subscribed handlers.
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
    using global::NordaVio.Applications.Helpers;
    using global::NordaVio.Applications.JobMap;
    using global::NordaVio.Applications.Services;
    using global::VisualComponents.Create3D;

    /// <summary>
    /// Same lifecycle as the tool-sphere wrapper: on handover a new wrapper takes the component and
    /// this one is disposed.
    /// </summary>
    public class SafetyZoneToolViewModel : PropertyChangedBase, ISafetyZoneComponent, IDisposable
    {
        /// <summary>
        /// Token compared case-insensitively by IsSafetyZoneTool and used as the Name prefix.
        /// </summary>
        public const string C_TOKEN = "SafetyTool";
        private NordaVio.Applications.JobMap.JobMapViewModel m_JobMap;
        private ISimComponent m_Component;

        /// <summary>
        /// A component is built only when makeComponent is true and comp is null or lacks the tool
        /// token. With makeComponent false, comp is stored as given, even when it is null.
        /// </summary>
        public SafetyZoneToolViewModel(NordaVio.Applications.JobMap.JobMapViewModel jobmap, ISimComponent comp = null, bool makeComponent = true)
        {
            if (jobmap==null) throw new ArgumentNullException("jobmap");
            // Must precede the Component assignment, whose setter reads JobMap to count the
            // world's tools.
            this.JobMap = jobmap;

            if ((comp == null || !IsSafetyZoneTool(comp)) && makeComponent) Component = createComponent();
            else Component = comp;

            if (Component != null)
            {
                Component.ParentChanged += Component_ParentChanged;
                // Clears the offset to the reference node, so placement comes only from the parent
                // node and the property-driven transform features.
                Component.TransformationInReference = Matrix.Identity;
            }
            
        }

        /// <summary>
        /// Leaves the wrapper unchanged when there is no component or job map, the component is
        /// detached, on the world root, or still on this job map's robot or robot world node.
        /// </summary>
        private void Component_ParentChanged(object sender, EventArgs e)
        {
            if (m_Component == null)
                return;
            if (m_JobMap == null)
                return;
            if (m_Component?.RootNode?.Parent == null)
                return;
            if (m_Component.RootNode.Parent == m_JobMap.JobMaps.LANDALIASim.World.WorldRoot)
                return;
            if (m_Component.RootNode.Parent.Component == m_JobMap.Robot.Component || m_Component.RootNode.Parent == m_JobMap.Robot.Controller.RobotWorldNode)
                return;

            // The first job map whose robot component or robot world node is the new parent
            // receives a new wrapper for the same component. If none matches, nothing happens.
            foreach (NordaVio.Applications.JobMap.JobMapViewModel jobmap in NordaVio.Applications.JobMap.JobMapsViewModel.GlobalJobMaps.JobMaps)
            {
                if (m_Component.RootNode.Parent.Component == jobmap.Robot.Component || m_Component.RootNode.Parent == jobmap.Robot.Controller.RobotWorldNode)//attached to another robot
                {
                    // Remove, add, then Dispose: the new wrapper has subscribed its own handlers
                    // before this one drops its handlers, and it keeps the existing Number.
                    m_JobMap.Robot.SafetyZone.Children.Remove(m_Component);
                    jobmap.Robot.SafetyZone.Children.Add(new SafetyZoneToolViewModel(jobmap, m_Component));
                    Dispose();
                    return;
                }
            }


        }

        /// <summary>
        /// Token plus two-digit Number, for example Number 12 gives SafetyTool12. Casting to int
        /// relies on Number holding an int, as both creation paths store it.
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
            // Components without a Number are numbered by their position among the world's tools
            // in list order. With tools A, B, C and this component being B, n stops at 2. If the
            // component is not found, n ends as the total count.
            private set
            {
                m_Component = value;
                if (m_Component != null)
                {
                    m_Component.GetProperty("Name").PropertyChanged += ComponentName_PropertyChanged;
                    if (!m_Component.HasProperty("Number"))
                    {
                        int n = 0;
                        foreach (ISimComponent node in JobMap.JobMaps.LANDALIASim.World.Components)
                        {
                            if (IsSafetyZoneTool(node))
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
        public string ImageSvg { get { return m_JobMap.JobMaps.LanguageDatabase.GetStr("PATH_SAFETYZONE_TOOL"); } }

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
        public static bool IsSafetyZoneTool(ISimComponent comp)
        {
            return comp.GetToken().Equals(C_TOKEN, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Number is one more than the world's tool count, taken before this component receives its
        /// Token property. Tool-level properties come first, then five properties for each of the
        /// twelve spheres.
        /// </summary>
        private ISimComponent createComponent()
        {
            System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
            ISimComponent output = m_JobMap.JobMaps.LANDALIASim.World.CreateComponent(m_JobMap.Robot.Name + "_SafetyTool");

            int n = m_JobMap.JobMaps.LANDALIASim.World.Components.Where(IsSafetyZoneTool).Count();
            output.CreatePoperty("Number", n + 1, PropertyConstraintType.Single, true, false, true, true, false, false, false);
            output.CreatePoperty("Token", C_TOKEN, PropertyConstraintType.Single, false, false, true, true, false, false, false);


            IProperty p = output.CreatePoperty("ToolEnabled", false, PropertyConstraintType.Single, true, true, true, true, true, false, false);
            p = output.CreatePoperty("TCP_X", 0.0, -10000.0, 10000.0, true, true, true, true, true, false, false);
            p = output.CreatePoperty("TCP_Y", 0.0, -10000.0, 10000.0, true, true, true, true, true, false, false);
            p = output.CreatePoperty("TCP_Z", 0.0, -10000.0, 10000.0, true, true, true, true, true, false, false);
            for (int i=1;i<=12;i++)
            {
                // Produces Sphere_1_ through Sphere_12_. The same prefix is rebuilt in xmlAdd and,
                // from the Number attribute, in xmlImport.
                string spherename = "Sphere_" + i.ToString(ic).Trim() + "_";
                p = output.CreatePoperty(spherename + "Enabled", false, PropertyConstraintType.Single, true, true, true, true, true, false, false);
                p = output.CreatePoperty(spherename + "X", 0.0, -10000.0, 10000.0, true, true, true, true, true, false, false);
                p = output.CreatePoperty(spherename + "Y", 0.0, -10000.0, 10000.0, true, true, true, true, true, false, false);
                p = output.CreatePoperty(spherename + "Z", 0.0, -10000.0, 10000.0, true, true, true, true, true, false, false);
                p = output.CreatePoperty(spherename + "Radius", 250.0, 0.0, 10000.0, true, true, true, true, true, false, false);
            }
            // The TCP frame sits under a transform driven by TCP_X, TCP_Y and TCP_Z, so it marks
            // the tool centre point relative to the flange.
            var ft = output.RootNode.RootFeature.CreateFeature<ITransformFeature>();
            ft.Expression = "Tx(TCP_X).Ty(TCP_Y).Tz(TCP_Z)";
            var frmft = ft.CreateFeature<IFrameFeature>();
            frmft.Name = "TCP";
            for (int i=1;i<=12;i++)
            {
                string spherename = "Sphere_" + i.ToString(ic).Trim() + "_";

                // Each sphere transform hangs directly off the root feature, not under the TCP
                // transform, so sphere positions are relative to the flange and do not shift when
                // the TCP changes.
                var temp_ft = output.RootNode.RootFeature.CreateFeature<ITransformFeature>();
                temp_ft.Expression = "Tx(" + spherename + "X).Ty(" + spherename + "Y).Tz(" + spherename + "Z)";
                // The switch takes its choice from the sphere's Enabled property by name, so
                // turning that property off hides the sphere without removing it.
                var temp_sw = temp_ft.CreateFeature<ISwitchFeature>();
                temp_sw.GetProperty("Choice").Value = spherename + "Enabled";
                var sph = temp_sw.CreateFeature<ISphereFeature>();
                sph.GetProperty("Radius").Value = spherename + "Radius";
                sph.GetProperty("Material").Value = m_JobMap.JobMaps.LANDALIASim.FindMaterial("transp_yellow", false);
            }

            output.GetProperty("Category").Value = "Safety Configuration";
            // Attaching to the flange makes the TCP frame and the spheres follow the tool. Lock
            // and Rebuild run after the whole feature tree exists, then a render is requested.
            output.RootNode.AttachTo(m_JobMap.Robot.Controller.FlangeNode);
            output.IsLocked = true;
            output.Rebuild();
            m_JobMap.JobMaps.RenderService.RequestRender();

            return output;
        }

        /// <summary>
        /// Default means the Name attribute equals one of two prefixes, a space and the element's
        /// own Number attribute, ToolEnabled is 0, and no sphere other than sphere 1 is enabled. An
        /// enabled sphere 1 still counts as default, which matches xmlAdd writing 1 for sphere 1
        /// when its property is absent. Every child node must be an element, since the loops cast
        /// each one.
        /// </summary>
        public static bool IsDefaultXml(XmlElement toolElement)
        {
            if (!toolElement.GetAttribute("Name").Equals("Tool " + toolElement.GetAttribute("Number")) &&
                !toolElement.GetAttribute("Name").Equals("Werkzeug " + toolElement.GetAttribute("Number")))
                return false;
            foreach (XmlElement toolSubelement in toolElement.ChildNodes)
            {
                switch (toolSubelement.Name)
                {
                    case "ToolEnabled":
                        if (toolSubelement.InnerText != "0") return false;
                        break;
                    case "Sphere":
                        foreach (XmlElement sphereSubElement in toolSubelement.ChildNodes)
                        {
                            // The sphere is identified by the Number attribute of the Sphere
                            // element, compared as text with 1.
                            if (sphereSubElement.Name == "SphereEnabled" && sphereSubElement.InnerText != "0" && toolSubelement.GetAttribute("Number") != "1")
                                return false;
                        }
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// i is only a fallback and is replaced by the component's Number property when that
        /// exists. Always writes the tool flags, the TCP vector and twelve Sphere elements,
        /// whatever the component holds. Missing values fall back to false, 0.0 or a radius of 250.
        /// </summary>
        public void xmlAdd(XmlElement xmlFatherElement, XmlDocument odoc, int i)
        {
            System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
            XmlElement exTool = odoc.CreateElement("Tool");
            xmlFatherElement.AppendChild(exTool);
            if (Component.HasProperty("Number")) i = (int)Component.GetProperty("Number").Value;

            exTool.SetAttribute("Name", Component.TryGetPropertyVal("Name", "Tool " + i.ToString(ic)));
            exTool.SetAttribute("Number", i.ToString(ic));
            
            XmlElement extoolEnabled = odoc.CreateElement("ToolEnabled");
            extoolEnabled.InnerText = Component.TryGetPropertyVal("ToolEnabled", false) ? "1" : "0";
            exTool.AppendChild(extoolEnabled);

            // The XML names TCPVector_X, TCPVector_Y and TCPVector_Z correspond to the TCP_X,
            // TCP_Y and TCP_Z properties, and xmlImport maps them back the same way.
            XmlElement extoolTcp_X = odoc.CreateElement("TCPVector_X");
            extoolTcp_X.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal("TCP_X", 0.0));
            exTool.AppendChild(extoolTcp_X);

            XmlElement extoolTcp_Y = odoc.CreateElement("TCPVector_Y");
            extoolTcp_Y.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal("TCP_Y", 0.0));
            exTool.AppendChild(extoolTcp_Y);

            XmlElement extoolTcp_Z = odoc.CreateElement("TCPVector_Z");
            extoolTcp_Z.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal("TCP_Z", 0.0));
            exTool.AppendChild(extoolTcp_Z);

            for (int i2 = 1; i2 <= 12; i2++)
            {
                string spherename = "Sphere_" + i2.ToString(ic).Trim() + "_";

                XmlElement toolSphere = odoc.CreateElement("Sphere");
                // The Number attribute carries the sphere index, and xmlImport uses it to rebuild
                // the property prefix.
                toolSphere.SetAttribute("Number", i2.ToString(ic).Trim());
                exTool.AppendChild(toolSphere);

                XmlElement toolSpheresEnabled = odoc.CreateElement("SphereEnabled");
                toolSpheresEnabled.InnerText = Component.TryGetPropertyVal(spherename + "Enabled", false) ? "1" : "0";
                // Only a missing property makes sphere 1 default to enabled. An existing false
                // property still writes 0.
                if (i2 == 1 && !Component.HasProperty(spherename+"Enabled")) toolSpheresEnabled.InnerText = "1";
                toolSphere.AppendChild(toolSpheresEnabled);

                XmlElement toolsphereX = odoc.CreateElement("X");
                toolsphereX.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal(spherename + "X", 0.0));
                toolSphere.AppendChild(toolsphereX);

                XmlElement toolsphereY = odoc.CreateElement("Y");
                toolsphereY.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal(spherename + "Y", 0.0));
                toolSphere.AppendChild(toolsphereY);

                XmlElement toolsphereZ = odoc.CreateElement("Z");
                toolsphereZ.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal(spherename + "Z", 0.0));
                toolSphere.AppendChild(toolsphereZ);

                XmlElement toolsphereRadius = odoc.CreateElement("Radius");
                toolsphereRadius.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal(spherename + "Radius", 250.0));
                toolSphere.AppendChild(toolsphereRadius);
            }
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
        /// Applies an element in the form xmlAdd writes: name first, then Number when both the
        /// property and the attribute exist, then each known child, including the nested Sphere
        /// children. Unknown element names are ignored and properties that GetProperty reports as
        /// null are skipped. Enable text other than 1 means false, and non-numeric Number or
        /// coordinate text makes XmlConvert throw.
        /// </summary>
        public void xmlImport(System.Xml.XmlElement toolElement)
        {
            if (Component == null) return;

            setComponentName(Component, toolElement.GetAttribute("Name"));

            System.Xml.XmlElement exTool = toolElement;
            IProperty p;
            p = Component.GetProperty("Number");
            if (p != null)
                if (exTool.HasAttribute("Number")) p.Value = XmlConvert.ToInt32(exTool.GetAttribute("Number"));

            foreach (System.Xml.XmlElement el in exTool.ChildNodes)
            {
                switch (el.Name)
                {
                    case "ToolEnabled":
                        p = Component.GetProperty("ToolEnabled");
                        if (p != null)
                            p.Value = el.InnerText == "1" ? true : false;
                        break;
                    case "TCPVector_X":
                        p = Component.GetProperty("TCP_X");
                        if (p != null)
                            p.Value = XmlConvert.ToDouble(el.InnerText);
                        break;
                    case "TCPVector_Y":
                        p = Component.GetProperty("TCP_Y");
                        if (p != null)
                            p.Value = XmlConvert.ToDouble(el.InnerText);
                        break;
                    case "TCPVector_Z":
                        p = Component.GetProperty("TCP_Z");
                        if (p != null)
                            p.Value = XmlConvert.ToDouble(el.InnerText);
                        break;
                    case "Sphere":
                        string si = el.GetAttribute("Number");//index of the sphere (1 to 12)
                        // The attribute text is inserted verbatim, so it must match the 1 to 12
                        // form xmlAdd writes for the values to reach an existing sphere property.
                        string spherename = "Sphere_" + si + "_";
                        foreach (System.Xml.XmlElement spel in el.ChildNodes)
                        {
                            switch (spel.Name)
                            {
                                case "SphereEnabled":
                                    p = Component.GetProperty(spherename + "Enabled");
                                    if (p != null)
                                        p.Value = spel.InnerText == "1" ? true : false;
                                    break;
                                case "X":
                                    p = Component.GetProperty(spherename + "X");
                                    if (p != null)
                                        p.Value = XmlConvert.ToDouble(spel.InnerText);
                                    break;
                                case "Y":
                                    p = Component.GetProperty(spherename + "Y");
                                    if (p != null)
                                        p.Value = XmlConvert.ToDouble(spel.InnerText);
                                    break;
                                case "Z":
                                    p = Component.GetProperty(spherename + "Z");
                                    if (p != null)
                                        p.Value = XmlConvert.ToDouble(spel.InnerText);
                                    break;
                                case "Radius":
                                    p = Component.GetProperty(spherename + "Radius");
                                    if (p != null)
                                        p.Value = XmlConvert.ToDouble(spel.InnerText);
                                    break;
                                default:
                                    break;
                            }
                        }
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
