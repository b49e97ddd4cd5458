/*
 * Keeps a collection of safety-zone view models that mirrors the simulation-world components
 * attached to the job map's robot, keyed by component, and offers it to the UI as a node with a
 * context menu. The constructor fills the collection from the world and then subscribes to the
 * world's ComponentAdded and ComponentRemoving events to keep it in step, and Dispose undoes both.
 * The Add methods create new zones within fixed limits: one cell space, one global-parameters
 * block, and up to 16 workspaces and 16 tools. Each Add method first makes sure a
 * global-parameters block exists. Export writes every zone into one XML file with 16 workspace
 * slots and 16 tool slots. Import deletes all current zones and rebuilds them from the file's
 * SafetyParameters node.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Caliburn.Micro;
using VisualComponents.Create3D;
using NordaVio.Applications.Helpers;
using System.Collections.ObjectModel;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.Services;
using VisualComponents.Core.Model.Dialog;
using VisualComponents.Core.Model.ExternalFile;
using VisualComponents.UX.Shared;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using System.Xml;
using NordaVio.Applications.Controls;

namespace NordaVio.Applications.ViewModels
{
    /// <summary>
    /// View model for the safety node of a job map. Its children are created, looked up and removed
    /// by their simulation component.
    /// </summary>
    public class SafetyZonesViewModel : PropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Created on first access through Children and set back to null by Dispose, so a read
        /// after Dispose gets a new empty collection.
        /// </summary>
        private ObservableKeyedCollection<ISimComponent, ISafetyZoneComponent> m_Children = null;
        /// <summary>
        /// Also used as the disposed flag: the world event handlers unsubscribe themselves once
        /// this is null.
        /// </summary>
        private JobMapViewModel m_JobMap = null;

        public SafetyZonesViewModel(JobMapViewModel jobmap)
        {
            m_JobMap = jobmap;
            // The collection is filled before the event handlers are attached, so components
            // already in the world are read here and not through ComponentAdded.
            InitChildren();
            // Both handlers are attached to the world reached through the job map given here, and
            // Dispose detaches them through the same path.
            m_JobMap.JobMaps.LANDALIASim.World.ComponentRemoving += World_ComponentRemoving;
            m_JobMap.JobMaps.LANDALIASim.World.ComponentAdded += World_ComponentAdded;
        }

        /// <summary>
        /// Rebuilds Children from scratch: it disposes and removes the current items, then walks
        /// every world component.
        /// </summary>
        private void InitChildren()
        {
            if (m_JobMap == null)
            {
                return;
            }

            // The existing view models are disposed before Clear drops them from the collection.
            // On the first call from the constructor the collection is empty.
            foreach (ISafetyZoneComponent item in Children)
            {
                item.Dispose();
            }
            Children.Clear();
            ReadOnlyCollection<ISimComponent> worlds = m_JobMap.JobMaps.LANDALIASim.World.Components;

            foreach (ISimComponent component in worlds)
            {
                // A component with no parent node can't belong to the robot, so it is skipped, and
                // the parent lookups below never see a null parent.
                if (component.RootNode.Parent != null)
                {
                    ISimComponent parentComponent = component.RootNode.Parent.Component;
                    // A component counts as robot-owned when its parent node belongs to the robot
                    // component, or is the controller's robot world node or the controller's root
                    // node.
                    if (parentComponent == m_JobMap.Robot.Component ||
                        component.RootNode.Parent == m_JobMap.Robot.Controller.RobotWorldNode ||
                        component.RootNode.Parent == m_JobMap.Robot.Controller.RootNode)
                    {
                        // This check stands on its own. The if/else chain that follows tests the
                        // same component again, so at most one of the later four kinds is chosen
                        // for it.
                        if (SafetyZoneCellSpaceViewModel.IsSafetyZoneCellSpace(component))
                        {
                            // The component already exists in the world, so the view model wraps
                            // it; all kinds are created with true as the third argument here.
                            Children.Add(new SafetyZoneCellSpaceViewModel(JobMap, component, true));
                        }
                        if (SafetyZoneCellSpace2ViewModel.IsSafetyZoneCellSpace(component))
                        {
                            Children.Add(new SafetyZoneCellSpace2ViewModel(JobMap, component, true));
                        }
                        else if (SafetyZoneWorkSpaceViewModel.IsSafetyZoneWorkSpace(component))
                        {
                            Children.Add(new SafetyZoneWorkSpaceViewModel(JobMap, component, true));
                        }
                        else if (SafetyZoneGlobalParametersViewModel.IsSafetyZoneGlobalParameters(component))
                        {
                            Children.Add(new SafetyZoneGlobalParametersViewModel(JobMap, component, true));
                        }
                        else if (SafetyZoneToolViewModel.IsSafetyZoneTool(component))
                        {
                            Children.Add(new SafetyZoneToolViewModel(JobMap, component, true));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops the view model of a world component that is about to be removed, using the
        /// component as the key.
        /// </summary>
        private void World_ComponentRemoving(object sender, ComponentRemovingEventArgs e)
        {
            // The handler runs with m_JobMap null only after Dispose. In that case it detaches
            // itself from the world that raised the event and does nothing else.
            if (m_JobMap == null)
            {
                ((ISimWorld)sender).ComponentRemoving -= World_ComponentRemoving;
                return;
            }

            if (Children.Contains(e.Component))
            {
                // The item is fetched before it is removed, because after Remove it can no longer
                // be found by key. It is disposed only after it has left the collection.
                ISafetyZoneComponent szcvm = Children[e.Component];
                Children.Remove(e.Component);
                szcvm.Dispose();
            }
        }

        /// <summary>
        /// Wraps a newly added world component in the matching safety-zone view model when it is
        /// attached to the robot. It uses the same parent test and kind chain as InitChildren.
        /// </summary>
        private void World_ComponentAdded(object sender, ComponentAddedEventArgs e)
        {
            ISimComponent component = e.Component;

            if (m_JobMap == null)
            {
                ((ISimWorld)sender).ComponentAdded -= World_ComponentAdded;
                return;
            }

            if (component.RootNode.Parent != null)
            {
                ISimComponent parentComponent = component.RootNode.Parent.Component;
                if (parentComponent == m_JobMap.Robot.Component ||
                    component.RootNode.Parent == m_JobMap.Robot.Controller.RobotWorldNode ||
                    component.RootNode.Parent == m_JobMap.Robot.Controller.RootNode)
                {
                    // A component that already has a view model is skipped. This keeps the keyed
                    // collection free of duplicate keys when the same component is reported again.
                    if (Children.Contains(component))
                    {
                        return;
                    }

                    if (SafetyZoneCellSpaceViewModel.IsSafetyZoneCellSpace(component))
                    {
                        Children.Add(new SafetyZoneCellSpaceViewModel(JobMap, component, true));
                    }
                    if (SafetyZoneCellSpace2ViewModel.IsSafetyZoneCellSpace(component))
                    {
                        Children.Add(new SafetyZoneCellSpace2ViewModel(JobMap, component, true));
                    }
                    else if (SafetyZoneWorkSpaceViewModel.IsSafetyZoneWorkSpace(component))
                    {
                        Children.Add(new SafetyZoneWorkSpaceViewModel(JobMap, component, true));
                    }
                    else if (SafetyZoneGlobalParametersViewModel.IsSafetyZoneGlobalParameters(component))
                    {
                        Children.Add(new SafetyZoneGlobalParametersViewModel(JobMap, component, true));
                    }
                    else if (SafetyZoneToolViewModel.IsSafetyZoneTool(component))
                    {
                        Children.Add(new SafetyZoneToolViewModel(JobMap, component, true));
                    }
                }     
            }
        }

        /// <summary>
        /// The key of each item is its Component, so Contains, the indexer and Remove all take the
        /// simulation component.
        /// </summary>
        public ObservableKeyedCollection<ISimComponent, ISafetyZoneComponent> Children
        {
            get
            {
                if (m_Children == null)
                {
                    m_Children = new ObservableKeyedCollection<ISimComponent,
                        ISafetyZoneComponent>(c => c.Component);
                }
                return m_Children;
            }
        }

        /// <summary>
        /// Setting this only changes the field and raises the change notification. The world event
        /// subscriptions made in the constructor stay where they are.
        /// </summary>
        public JobMapViewModel JobMap
        {
            get { return m_JobMap; }
            set
            {
                m_JobMap = value;
                NotifyOfPropertyChange("JobMap");
            }
        }

        /// <summary>
        /// Returns the text that the language database holds under the safety-zone icon path key.
        /// </summary>
        public string ImageSvg
        {
            get
            {
                return m_JobMap.JobMaps.LanguageDatabase.GetStr("PATH_SAFETYZONE");
            }
        }

        /// <summary>
        /// Returns the first child that implements ISafetyZoneCellSpace, or null when there is
        /// none. AddCellSpace and export use it to find the single cell space.
        /// </summary>
        public ISafetyZoneCellSpace CellSpace
        {
            get
            {
                foreach (ISafetyZoneComponent item in Children)
                {
                    if (item is ISafetyZoneCellSpace)
                    {
                        return (item as ISafetyZoneCellSpace);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Counts the children whose type is SafetyZoneWorkSpaceViewModel. AddWorkSpace checks this
        /// count against its limit of 16.
        /// </summary>
        public int WorkSpaceCount
        {
            get
            {
                int counter = 0;
                foreach (ISafetyZoneComponent item in Children)
                {
                    if (item is SafetyZoneWorkSpaceViewModel)
                    {
                        counter++;
                    }
                }
                return counter;
            }
        }

        /// <summary>
        /// Takes a zero-based slot index and compares it with the one-based "Number" property of
        /// each workspace. For example, index 0 finds the workspace whose Number is 1.
        /// </summary>
        public SafetyZoneWorkSpaceViewModel GetWorkSpace(int index)
        {
            IEnumerable<ISafetyZoneComponent> workSpaceComps =
                Children.Where(szc => szc is SafetyZoneWorkSpaceViewModel);
            workSpaceComps = workSpaceComps.Where(
                                szc =>
                                (int)szc.Component.GetProperty("Number").Value ==
                                index + 1);

            if (workSpaceComps.Any())
            {
                return workSpaceComps.First() as SafetyZoneWorkSpaceViewModel;
            }
            else
            {
                // If no workspace has that number, the method returns a new view model with no
                // component. It is not added to Children, so export can still write every slot.
                return new SafetyZoneWorkSpaceViewModel(JobMap, null, false);
            }
        }

        /// <summary>
        /// Counts the children whose type is SafetyZoneToolViewModel. AddTool checks this count
        /// against its limit of 16.
        /// </summary>
        public int ToolCount
        {
            get
            {
                int counter = 0;
                foreach (ISafetyZoneComponent item in Children)
                {
                    if (item is SafetyZoneToolViewModel)
                    {
                        counter++;
                    }
                }
                return counter;
            }
        }

        /// <summary>
        /// Works like GetWorkSpace: zero-based index 3 selects the tool whose "Number" is 4. When
        /// there is none, it returns a new tool view model that is not added to Children.
        /// </summary>
        public SafetyZoneToolViewModel GetTool(int index)
        {
            IEnumerable<ISafetyZoneComponent> toolComps =
                Children.Where(szc => szc is SafetyZoneToolViewModel);
            toolComps = toolComps.Where(
                                szc =>
                                (int)szc.Component.GetProperty("Number").Value ==
                                index + 1);

            if (toolComps.Any())
            {
                return toolComps.First() as SafetyZoneToolViewModel;
            }
            else
            {
                return new SafetyZoneToolViewModel(JobMap, null, false);
            }
        }

        /// <summary>
        /// Returns the first global-parameters child, or null when there is none.
        /// AddGlobalParameters uses the null case to keep the block unique.
        /// </summary>
        public SafetyZoneGlobalParametersViewModel GlobalParameters
        {
            get
            {
                foreach (ISafetyZoneComponent item in Children)
                {
                    if (item is SafetyZoneGlobalParametersViewModel)
                    {
                        return (item as SafetyZoneGlobalParametersViewModel);
                    }
                }
                return null;
            }
        }

        public bool IsSelected
        {
            get;
            set;
        }

        public bool IsExpanded
        {
            get;
            set;
        }

        public string Name
        {
            get
            {
                return "Safety";
            }
        }

        /// <summary>
        /// Adds one cell space created without a component, and does nothing when a cell space is
        /// already present. The global-parameters block is made sure of first, so it is always
        /// added before the new zone.
        /// </summary>
        public void AddCellSpace()
        {
            if (CellSpace != null)
            {
                return;
            }
            AddGlobalParameters();
            Children.Add(new SafetyZoneCellSpace2ViewModel(JobMap, null, true));
        }

        /// <summary>
        /// The limit of 16 matches the 16 workspace slots that xmlExport writes. When 16 already
        /// exist the call does nothing.
        /// </summary>
        public void AddWorkSpace()
        {
            if (WorkSpaceCount>= 16)
            {
                return;
            }
            AddGlobalParameters();
            Children.Add(new SafetyZoneWorkSpaceViewModel(JobMap, null, true));
        }

        /// <summary>
        /// The limit of 16 matches the 16 tool slots that xmlExport writes. When 16 already exist
        /// the call does nothing.
        /// </summary>
        public void AddTool()
        {
            if (ToolCount >= 16)
            {
                return;
            }
            AddGlobalParameters();
            Children.Add(new SafetyZoneToolViewModel(JobMap, null, true));
        }

        /// <summary>
        /// Calls Delete on every child. It loops over an array copy, so any change Delete makes to
        /// Children can't break the loop.
        /// </summary>
        public void DeleteAll()
        {
            Children.ToArray().ForEach(it =>
                {
                    it.Delete();
                });
        }

        /// <summary>
        /// Creates the global-parameters block without a component, only when none exists yet.
        /// </summary>
        private void AddGlobalParameters()
        {
            if (GlobalParameters != null)
            {
                return;
            }
            Children.Add(new SafetyZoneGlobalParametersViewModel(JobMap, null, true));
        }

        /// <summary>
        /// Builds the whole document in memory and writes it only at the end, so an exception
        /// before Save leaves the target file untouched.
        /// </summary>
        public void xmlExport(string fileName)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            XmlDocument doc = new XmlDocument();

            // <?xml version="1.0" encoding="UTF-8"?>
            XmlNode docNode = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            doc.AppendChild(docNode);

            // <configuration>
            XmlElement configuration = doc.CreateElement("configuration");
            doc.AppendChild(configuration);

            //      <SchemaVersion>1.0</SchemaVersion>
            XmlElement schemaVersion = doc.CreateElement("SchemaVersion");
            schemaVersion.InnerText = "1.0";
            configuration.AppendChild(schemaVersion);

            //      <ControllerInformation>
            XmlElement controllerInformation = doc.CreateElement("ControllerInformation");
            configuration.AppendChild(controllerInformation);

            //          <ControllerType>KRC4</ControllerType>
            XmlElement controllerType = doc.CreateElement("ControllerType");
            controllerType.InnerText = "KRC4";
            controllerInformation.AppendChild(controllerType);

            //          <FirmwareVersion>8.5.1</FirmwareVersion>
            XmlElement firmwareVersion = doc.CreateElement("FirmwareVersion");
            firmwareVersion.InnerText = "8.5.1";
            controllerInformation.AppendChild(firmwareVersion);

            //          <KukaOptionPackages>
            XmlElement kukaOptionPackages = doc.CreateElement("KukaOptionPackages");
            controllerInformation.AppendChild(kukaOptionPackages);

            //              <KukaOptionPackage Identifier="SafeOperation" MinVersion="3.0" />
            XmlElement kukaOptionPackage = doc.CreateElement("KukaOptionPackage");
            kukaOptionPackage.SetAttribute("Identifier", "SafeOperation");
            kukaOptionPackage.SetAttribute("MinVersion", "3.0");
            kukaOptionPackages.AppendChild(kukaOptionPackage);

            //      <KUKARoboter.SafeRobot.Parameters>
            XmlElement safeRobotParameters = doc.CreateElement("KUKARoboter.SafeRobot.Parameters");
            configuration.AppendChild(safeRobotParameters);

            //          <encryptedData>
            XmlElement encryptedData = doc.CreateElement("encryptedData");
            safeRobotParameters.AppendChild(encryptedData);

            //              <SafetyParameters>
            XmlElement safetyParameters = doc.CreateElement("SafetyParameters");
            encryptedData.AppendChild(safetyParameters);

            //                  <RangeMonitoring>
            XmlElement monitoring = doc.CreateElement("RangeMonitoring");
            safetyParameters.AppendChild(monitoring);

            // The cell space is written only when there is one. The workspace and tool sections
            // below always contain 16 entries each.
            if (CellSpace != null)
            {
                CellSpace.xmlAdd(monitoring, doc);
            }

            for (int i = 0; i < 16; i++)
            {
                // Each slot i is written with number i + 1. GetWorkSpace supplies a new default
                // view model for a number that has no workspace, so no slot is left out.
                GetWorkSpace(i).xmlAdd(monitoring, doc, i + 1);
            }

            //                 <Tools>
            XmlElement tools = doc.CreateElement("Tools");
            safetyParameters.AppendChild(tools);

            for (int i = 0; i < 16; i++)
            {
                // Tools are filled in the same way as workspaces, with numbers 1 through 16.
                GetTool(i).xmlAdd(tools, doc, i + 1);
            }
            // The global parameters go directly under SafetyParameters, after the Tools element.
            if (GlobalParameters != null)
            {
                GlobalParameters.xmlAdd(safetyParameters, doc);
            }
            // Save creates the file or overwrites an existing one.
            doc.Save(fileName);
        }

        /// <summary>
        /// Export started from the menu: the user has to confirm the disclaimer, then choose a
        /// target file.
        /// </summary>
        public void xmlExport()
        {
            dlgDialog dlg = new dlgDialog(JobMap.JobMaps.LanguageDatabase, JobMap.JobMaps.Help);
            dlg.Message1NoTranslation = string.Empty;
            dlg.Message2 = "MSG_EXPORT_SAFETYZONES_DISCLAIMER";
            dlg.Message3NoTranslation = string.Empty;
            dlg.HelpID = 0;
            dlg.Buttons = dlgDialog.dialogButtonsType.OkCancel;
            dlg.DialogIcon = dlgDialog.dialogIconType.Exclamation;
            dlg.ShowDialog();
            // Any result other than Ok, such as Cancel or closing the dialog, stops the export
            // before the file dialog opens.
            if (dlg.Result != dlgDialog.dialogResult.Ok)
            {
                return;
            }
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.Filter = "XML Files|*.xml|All files |*.*";
            saveFileDialog.Title = "Select xml file";
            // ShowDialog returns a nullable bool. Only true means a file was chosen, so both false
            // and null end the export.
            bool? result = saveFileDialog.ShowDialog();
            if (result == true)
            {
                xmlExport(saveFileDialog.FileName);
            }
        }

        /// <summary>
        /// Replaces all zones with the ones described in the file. Any exception, whether a load
        /// failure, a missing node or an error while importing, is caught below and reported as an
        /// error message.
        /// </summary>
        public void XmlImport(string fileName)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, the document does not resolve external resources such as DTDs
                // or external entities while loading.
                doc.XmlResolver = null;
                doc.Load(fileName);

                XmlNode safetyParameters = doc.SelectSingleNode("configuration/KUKARoboter.SafeRobot.Parameters/encryptedData/SafetyParameters");
                // The node is checked before DeleteAll, so a file without it leaves the current
                // zones as they are.
                if (safetyParameters == null)
                {
                    throw new XmlException("SafetyParameters node not found in " + fileName);
                }

                // From here on the old zones are deleted. If an exception happens later, only the
                // zones imported up to that point remain.
                DeleteAll();

                // The loop variable is cast to XmlElement. A non-element child, such as an XML
                // comment, makes that cast throw and ends the import through the catch.
                foreach (XmlElement element in safetyParameters.ChildNodes)
                {
                    switch (element.Name)
                    {
                        case "RangeMonitoring":
                            {
                                foreach (XmlElement item in element.ChildNodes)
                                {
                                    switch (item.Name)
                                    {
                                        case "CellSpace":
                                            {
                                                // A cell-space element reuses the existing cell
                                                // space or creates one first, and then loads its
                                                // values into it.
                                                if (CellSpace == null)
                                                {
                                                    AddCellSpace();
                                                }
                                                CellSpace.xmlImport(item);
                                                break;
                                            }
                                        case "WorkspaceMonitoring":
                                            {
                                                // Workspace entries that IsDefaultXml accepts are
                                                // not turned into children. Each other entry gets a
                                                // new view model, which loads its values before it
                                                // is added to Children.
                                                if (!SafetyZoneWorkSpaceViewModel.IsDefaultXml(item))
                                                {
                                                    SafetyZoneWorkSpaceViewModel pvc = new SafetyZoneWorkSpaceViewModel(JobMap, null, true);
                                                    pvc.xmlImport(item);
                                                    Children.Add(pvc);
                                                }
                                                break;
                                            }
                                    }
                                }
                                break;
                            }
                        case "Tools":
                            {
                                foreach (XmlElement item in element.ChildNodes)
                                {
                                    switch (item.Name)
                                    {
                                        case "Tool":
                                            {
                                                // Tool entries are handled in the same way as
                                                // workspaces: entries accepted by IsDefaultXml are
                                                // skipped, and the others are loaded and then added.
                                                if (!SafetyZoneToolViewModel.IsDefaultXml(item))
                                                {
                                                    SafetyZoneToolViewModel pvc = new SafetyZoneToolViewModel(JobMap, null, true);
                                                    pvc.xmlImport(item);
                                                    Children.Add(pvc);
                                                }
                                                break;
                                            }
                                    }
                                }
                                break;
                            }
                        case "GlobalParameters":
                            {
                                // The global-parameters block is created only if it is missing,
                                // then filled from the element. When the file has no such element,
                                // none is created on this path.
                                if (GlobalParameters == null)
                                {
                                    AddGlobalParameters();
                                }
                                GlobalParameters.xmlImport(element);
                                break;
                            }
                    }
                }
            }
            catch (Exception e)
            {
                // The message includes both the exception text and its stack trace.
                m_JobMap.JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", e.Message + " (" + e.StackTrace + ")");
            }
        }

        /// <summary>
        /// Import started from the menu. A cancelled or closed file dialog leaves the current zones
        /// untouched.
        /// </summary>
        public void XmlImport()
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "XML Files|*.xml|All files |*.*";
            openFileDialog.Title = "Select xml file";
            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                XmlImport(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Builds a new menu on every call. Separators divide it into three groups: the three Add
        /// items, Import and Export, and Delete.
        /// </summary>
        public System.Windows.Controls.ContextMenu GetContextMenu()
        {
            System.Windows.Controls.ContextMenu retcm = new System.Windows.Controls.ContextMenu();

            ILanguageDatabase ld = JobMap.JobMaps.LanguageDatabase;
            System.Windows.Controls.MenuItem mi = new System.Windows.Controls.MenuItem();
            mi.Header = ld.GetStr("LBL_SAFETYZONE_ADD_CELLSPACE");
            mi.Command = getAddCellSpaceCommand();
            // The icon comes from the language database's SVG path for the key. The Tag holds the
            // text stored under the same key.
            mi.Icon = ld.getSVGPath("PATH_SAFETYZONE_CELLSPACE");
            mi.Tag = ld.GetStr("PATH_SAFETYZONE_CELLSPACE");
            retcm.Items.Add(mi);

            mi = new System.Windows.Controls.MenuItem();
            mi.Header = ld.GetStr("LBL_SAFETYZONE_ADD_WORKSPACE");
            mi.Command = getAddWorkSpaceCommand();
            mi.Icon = ld.getSVGPath("PATH_SAFETYZONE_WORKSPACE");
            mi.Tag = ld.GetStr("PATH_SAFETYZONE_WORKSPACE");
            retcm.Items.Add(mi);

            mi = new System.Windows.Controls.MenuItem();
            mi.Header = ld.GetStr("LBL_SAFETYZONE_ADD_TOOL");
            mi.Command = getAddToolCommand();
            mi.Icon = ld.getSVGPath("PATH_SAFETYZONE_TOOL");
            mi.Tag = ld.GetStr("PATH_SAFETYZONE_TOOL");
            retcm.Items.Add(mi);

            System.Windows.Controls.Separator sep = new System.Windows.Controls.Separator();
            retcm.Items.Add(sep);

            mi = new System.Windows.Controls.MenuItem();
            mi.Header = ld.GetStr("LBL_SAFETYZONE_IMPORT");
            mi.Command = getImportCommand();
            mi.Icon = ld.getSVGPath("PATH_SAFETYZONE_IMPORT");
            mi.Tag = ld.GetStr("PATH_SAFETYZONE_IMPORT");
            retcm.Items.Add(mi);

            mi = new System.Windows.Controls.MenuItem();
            mi.Header = ld.GetStr("LBL_SAFETYZONE_EXPORT");
            mi.Command = getExportCommand();
            mi.Icon = ld.getSVGPath("PATH_SAFETYZONE_EXPORT");
            mi.Tag = ld.GetStr("PATH_SAFETYZONE_EXPORT");
            retcm.Items.Add(mi);

            sep = new System.Windows.Controls.Separator();
            retcm.Items.Add(sep);

            mi = new System.Windows.Controls.MenuItem();
            mi.Header = ld.GetStr("BTN_DELETE");
            // The Delete entry runs DeleteAll, so it removes every safety zone at once.
            mi.Command = getDeleteAllCommand();
            mi.Icon = ld.getSVGPath("PATH_MNU_DELETE");
            mi.Tag = ld.GetStr("PATH_MNU_DELETE");
            retcm.Items.Add(mi);

            return retcm;
        }

        /// <summary>
        /// Each command getter returns a new RelayCommand that ignores its parameter and calls the
        /// matching method on this instance.
        /// </summary>
        public System.Windows.Input.ICommand getAddCellSpaceCommand()
        {
            return new RelayCommand
            (
                param => this.AddCellSpace()
            );
        }

        public System.Windows.Input.ICommand getAddWorkSpaceCommand()
        {
            return new RelayCommand
            (
                param => this.AddWorkSpace()
            );
        }

        public System.Windows.Input.ICommand getAddToolCommand()
        {
            return new RelayCommand
            (
                param => this.AddTool()
            );
        }

        public System.Windows.Input.ICommand getImportCommand()
        {
            return new RelayCommand
            (
                param => this.XmlImport()
            );
        }

        public System.Windows.Input.ICommand getExportCommand()
        {
            return new RelayCommand
            (
                param => this.xmlExport()
            );
        }

        public System.Windows.Input.ICommand getDeleteAllCommand()
        {
            return new RelayCommand
            (
                param => this.DeleteAll()
            );
        }

        #region IDisposable Member

        /// <summary>
        /// Calling Dispose again does nothing more, because both guarded blocks below null out the
        /// fields they check.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (m_JobMap != null)
            {
                // The handlers are detached before m_JobMap is cleared, because the world is
                // reached through m_JobMap.
                m_JobMap.JobMaps.LANDALIASim.World.ComponentRemoving -= World_ComponentRemoving;
                m_JobMap.JobMaps.LANDALIASim.World.ComponentAdded -= World_ComponentAdded;
                m_JobMap = null;
            }

            if (m_Children != null)
            {
                // The children are disposed before the collection is cleared, so each view model
                // releases its resources before it is dropped.
                foreach (ISafetyZoneComponent item in m_Children)
                {
                    item.Dispose();
                }
                m_Children.Clear();
                m_Children = null;
            }
        }
        #endregion
    }
}
