/*
 * Wraps a simulation component, tagged "SafetyParameters", that holds a robot's global safety
 * settings: a mastering test input choice and several velocity limits. The constructor adopts a
 * tagged component or builds one under the robot controller, then listens for the component's
 * parent changing. When the component ends up under another job map's robot controller, the
 * handler hands it to a new view model for that job map and disposes this one. xmlAdd and
 * xmlImport convert the settings to and from a GlobalParameters element, mapping the mastering
 * input names to the codes 0 and 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using VisualComponents.Create3D;
using System.ComponentModel;
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using System.Xml;
using NordaVio.Applications.JobMap;
using System.Windows.Controls;
using System.Windows.Input;
using NordaVio.Applications.Services;

namespace NordaVio.Applications.ViewModels

{
    public class SafetyZoneGlobalParametersViewModel : PropertyChangedBase, ISafetyZoneComponent, IDisposable
    {
        public const string C_TOKEN = "SafetyParameters";

        #region Constructors
        /// <summary>
        /// A new component is built only when makeComponent is true and comp is missing or
        /// untagged; otherwise comp is kept, even when null.
        /// </summary>
        public SafetyZoneGlobalParametersViewModel(JobMapViewModel jobmap, ISimComponent comp = null, bool makeComponent = true)
        {
            if(jobmap == null)
                throw new ArgumentNullException("jobmap");

            JobMap = jobmap;

            if ((comp == null || !IsSafetyZoneGlobalParameters(comp)) && makeComponent)
                Component = createComponent();
            else
                Component = comp;

            if (Component != null)
            {
                // Subscribed only after createComponent has already attached a new component to
                // the controller, so that first attach cannot reach the handler.
                Component.ParentChanged += this.Component_ParentChanged;

                // Achten auf nur auf Identitaet => funktioniert ohne InCollectionMode auch wenn
                // in diesem Mode das Teileprogram in eine andere Zelle geladen wird.
                this.Component.TransformationInReference = VisualComponents.Create3D.Matrix.Identity;
            }
        }



        /// <summary>
        /// Wird immer aufgerufen, wenn das Component einen neuen Parent bekommt.
        /// Dies wird in JobmapsViewModel::importStation benutzt, um es
        /// ins neue Medium zu haengen, ohne dass es sich bewegt.
        /// </summary>
        private void Component_ParentChanged(object sender, EventArgs e)
            {
            // Does nothing without a component or job map, or while the root node has no parent.
            if (m_Component == null)
                return;

            if (m_JobMap == null)
                return;

            if (m_Component?.RootNode?.Parent == null)
                return;

            // Alle Safety-Parameters hängen anfänglich unter World. Sollen
            // am Roboter angedockt werden.
            if (m_Component.RootNode.Parent == m_JobMap.JobMaps.LANDALIASim.World.WorldRoot)
                return;

            // Schon an Roboter angehängt, also alles gut.
            if (m_Component.RootNode.Parent == m_JobMap.Robot.Controller.RootNode)
                return;

            // Eines der anderen Medium (im Kopierdialog), dann verschieben wir das safetyparameter-Objekt
            var gmaps = JobMapsViewModel.GlobalJobMaps;
            // Searches each job map for a robot whose controller root node is the new parent;
            // OfType skips entries that are not JobMapViewModel.
            foreach (var jm in System.Linq.Enumerable.OfType<JobMapViewModel>(gmaps.JobMaps))
            {
                if (m_Component.RootNode.Parent == jm.Robot.Controller.RootNode)
                {
                    // Wir importieren einen Roboter mit Safetyparameters. Danach löschen (wegen
                    // Überschreibung) und neu erstellen im neuen JobMap.
                    m_JobMap.Robot.SafetyZone.Children.Remove(m_Component);
                    // The component still carries the parameters token, so the new view model
                    // reuses it instead of building another, even though makeComponent is true.
                    // Dispose then detaches this instance's listeners, so only the new view model
                    // reacts afterwards.
                    jm.Robot.SafetyZone.Children.Add(new SafetyZoneGlobalParametersViewModel(jm, m_Component, makeComponent: true));
                    Dispose();
                    return;
                }
            }

            // Ueberhaupt kein anderes Medium. Alles ok, muss nichts veraendert werden.
            }

        #endregion

        #region products
        /// <summary>
        /// C_TOKEN followed by the component name, or the bare token when there is no component.
        /// </summary>
        public string Name
        {
            get
            {
                if (m_Component != null)
                    return C_TOKEN + m_Component.Name;
                else
                    return C_TOKEN;
            }
        }
        #endregion

        #region Public Properties
        public ISimComponent Component
        {
            get { return m_Component; }

            // Set only from the constructor, so it subscribes the Name listener without releasing
            // an earlier one.
            private set
                {
                m_Component = value;

                if (m_Component != null)
                    m_Component.GetProperty("Name").PropertyChanged += this.ComponentName_PropertyChanged;

                NotifyOfPropertyChange("Component");
                NotifyOfPropertyChange("Name");
                }
        }


        public JobMapViewModel JobMap
        {
            get { return m_JobMap; }
            private set {
                            m_JobMap = value;
                            NotifyOfPropertyChange("JobMap");
                        }
        }

        public string ImageSvg
        {
            get
            {
                return m_JobMap.JobMaps.LanguageDatabase.GetStr("PATH_SAFETYZONE_GLOBALPARAMETERS");
            }
        }
        #endregion 

        #region Private and Protected Methods
        /// <summary>
        /// Re-raises Component and Name on rename, because Name is derived from the component name.
        /// </summary>
        private void ComponentName_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("Component");
            NotifyOfPropertyChange("Name");
        }

        #endregion
        #region Member
        private ISimComponent m_Component;
        private JobMapViewModel m_JobMap;
        #endregion


        #region member functions
        /// <summary>
        /// Case-insensitive token match that the constructor uses to decide whether to reuse a
        /// component.
        /// </summary>
        public static bool IsSafetyZoneGlobalParameters(ISimComponent comp)
        {
            return string.Equals(cksTokens.GetToken(comp), C_TOKEN, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Creates the parameters component with its token and settings and attaches it under the
        /// robot controller's root node, not the robot world node used by the cell; it is neither
        /// locked nor rebuilt here.
        /// </summary>
        private ISimComponent createComponent()
        {
            CultureInfo culture = CultureInfo.InvariantCulture;

            ISimComponent comp = JobMap.JobMaps.LANDALIASim.World.CreateComponent(JobMap.Robot.Name + "_SafetyParameters");
            comp.CreatePoperty("Token", C_TOKEN, PropertyConstraintType.NoConstraint, false, false, true, true, false, false, false);
            // The mastering test input takes one of the two listed values and defaults to
            // "cabinet"; xmlAdd and xmlImport map these values to "0" and "1".
            comp.CreatePoperty("MasteringTestInput", "cabinet", true, true, true, true, true, false, false, new[] { "cabinet", "profisafe" });

            // Each velocity passes a default followed by 0.5 and a larger value; the fallbacks in
            // xmlAdd repeat these defaults, so the two must be changed together.
            comp.CreatePoperty("GlobalCartVel", 10000.0, 0.5, 30000.0, true, true, true, true, true, false, false);

            comp.CreatePoperty("InpRedVelCartVel", 10000.0, 0.5, 30000.0, true, true, true, true, true, false, false);

            comp.CreatePoperty("T1CartVel", 250.0, 0.5, 30000.0, true, true, true, true, true, false, false);

            comp.CreatePoperty("GlobalAxisVel_rot", 1000.0, 0.5, 5000.0, true, true, true, true, true, false, false);

            comp.CreatePoperty("GlobalAxisVel_lin", 250.0, 0.5, 30000.0, true, true, true, true, true, false, false);

            comp.GetProperty("Category").Value = "Safety Configuration";

            comp.RootNode.AttachTo(JobMap.Robot.Controller.RootNode);

            JobMap.JobMaps.RenderService.RequestRender();
            return comp;
        }
        #endregion
        #region IXMLImportExport Member
        /// <summary>Serializes the instance into the given xml element.</summary>
        /// <param name="xmlFatherElement">
        ///      The xml element doc that contains information on the element to serialize to
        /// </param>
        public void xmlAdd(XmlElement xmlFatherElement, XmlDocument odoc)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            XmlElement xmlGParam;
            XmlElement Elem;
            //------------------------
            //    Globalparameter
            //-------------------------
            xmlGParam = odoc.CreateElement("GlobalParameters");
            xmlFatherElement.AppendChild(xmlGParam);

            Elem = odoc.CreateElement("MasteringTestInput");
            // Stores the choice as a code: "profisafe" becomes "1", while "cabinet" and any
            // unexpected value become "0".
            switch (Component.TryGetPropertyVal<string>("MasteringTestInput", "cabinet"))
            {
                case "cabinet":
                    Elem.InnerText = "0";
                    break;
                case "profisafe":
                    Elem.InnerText = "1";
                    break;
                default:
                    Elem.InnerText = "0";
                    break;
            }
            xmlGParam.AppendChild(Elem);


            Elem = odoc.CreateElement("GlobalCartVel");
            // A missing property is written with its creation default, such as 10000 for
            // GlobalCartVel, in culture-independent form.
            Elem.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal<double>("GlobalCartVel", 10000.0));
            xmlGParam.AppendChild(Elem);

            Elem = odoc.CreateElement("InpRedVelCartVel");
            Elem.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal<double>("InpRedVelCartVel", 10000.0));
            xmlGParam.AppendChild(Elem);

            Elem = odoc.CreateElement("T1CartVel");
            Elem.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal<double>("T1CartVel", 250.0));
            xmlGParam.AppendChild(Elem);

            Elem = odoc.CreateElement("GlobalAxisVel_rot");
            Elem.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal<double>("GlobalAxisVel_rot", 1000.0));
            xmlGParam.AppendChild(Elem);

            Elem = odoc.CreateElement("GlobalAxisVel_lin");
            Elem.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal<double>("GlobalAxisVel_lin", 250.0));
            xmlGParam.AppendChild(Elem);
        }

        /// <summary>Deserializes the element to the instance.</summary>
        /// <param name="globalParameterElement">The element that contains the global safety parameters</param>
        public void xmlImport(XmlElement globalParameterElement)
        {
            // Applies a GlobalParameters element to the existing component and does nothing when
            // there is none.
            if (Component == null)
                return;

            IProperty ip;
            string stemp;
            // Unknown element names are ignored, missing properties are skipped, and malformed
            // numbers make XmlConvert throw.
            foreach (XmlElement tElem in globalParameterElement.ChildNodes)
            {
                switch (tElem.Name)
                {
                    
                    case "MasteringTestInput":
                        ip = m_Component.GetProperty("MasteringTestInput");
                        // Reverses the export code: "1" gives "profisafe", and any other text,
                        // including empty, gives "cabinet".
                        if(tElem.InnerText == "0") { stemp = "cabinet"; }

                        else if (tElem.InnerText == "1") { stemp = "profisafe"; }

                        else { stemp = "cabinet"; }

                        if (ip != null) { ip.Value = stemp; }
                        break;

                    case "GlobalCartVel":
                        ip = m_Component.GetProperty("GlobalCartVel");
                        if (ip != null) { ip.Value = XmlConvert.ToDouble(tElem.InnerText); }
                        break;

                    case "InpRedVelCartVel":
                        ip = m_Component.GetProperty("InpRedVelCartVel");
                        if (ip != null) { ip.Value = XmlConvert.ToDouble(tElem.InnerText); }
                        break;

                    case "T1CartVel":
                        ip = m_Component.GetProperty("T1CartVel");
                        if (ip != null) { ip.Value = XmlConvert.ToDouble(tElem.InnerText); }
                        break;

                    case "GlobalAxisVel_rot":
                        ip = m_Component.GetProperty("GlobalAxisVel_rot");
                        if (ip != null) { ip.Value = XmlConvert.ToDouble(tElem.InnerText); }
                        break;

                    case "GlobalAxisVel_lin":
                        ip = m_Component.GetProperty("GlobalAxisVel_lin");
                        if (ip != null) { ip.Value = XmlConvert.ToDouble(tElem.InnerText); }
                        break;


                }
            }


        }
        #endregion

        #region ContextMenu member
        /// <summary>
        /// Only removes the component from the world; the ParentChanged and Name listeners stay
        /// attached until Dispose.
        /// </summary>
        public void Delete()
        {

            //Safezone parameters never are included in the AusbauQuery (they are always copied). So we delete 
            // it directly.
            m_JobMap.JobMaps.LANDALIASim.World.DeleteComponent(m_Component);
        }

        /// <summary>
        /// Builds a one-item menu with the localized delete label, icon and tag, bound to a new
        /// delete command.
        /// </summary>
        public ContextMenu GetContextMenu()
        {
            ContextMenu contextMenu = new ContextMenu();
            ILanguageDatabase langDB = JobMap.JobMaps.LanguageDatabase;

            MenuItem item = new MenuItem();
            item.Header = langDB.GetStr("BTN_DELETE");
            item.Command = getDeleteCommand();

            item.Icon = langDB.getSVGPath("PATH_MNU_DELETE");
            item.Tag = langDB.GetStr("PATH_MNU_DELETE");

            contextMenu.Items.Add(item);
            return contextMenu;
        }

        public ICommand getDeleteCommand()
        {
            // Ignores the command parameter; each call returns a new command.
            return new RelayCommand(delegate (object param){
                    Delete();
        });
    }
        #endregion
        #region IDisposable Members
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Releases both component listeners without reading the disposing flag, and leaves the
        /// component in the world; Component_ParentChanged relies on this to retire the instance it
        /// has replaced.
        /// </summary>
        protected virtual void Dispose(bool disposing)
    {
        if (m_Component != null)
            {
                m_Component.ParentChanged -= Component_ParentChanged;
                m_Component.GetProperty("Name").PropertyChanged -= ComponentName_PropertyChanged;

            }
        }
    #endregion

    }
}
