/*
 * Wraps a simulation component, tagged "SafetyCell", that models a robot's safety cell as a
 * polygon of up to ten corners extruded between Z_Min and Z_Max. The constructor either adopts an
 * existing tagged component or builds one in createComponent. The geometry of a built component is
 * driven entirely by expressions over the corner properties, so editing those properties reshapes
 * the walls without any code here. A corner at (0,0) counts as unused everywhere: in the
 * expressions, in xmlAdd and in xmlImport. The component follows the robot's world node through a
 * controller event until Delete or Dispose unsubscribes.
 */
using System;
using System.Globalization;
using VisualComponents.Create3D;
using System.ComponentModel;
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using System.Xml;
using NordaVio.Applications.Services;
using NordaVio.Applications.FileManager.Ausbau;
using NordaVio.Applications.JobMap;
using System.Windows.Controls;
using System.Windows.Input;

namespace NordaVio.Applications.ViewModels
{
    public class SafetyZoneCellSpaceViewModel : PropertyChangedBase, ISafetyZoneComponent, IDisposable, ISafetyZoneCellSpace
    {
        public const string C_TOKEN = "SafetyCell";

        /// <summary>
        /// True when the component's token matches C_TOKEN, ignoring case; the constructor uses
        /// this to decide whether a passed component can be reused.
        /// </summary>
        public static bool IsSafetyZoneCellSpace(ISimComponent comp)
        {
            return string.Equals(cksTokens.GetToken(comp), C_TOKEN, StringComparison.InvariantCultureIgnoreCase);
        }


        #region Constructors
        /// <summary>
        /// jobmap must be non-null, and because of the subscription below, so must its Robot and
        /// Controller.
        /// </summary>
        public SafetyZoneCellSpaceViewModel(JobMapViewModel jobmap, ISimComponent comp = null, bool makeComponent = true)
        {
            if (jobmap == null)
                throw new ArgumentNullException("jobmap");

            JobMap = jobmap;

            // A new component is built only when makeComponent is true and comp is missing or
            // untagged; with makeComponent false, comp is kept as given, even when null or
            // carrying another token.
            if ((comp == null || !IsSafetyZoneCellSpace(comp)) && makeComponent)
                Component = createComponent();
            else
                Component = comp;

            // Keeps the cell attached to the robot's world node when that node is replaced;
            // unsubscribeRobotWorldNode undoes this, and both Delete and Dispose call it.
            JobMap.Robot.Controller.RobotWorldNodeChanged += Controller_RobotWorldNodeChanged;
        }

        private void unsubscribeRobotWorldNode()
        {
            // Checks each link of the chain so that Delete and Dispose do not throw if the job
            // map, robot or controller is null.
            if (m_JobMap != null && m_JobMap.Robot != null && m_JobMap.Robot.Controller != null)
                m_JobMap.Robot.Controller.RobotWorldNodeChanged -= Controller_RobotWorldNodeChanged;
        }



        private void Controller_RobotWorldNodeChanged(object sender, EventArgs e)
        {
            // Treats the sender as the controller that raised the event and re-attaches the
            // component's root node under its new world node.
            Component.RootNode.AttachTo((sender as IRobotController).RobotWorldNode);
        }

        #endregion

        #region Implementierung ISafetyZoneComponent
        /// <summary>
        /// Prefixes the component name with C_TOKEN, so a component named "R1_SafetyCell" gives
        /// "SafetyCellR1_SafetyCell"; without a component it returns the bare token.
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

            // Moves the Name listener from the old component to the new one before raising
            // notifications, so only the current component can trigger them.
            private set
            {
                if (m_Component != null)
                    m_Component.GetProperty("Name").PropertyChanged -= ComponentName_PropertyChanged;

                m_Component = value;

                if (m_Component != null)
                    m_Component.GetProperty("Name").PropertyChanged += ComponentName_PropertyChanged;

                NotifyOfPropertyChange("Component");
                NotifyOfPropertyChange("Name");
            }
        }

        public JobMapViewModel JobMap
        {
            get { return m_JobMap; }
            private set
            {
                m_JobMap = value;
                NotifyOfPropertyChange("JobMap");
            }
        }

        public string ImageSvg
        {
            get
            {
                return m_JobMap.JobMaps.LanguageDatabase.GetStr("PATH_SAFETYZONE_CELLSPACE");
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

        /// <summary>
        /// Builds the cell in order: properties, then corner frames, wall blocks and an origin
        /// frame whose placement and visibility are expressions over those properties; finally it
        /// attaches, locks and rebuilds the component.
        /// </summary>
        private ISimComponent createComponent()
        {
            CultureInfo culture = CultureInfo.InvariantCulture;

            ISimComponent comp = JobMap.JobMaps.LANDALIASim.World.CreateComponent(JobMap.Robot.Name + "_SafetyCell");

            // Property names for corners 1 to 10; index 0 gives "Corner1_X", "Corner1_Y" and
            // "Corner1_NotActive". The loops below index these arrays, so all three must stay ten
            // long.
            string[] KeyX = new string[10];
            string[] KeyY = new string[10];
            string[] KeyActive = new string[10];

            for (int ik = 0; ik < 10; ik++)
            {
                KeyX[ik] = "Corner" + (ik + 1).ToString(culture) + "_X";
                KeyY[ik] = "Corner" + (ik + 1).ToString(culture) + "_Y";
                KeyActive[ik] = "Corner" + (ik + 1).ToString(culture) + "_NotActive";
            }

            comp.CreatePoperty("Token", C_TOKEN, PropertyConstraintType.NoConstraint, false, false, true, true, false, false, false);

            comp.CreatePoperty("ShowOrigin", true, PropertyConstraintType.NoConstraint, true, true, true, true, true, false, false);

            comp.CreatePoperty("Z_Min", 0.0, PropertyConstraintType.NoConstraint, true, true, true, true, true, false, false);
            comp.CreatePoperty("Z_Max", 3000.0, PropertyConstraintType.NoConstraint, true, true, true, true, true, false, false);

            for (int ik = 0; ik < 10; ik++)
            {
                double tempX = 0;
                double tempY = 0;

                // Corners 1 to 4 start as a 6000 by 6000 square centred on the robot world origin;
                // corners 5 to 10 stay at (0,0) and so start inactive.
                if (ik == 0) { tempX = 3000; tempY = 3000; }
                else if (ik == 1) { tempX = -3000; tempY = 3000; }
                else if (ik == 2) { tempX = -3000; tempY = -3000; }
                else if (ik == 3) { tempX = 3000; tempY = -3000; }
                comp.CreatePoperty(KeyX[ik], tempX, PropertyConstraintType.NoConstraint, true, true, true, true, true, false, false);
                comp.CreatePoperty(KeyY[ik], tempY, PropertyConstraintType.NoConstraint, true, true, true, true, true, false, false);

                var tempexpr = comp.CreateProperty(typeof(IExpressionProperty), PropertyConstraintType.NoConstraint) as IExpressionProperty;
                tempexpr.Name = KeyActive[ik];
                // A corner is inactive exactly when both of its coordinates are zero, so a real
                // corner placed at the origin is treated as unused.
                tempexpr.Expression = "(" + KeyX[ik] + "==0)&(" + KeyY[ik] + "==0)";
                tempexpr.IsVisible = false;

            }

            for (int ik = 0; ik < 10; ik++)
            {
                // One transform per corner moves a frame named CornerN to (X,Y); for example,
                // corner 2 of the default square lands at (-3000,3000).
                ITransformFeature tr = comp.RootNode.RootFeature.CreateFeature<ITransformFeature>();
                tr.Expression = "Tx(" + KeyX[ik] + ").Ty(" + KeyY[ik] + ")";

                IFrameFeature fr = tr.CreateFeature<IFrameFeature>();
                fr.Name = "Corner" + (ik + 1).ToString(culture);
            }

            // Side walls: for each of corners 2 to 10, a wall runs from the previous corner to
            // this one, gated only on whether this corner is inactive.
            for (int ik = 1; ik < 10; ik++)
            {

                ISwitchFeature sw = comp.RootNode.RootFeature.CreateFeature<ISwitchFeature>();
                // Choice is 1 while the corner is active and 2 when it is inactive, so the switch
                // selects a different branch in each case.
                sw.GetProperty("Choice").Value = "(" + KeyActive[ik] + ")+1";

                ITransformFeature tr = sw.CreateFeature<ITransformFeature>();
                string KeyDeltaX = KeyX[ik] + " - " + KeyX[ik - 1];
                string KeyDeltaY = KeyY[ik] + " - " + KeyY[ik - 1];
                // Places a unit block at the previous corner at height Z_Min, turns it toward this
                // corner, and stretches it along X to the edge length and along Z to the cell
                // height. Example: corner 1 (3000,3000) to corner 2 (-3000,3000) gives deltas
                // (-6000,0), an atan2 of pi (about 180 degrees), Sx 6000, and Sz 3000 with the
                // defaults.
                tr.Expression = "Tx(" + KeyX[ik - 1] + ").Ty(" + KeyY[ik - 1] + ").Tz(Z_Min).Rz(atan2((" + KeyDeltaY + "),(" + KeyDeltaX + "))*180/3.1415).Sx(sqrt((" + KeyDeltaX + ")*(" + KeyDeltaX + ")+(" + KeyDeltaY + ")*(" + KeyDeltaY + "))).Sz(Z_Max-Z_Min)";

                IBlockFeature bl = tr.CreateFeature<IBlockFeature>();
                // The unit size lets the transform's scales set the length and height; the width
                // is not scaled and stays 1.
                bl.GetProperty("Length").Value = "1";
                bl.GetProperty("Width").Value = "1";
                bl.GetProperty("Height").Value = "1";
                bl.GetProperty("Material").Value = m_JobMap.JobMaps.LANDALIASim.FindMaterial("transp_orange", false);

            }

            // Closing walls: for each of corners 3 to 10, a wall runs from that corner back to
            // corner 1.
            for (int ik = 2; ik < 10; ik++)
            {

                ISwitchFeature sw = comp.RootNode.RootFeature.CreateFeature<ISwitchFeature>();
                // Choice adds this corner's flag to the next corner's flag, with a constant 1
                // after corner 10. With the default square, corner 4 (active, next inactive) gives
                // 1, the same value as an active side wall; corner 3 (both active) gives 0; corner
                // 5 (both inactive) gives 2.
                sw.GetProperty("Choice").Value = "(" + KeyActive[ik] + ")+(" + (ik + 1 < 10 ? KeyActive[ik + 1] : "1") + ")";

                ITransformFeature tr = sw.CreateFeature<ITransformFeature>();
                string KeyDeltaX = KeyX[0] + " - " + KeyX[ik];
                string KeyDeltaY = KeyY[0] + " - " + KeyY[ik];
                tr.Expression = "Tx(" + KeyX[ik] + ").Ty(" + KeyY[ik] + ").Tz(Z_Min).Rz(atan2((" + KeyDeltaY + "),(" + KeyDeltaX + "))*180/3.1415).Sx(sqrt((" + KeyDeltaX + ")*(" + KeyDeltaX + ")+(" + KeyDeltaY + ")*(" + KeyDeltaY + "))).Sz(Z_Max-Z_Min)";

                IBlockFeature bl = tr.CreateFeature<IBlockFeature>();
                bl.GetProperty("Length").Value = "1";
                bl.GetProperty("Width").Value = "1";
                bl.GetProperty("Height").Value = "1";
                bl.GetProperty("Material").Value = m_JobMap.JobMaps.LANDALIASim.FindMaterial("transp_orange", false);

            }

            // Shows a frame named "$World" at the component origin while ShowOrigin is true.
            ISwitchFeature swOrg = comp.RootNode.RootFeature.CreateFeature<ISwitchFeature>();
            swOrg.GetProperty("Choice").Value = "ShowOrigin";

            IFrameFeature frOrg = swOrg.CreateFeature<IFrameFeature>();
            frOrg.Name = "$World";

            comp.GetProperty("Category").Value = "Safety Configuration";
            // Attaches to the same node that Controller_RobotWorldNodeChanged re-attaches to,
            // locks the component, rebuilds it so the expression-driven features take effect, and
            // asks for a redraw.
            comp.RootNode.AttachTo(JobMap.Robot.Controller.RobotWorldNode);
            comp.IsLocked = true;
            comp.Rebuild();
            JobMap.JobMaps.RenderService.RequestRender();
            return comp;
        }
        #endregion
        #region Member
        private ISimComponent m_Component;
        private JobMapViewModel m_JobMap;
        #endregion

        #region IXMLImportExport Member
        /// <summary>
        /// Writes a CellSpace element with Zmin, Zmax and ten Polygon entries; xmlImport reads the
        /// same names back.
        /// </summary>
        public void xmlAdd(XmlElement xmlFatherElement, XmlDocument odoc)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            XmlElement xmlCellSpace;
            XmlElement Elem;
            //------------------------
            //ZMin
            //ZMax
            //Polygonkomponenten
            //-------------------------
            xmlCellSpace = odoc.CreateElement("CellSpace");
            xmlFatherElement.AppendChild(xmlCellSpace);

            Elem = odoc.CreateElement("Zmin");
            // XmlConvert writes culture-independent text; a missing property is written as 0.
            Elem.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal<double>("Z_Min", 0.0));
            xmlCellSpace.AppendChild(Elem);

            Elem = odoc.CreateElement("Zmax");
            Elem.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal<double>("Z_Max", 0.0));
            xmlCellSpace.AppendChild(Elem);

            for (int ik = 0; ik < 10; ik++)
            {
                double strX = Component.TryGetPropertyVal<double>("Corner" + (ik + 1).ToString(culture) + "_X", 0.0);
                double strY = Component.TryGetPropertyVal<double>("Corner" + (ik + 1).ToString(culture) + "_Y", 0.0);
                int notActive = 0;
                // notActive ends up 1 for a used corner and 0 for a corner at (0,0), and is
                // written as IsPolygonNodeActive; corner 5 of the default square is written as X
                // 0, Y 0, flag 0.
                if (strX == 0 && strY == 0) { notActive = 0; } else { notActive = 1; };

                XmlElement exml = odoc.CreateElement("Polygon");
                exml.SetAttribute("Number", XmlConvert.ToString(ik + 1));

                XmlElement elem = odoc.CreateElement("X");
                elem.InnerText = XmlConvert.ToString(strX);
                exml.AppendChild(elem);

                elem = odoc.CreateElement("Y");
                elem.InnerText = XmlConvert.ToString(strY);
                exml.AppendChild(elem);

                elem = odoc.CreateElement("IsPolygonNodeActive");
                elem.InnerText = XmlConvert.ToString(notActive);
                exml.AppendChild(elem);

                xmlCellSpace.AppendChild(exml);
            }

        }

        /// <summary>
        /// Applies a CellSpace element to the existing component and does nothing when there is
        /// none.
        /// </summary>
        public void xmlImport(System.Xml.XmlElement cellElement)
        {
            if (Component == null)
                return;


            IProperty iprop;
            // Unknown element names are ignored, properties the component lacks are skipped, and
            // malformed numbers make XmlConvert throw.
            foreach (XmlElement tElem in cellElement.ChildNodes)
            {
                switch (tElem.Name)
                {
                    case "Zmin":
                        iprop = m_Component.GetProperty("Z_Min");
                        if (iprop != null) iprop.Value = XmlConvert.ToDouble(tElem.InnerText);
                        break;
                    case "Zmax":
                        iprop = m_Component.GetProperty("Z_Max");
                        if (iprop != null) iprop.Value = XmlConvert.ToDouble(tElem.InnerText);
                        break;
                    case "Polygon":
                        // The Number attribute is inserted into the property name as written, so
                        // "3" maps to Corner3_X and Corner3_Y; a number with no matching property
                        // is skipped.
                        string CornerNo = tElem.GetAttribute("Number");
                        foreach (XmlElement tElem2 in tElem.ChildNodes)
                        {
                            switch (tElem2.Name)
                            {
                                case "X":
                                    iprop = m_Component.GetProperty("Corner" + CornerNo + "_X");
                                    if (iprop != null) iprop.Value = XmlConvert.ToDouble(tElem2.InnerText);
                                    break;
                                case "Y":
                                    iprop = m_Component.GetProperty("Corner" + CornerNo + "_Y");
                                    if (iprop != null) iprop.Value = XmlConvert.ToDouble(tElem2.InnerText);
                                    break;
                                case "IsPolygonNodeActive":
                                    // A flag of 0 zeroes both coordinates, which is what makes the
                                    // corner inactive. Because xmlAdd writes the flag after X and
                                    // Y, the flag wins; if the flag came first, a later X or Y
                                    // would overwrite it.
                                    if (XmlConvert.ToInt32(tElem2.InnerText) == 0)
                                    {
                                        iprop = m_Component.GetProperty("Corner" + CornerNo + "_X");
                                        if (iprop != null) iprop.Value = 0.0;
                                        iprop = m_Component.GetProperty("Corner" + CornerNo + "_Y");
                                        if (iprop != null) iprop.Value = 0.0;
                                    }
                                    break;
                            }
                        }
                        break;
                }
            }
        }
        #endregion
        #region ContextMenu member
        public void Delete()
        {
            //Safe cell wird von der Ausbauabfrage nicht erfasst. Deshalb löschen wir direkt
            unsubscribeRobotWorldNode();
            // Removes the component from the simulation world after the robot event has been
            // released; this view model still holds its reference.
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
            return new RelayCommand(delegate (object param)
            {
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
        /// Does not read the disposing flag; it releases both the robot event and the Name
        /// listener, and leaves the component in the world.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            unsubscribeRobotWorldNode();
            if (m_Component != null)
                m_Component.GetProperty("Name").PropertyChanged -= ComponentName_PropertyChanged;
        }
        #endregion
    }

}
