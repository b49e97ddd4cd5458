/*
 * Edits one robot home position as twelve axis values, A1 to A6 and E1 to E6, held in two records:
 * a ConfigDat record loaded from a build file and a Kukasim record that drives the simulation.
 * Every change to the Kukasim record is written to a hidden semicolon-separated string property on
 * the robot component and pushed into a temporary layout property list when one is open. Edits
 * made in that list come back through prop_PropertyChanged into the same setters. ShowPropertyPage
 * builds the list and subscribes to selection messages, and Handle or Dispose releases it again.
 * Other methods read and write the Kukasim position through XML, the component property, a config
 * line, and the controller's joint values.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using LANDALIASim;
using UX.CommonLayoutItems.ViewModels;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace NordaVio.Applications.ViewModels {
	public class RobotHomePositionViewModel : PropertyChangedBase, IDisposable, IHandle<ItemSelectedMessage<ILayoutPropertyList>> {
		private CmoRobotViewModel m_Robot;
		/// <summary>
		/// True only while UpdatePropertyList writes values into the list, so prop_PropertyChanged
		/// ignores those echo events instead of feeding them back into the setters and re-entering
		/// UpdatePropertyList.
		/// </summary>
		private bool m_updatingProp;
		/// <summary>
		/// The ConfigDat record is changed only by Name, the cfg_ properties,
		/// HomePositionStruct_ConfigDat and LoadFromFile. The simulation, the component property,
		/// the property page, XML and the generated config line all read the Kukasim record.
		/// </summary>
		private NordaVio.Applications.Types.rHomePosition m_HomePosition_ConfigDat;
		private NordaVio.Applications.Types.rHomePosition m_HomePosition_Kukasim;
		/// <summary>
		/// The list currently shown on the property page; null until ShowPropertyPage and again
		/// after Handle or Dispose releases it.
		/// </summary>
		private ILayoutPropertyList m_PropertyList_temp;

		/// <summary>
		/// Renames both records but does not rewrite the component property. That property is keyed
		/// by the Kukasim name, so after a rename the next addHomePosToComponent writes to a
		/// property with the new name.
		/// </summary>
		public string Name { get {
				return m_HomePosition_Kukasim.Name;
			}
			set {
				m_HomePosition_ConfigDat.Name = value;
				m_HomePosition_Kukasim.Name = value;
				NotifyOfPropertyChange("Name");
			}
		}
		/// <summary>
		/// Each axis setter from A1 to E6 writes the Kukasim record and then calls
		/// UpdatePropertyList, which stores the whole position on the component and refreshes any
		/// open list before the change is announced.
		/// </summary>
		public double A1 {
			get {
				return m_HomePosition_Kukasim.position.A1;
			}
			set {
				m_HomePosition_Kukasim.position.A1 = value;
				UpdatePropertyList();
				NotifyOfPropertyChange("A1");
			}
		}
		public double A2 {
			get {
				return m_HomePosition_Kukasim.position.A2;
			}
			set {
				m_HomePosition_Kukasim.position.A2 = value;
				UpdatePropertyList();
				NotifyOfPropertyChange("A2");
			}
		}
		public double A3 {
			get {
				return m_HomePosition_Kukasim.position.A3;
			}
			set {
				m_HomePosition_Kukasim.position.A3 = value;
				UpdatePropertyList();
				NotifyOfPropertyChange("A3");
			}
		}
		public double A4 {
			get {
				return m_HomePosition_Kukasim.position.A4;
			}
			set {
				m_HomePosition_Kukasim.position.A4 = value;
				UpdatePropertyList();
				NotifyOfPropertyChange("A4");
			}
		}
		public double A5 {
			get {
				return m_HomePosition_Kukasim.position.A5;
			}
			set {
				m_HomePosition_Kukasim.position.A5 = value;
				UpdatePropertyList();
				NotifyOfPropertyChange("A5");
			}
		}
		public double A6 {
			get {
				return m_HomePosition_Kukasim.position.A6;
			}
			set {
				m_HomePosition_Kukasim.position.A6 = value;
				UpdatePropertyList();
				NotifyOfPropertyChange("A6");
			}
		}
		public double E1 {
			get {
				return m_HomePosition_Kukasim.position.E1;
			}
			set {
				m_HomePosition_Kukasim.position.E1 = value;
				UpdatePropertyList();
				NotifyOfPropertyChange("E1");
			}
		}
		public double E2 {
			get {
				return m_HomePosition_Kukasim.position.E2;
			}
			set {
				m_HomePosition_Kukasim.position.E2 = value;
				UpdatePropertyList();
				NotifyOfPropertyChange("E2");
			}
		}
		public double E3 {
			get {
				return m_HomePosition_Kukasim.position.E3;
			}
			set {
				m_HomePosition_Kukasim.position.E3 = value;
				UpdatePropertyList();
				NotifyOfPropertyChange("E3");
			}
		}
		public double E4 {
			get {
				return m_HomePosition_Kukasim.position.E4;
			}
			set {
				m_HomePosition_Kukasim.position.E4 = value;
				UpdatePropertyList();
				NotifyOfPropertyChange("E4");
			}
		}
		public double E5 {
			get {
				return m_HomePosition_Kukasim.position.E5;
			}
			set {
				m_HomePosition_Kukasim.position.E5 = value;
				UpdatePropertyList();
				NotifyOfPropertyChange("E5");
			}
		}
		public double E6 {
			get {
				return m_HomePosition_Kukasim.position.E6;
			}
			set {
				m_HomePosition_Kukasim.position.E6 = value;
				UpdatePropertyList();
				NotifyOfPropertyChange("E6");
			}
		}
		/// <summary>
		/// The cfg_ setters only change the ConfigDat record and raise the notification; they
		/// neither touch the component nor refresh the property page.
		/// </summary>
		public double cfg_A1 {
			get {
				return m_HomePosition_ConfigDat.position.A1;
			}
			set {
				m_HomePosition_ConfigDat.position.A1 = value;
				NotifyOfPropertyChange("cfg_A1");
			}
		}
		public double cfg_A2 {
			get {
				return m_HomePosition_ConfigDat.position.A2;
			}
			set {
				m_HomePosition_ConfigDat.position.A2 = value;
				NotifyOfPropertyChange("cfg_A2");
			}
		}
		public double cfg_A3 {
			get {
				return m_HomePosition_ConfigDat.position.A3;
			}
			set {
				m_HomePosition_ConfigDat.position.A3 = value;
				NotifyOfPropertyChange("cfg_A3");
			}
		}
		public double cfg_A4 {
			get {
				return m_HomePosition_ConfigDat.position.A4;
			}
			set {
				m_HomePosition_ConfigDat.position.A4 = value;
				NotifyOfPropertyChange("cfg_A4");
			}
		}
		public double cfg_A5 {
			get {
				return m_HomePosition_ConfigDat.position.A5;
			}
			set {
				m_HomePosition_ConfigDat.position.A5 = value;
				NotifyOfPropertyChange("cfg_A5");
			}
		}
		public double cfg_A6 {
			get {
				return m_HomePosition_ConfigDat.position.A6;
			}
			set {
				m_HomePosition_ConfigDat.position.A6 = value;
				NotifyOfPropertyChange("cfg_A6");
			}
		}
		public double cfg_E1 {
			get {
				return m_HomePosition_ConfigDat.position.E1;
			}
			set {
				m_HomePosition_ConfigDat.position.E1 = value;
				NotifyOfPropertyChange("cfg_E1");
			}
		}
		public double cfg_E2 {
			get {
				return m_HomePosition_ConfigDat.position.E2;
			}
			set {
				m_HomePosition_ConfigDat.position.E2 = value;
				NotifyOfPropertyChange("cfg_E2");
			}
		}
		public double cfg_E3 {
			get {
				return m_HomePosition_ConfigDat.position.E3;
			}
			set {
				m_HomePosition_ConfigDat.position.E3 = value;
				NotifyOfPropertyChange("cfg_E3");
			}
		}
		public double cfg_E4 {
			get {
				return m_HomePosition_ConfigDat.position.E4;
			}
			set {
				m_HomePosition_ConfigDat.position.E4 = value;
				NotifyOfPropertyChange("cfg_E4");
			}
		}
		public double cfg_E5 {
			get {
				return m_HomePosition_ConfigDat.position.E5;
			}
			set {
				m_HomePosition_ConfigDat.position.E5 = value;
				NotifyOfPropertyChange("cfg_E5");
			}
		}
		public double cfg_E6 {
			get {
				return m_HomePosition_ConfigDat.position.E6;
			}
			set {
				m_HomePosition_ConfigDat.position.E6 = value;
				NotifyOfPropertyChange("cfg_E6");
			}
		}

		public int Index {
			get;
			set;
		}
		/// <summary>
		/// Raising PropertyChanged with an empty name tells bindings that every property may have
		/// changed, which covers the cfg_ values replaced all at once.
		/// </summary>
		public NordaVio.Applications.Types.rHomePosition HomePositionStruct_ConfigDat { get {
				return m_HomePosition_ConfigDat;
			} set {
				m_HomePosition_ConfigDat = value;
				NotifyOfPropertyChange("");
			} }
		/// <summary>
		/// Unlike the ConfigDat setter, this also runs UpdatePropertyList, so whole-record loads
		/// reach the component property and the open page.
		/// </summary>
		public NordaVio.Applications.Types.rHomePosition HomePositionStruct_Kukasim { get {
				return m_HomePosition_Kukasim;
			} set {
				m_HomePosition_Kukasim = value;
				UpdatePropertyList();
				NotifyOfPropertyChange("");
			} }

		/// <summary>
		/// Both records are created before Name is set, because the Name setter writes into both.
		/// Index -1 gives an empty name, 0 gives "HOME" and 3 gives "HOME3"; the invariant culture
		/// keeps the digits independent of the UI locale.
		/// </summary>
		public RobotHomePositionViewModel(CmoRobotViewModel robot, int index) {
			m_Robot = robot;
			m_HomePosition_Kukasim = new NordaVio.Applications.Types.rHomePosition();
			m_HomePosition_ConfigDat = new NordaVio.Applications.Types.rHomePosition();
			Index = index;
			if(index < 0) {
				Name = string.Empty;
			} else if(index == 0) {
				Name = "HOME";
			} else {
				Name = "HOME" + index.ToString(CultureInfo.InvariantCulture);
			}
		}

		public CmoRobotViewModel Robot {
			get {
				return m_Robot;
			}
			set {
				m_Robot = value;
			}
		}

		/// <summary>
		/// The layout item is named from the robot name and the home position name, so robot "R1"
		/// with "HOME2" gives "R1 HOME2". Any existing item with that name is deleted first, which
		/// leaves one list per position. The list gets twelve double properties with the current
		/// Kukasim values and a touch-up button.
		/// </summary>
		private void InitializePropertyPage() {
			string homePositionName = Robot.Name + " " + Name;
			ILayoutPropertyList propertyList = Robot.JobMaps.LANDALIASim.World.FindLayoutItem(homePositionName) as ILayoutPropertyList;
			if(propertyList != null) Robot.JobMaps.LANDALIASim.World.DeleteLayoutItem(propertyList);

			propertyList = Robot.JobMaps.LANDALIASim.World.CreateLayoutItem<ILayoutPropertyList>(homePositionName);

			AddDoubleProperty(propertyList, "A1", A1);
			AddDoubleProperty(propertyList, "A2", A2);
			AddDoubleProperty(propertyList, "A3", A3);
			AddDoubleProperty(propertyList, "A4", A4);
			AddDoubleProperty(propertyList, "A5", A5);
			AddDoubleProperty(propertyList, "A6", A6);
			AddDoubleProperty(propertyList, "E1", E1);
			AddDoubleProperty(propertyList, "E2", E2);
			AddDoubleProperty(propertyList, "E3", E3);
			AddDoubleProperty(propertyList, "E4", E4);
			AddDoubleProperty(propertyList, "E5", E5);
			AddDoubleProperty(propertyList, "E6", E6);
			// The button label comes from the language database, and any PropertyChanged event on
			// the button runs Touchup.
			IButtonProperty touchupProp = (IButtonProperty)propertyList.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.None);
			touchupProp.Name = Robot.JobMaps.LanguageDatabase.GetStr("TT_COMMAND_TOUCHUP");
			touchupProp.PropertyChanged += prop_ButtonTouchupPropertyChanged;

			m_PropertyList_temp = propertyList;
		}

		private void prop_ButtonTouchupPropertyChanged(object sender, PropertyChangedEventArgs e) {
			Touchup();
		}

		/// <summary>
		/// The property Name set here is the key that UpdatePropertyList looks up and that
		/// prop_PropertyChanged switches on, so the names must match the axis names exactly.
		/// </summary>
		private void AddDoubleProperty(ILayoutPropertyList lpl, string propname, double propvalue) {
			IProperty< double> prop = (IProperty<double>)lpl.CreateProperty(typeof(double), PropertyConstraintType.None);
			prop.Name = propname;
			prop.Value = propvalue;
			prop.PropertyChanged += prop_PropertyChanged;
			prop.IsVisible = true;
		}

		/// <summary>
		/// The component is written first, even when no page is open, so the stored string follows
		/// every axis change. The list values are then set inside a change batch with the guard
		/// flag raised.
		/// </summary>
		private void UpdatePropertyList() {
			addHomePosToComponent();
			if(m_PropertyList_temp == null) return;
			m_updatingProp = true;
			m_PropertyList_temp.BeginChangeBatch();
			((IProperty<double>)m_PropertyList_temp.GetProperty("A1")).Value = A1;
			((IProperty<double>)m_PropertyList_temp.GetProperty("A2")).Value = A2;
			((IProperty<double>)m_PropertyList_temp.GetProperty("A3")).Value = A3;
			((IProperty<double>)m_PropertyList_temp.GetProperty("A4")).Value = A4;
			((IProperty<double>)m_PropertyList_temp.GetProperty("A5")).Value = A5;
			((IProperty<double>)m_PropertyList_temp.GetProperty("A6")).Value = A6;
			((IProperty<double>)m_PropertyList_temp.GetProperty("E1")).Value = E1;
			((IProperty<double>)m_PropertyList_temp.GetProperty("E2")).Value = E2;
			((IProperty<double>)m_PropertyList_temp.GetProperty("E3")).Value = E3;
			((IProperty<double>)m_PropertyList_temp.GetProperty("E4")).Value = E4;
			((IProperty<double>)m_PropertyList_temp.GetProperty("E5")).Value = E5;
			((IProperty<double>)m_PropertyList_temp.GetProperty("E6")).Value = E6;
			m_PropertyList_temp.EndChangeBatch();
			m_updatingProp = false;
		}
		/// <summary>
		/// Each edited list value is routed to the matching axis setter. That setter runs
		/// UpdatePropertyList, which writes the component and pushes the values back to the list
		/// while the guard suppresses a second round. Senders that are not double properties, or
		/// that have unknown names, are ignored.
		/// </summary>
		private void prop_PropertyChanged(object sender, PropertyChangedEventArgs e) {
			if(m_updatingProp) return;
			IProperty<double> prop = sender as IProperty<double>;
			if(prop == null) return;
			string propname = prop.Name;
			switch(propname) {
				case "A1": A1 = prop.Value; break;
				case "A2": A2 = prop.Value; break;
				case "A3": A3 = prop.Value; break;
				case "A4": A4 = prop.Value; break;
				case "A5": A5 = prop.Value; break;
				case "A6": A6 = prop.Value; break;
				case "E1": E1 = prop.Value; break;
				case "E2": E2 = prop.Value; break;
				case "E3": E3 = prop.Value; break;
				case "E4": E4 = prop.Value; break;
				case "E5": E5 = prop.Value; break;
				case "E6": E6 = prop.Value; break;
			}
		}
		/// <summary>
		/// The selection is cleared before the list is rebuilt, and the new list is selected before
		/// this instance subscribes, so Handle only reacts to later selection changes.
		/// </summary>
		internal void ShowPropertyPage() {
			var ea = IoC.Get<IEventAggregator>();
			Robot.JobMaps.LANDALIASim.SelectionManager.Clear();

			InitializePropertyPage();

			Robot.JobMaps.LANDALIASim.SelectionManager.SetSelection(m_PropertyList_temp);
			ea.Subscribe(this);
		}

		/// <summary>
		/// Selecting anything other than this list, including nothing, disposes the list and
		/// unsubscribes. After that, later selections are ignored until ShowPropertyPage runs
		/// again.
		/// </summary>
		public void Handle(ItemSelectedMessage<ILayoutPropertyList> message) {
			ILayoutPropertyList targetList = message.SelectedObject;
			if(targetList != m_PropertyList_temp) {
				if(m_PropertyList_temp != null) {
					m_PropertyList_temp.Dispose();
					m_PropertyList_temp = null;
				}
				var ea = IoC.Get<IEventAggregator>();
				ea.Unsubscribe(this);
			}
		}
		public bool IsExpanded {
			get;
			set;
		}
		public bool IsSelected {
			get;
			set;
		}
		public string ImageSvg {
			get {
				return Robot.JobMaps.LanguageDatabase.GetStr("PATH_HOMEPOSITION");
			}
		}

		/// <summary>
		/// The build file is searched for the entry "E6AXIS X" plus Name, for example "E6AXIS
		/// XHOME1". If parsing fails, the error is printed and both records stay unchanged. On
		/// success the ConfigDat record is replaced, and it can also be copied to Kukasim, which
		/// triggers the component write and page refresh.
		/// </summary>
		internal void LoadFromFile(string csvBuildFileName, bool loadDirectlyToKukasim) {
			NordaVio.Applications.Types.rAxisPos axispos;
			string ErrMsg;
			if(!modConfigDat.ParseFileForAxisPos(csvBuildFileName, "E6AXIS X" + Name, out axispos, out ErrMsg)) {
				Robot.JobMaps.Msg.PrintErrMsg(ErrMsg, "E6AXIS X" + Name);
				return;
			}
			var tmpHP = new NordaVio.Applications.Types.rHomePosition {
				Name = Name,
				position = axispos
			};
			HomePositionStruct_ConfigDat = tmpHP;
			if(loadDirectlyToKukasim) {
				HomePositionStruct_Kukasim = HomePositionStruct_ConfigDat;
			}
		}
		

		/// <summary>
		/// Starts from the current Kukasim record so the Name is kept, and only the position is
		/// replaced through the setter. If the component has no property with this name and the
		/// robot has more than six joints, the position becomes all zeros.
		/// </summary>
		public void LoadHomePosFromComponent() {
			string posName = Name;
			NordaVio.Applications.Types.rAxisPos axispos = new NordaVio.Applications.Types.rAxisPos();
			var tmpHP = HomePositionStruct_Kukasim;
			if(cksTokens.HasProperty(m_Robot.Component, posName)) {
				var posStr = (string)m_Robot.Component.GetProperty(posName).Value;
				string[] posStrings = posStr.Split(new char[] { ';' });
				// GetUpperBound(0) == 11 means exactly twelve fields; any other count leaves the
				// position at all zeros. A non-numeric field makes double.Parse throw, and that
				// parse sits outside the try.
				if(posStrings.GetUpperBound(0) == 11) {
					CultureInfo invariantCulture = CultureInfo.InvariantCulture;
					axispos.A1 = double.Parse(posStrings[0], invariantCulture);
					axispos.A2 = double.Parse(posStrings[1], invariantCulture);
					axispos.A3 = double.Parse(posStrings[2], invariantCulture);
					axispos.A4 = double.Parse(posStrings[3], invariantCulture);
					axispos.A5 = double.Parse(posStrings[4], invariantCulture);
					axispos.A6 = double.Parse(posStrings[5], invariantCulture);
					axispos.E1 = double.Parse(posStrings[6], invariantCulture);
					axispos.E2 = double.Parse(posStrings[7], invariantCulture);
					axispos.E3 = double.Parse(posStrings[8], invariantCulture);
					axispos.E4 = double.Parse(posStrings[9], invariantCulture);
					axispos.E5 = double.Parse(posStrings[10], invariantCulture);
					axispos.E6 = double.Parse(posStrings[11], invariantCulture);
				}
				try {
					// Any exception raised while checking the kinematics type or the
					// PalletizingMode property is swallowed, and the parsed pose is kept.
					if(m_Robot.Kinematics is IArticulatedKinematics2 && (bool)m_Robot.Kinematics.GetProperty("PalletizingMode").Value
						|| m_Robot.Kinematics is IParallelogramKinematics) {
						// Only the exact pose 0, -90, 90, 0, 0, 0 with all external axes at zero
						// is changed: A5 becomes 90, giving 0, -90, 90, 0, 90, 0.
						if(axispos.A1 == 0 && axispos.A2 == -90 && axispos.A3 == 90 && axispos.A4 == 0 && axispos.A5 == 0 && axispos.A6 == 0 &&
							axispos.E1 == 0 && axispos.E2 == 0 && axispos.E3 == 0 && axispos.E4 == 0 && axispos.E5 == 0 && axispos.E6 == 0) {
							axispos.A5 = 90;
						}
					}
				} catch(Exception) { }
			} else if(m_Robot.Controller.Joints.Count <= 6) {
				// With no stored property and at most six joints, the default pose is A2 = -90 and
				// A3 = 90, with A5 = 90 added for palletizing or parallelogram kinematics. This
				// check is not wrapped in a try.
				axispos.A2 = -90;
				axispos.A3 = 90;
				if(m_Robot.Kinematics is IArticulatedKinematics2 && (bool)m_Robot.Kinematics.GetProperty("PalletizingMode").Value
					|| m_Robot.Kinematics is IParallelogramKinematics) {
					axispos.A5 = 90;
				}
			}
			tmpHP.position = axispos;
			HomePositionStruct_Kukasim = tmpHP;
		}
		/// <summary>
		/// Writes twelve invariant-culture values joined by ';', for example
		/// "0;-90;90;0;90;0;0;0;0;0;0;0". That is the format LoadHomePosFromComponent splits and
		/// parses. A missing property is created hidden, is not editable during simulation, and
		/// does not rebuild the component when changed.
		/// </summary>
		public void addHomePosToComponent() {
			var actualHP = HomePositionStruct_Kukasim;
			var invariantCulture = CultureInfo.InvariantCulture;
			string posStr = actualHP.position.A1.ToString(invariantCulture)
						+ ";" + actualHP.position.A2.ToString(invariantCulture)
						+ ";" + actualHP.position.A3.ToString(invariantCulture)
						+ ";" + actualHP.position.A4.ToString(invariantCulture)
						+ ";" + actualHP.position.A5.ToString(invariantCulture)
						+ ";" + actualHP.position.A6.ToString(invariantCulture)
						+ ";" + actualHP.position.E1.ToString(invariantCulture)
						+ ";" + actualHP.position.E2.ToString(invariantCulture)
						+ ";" + actualHP.position.E3.ToString(invariantCulture)
						+ ";" + actualHP.position.E4.ToString(invariantCulture)
						+ ";" + actualHP.position.E5.ToString(invariantCulture)
						+ ";" + actualHP.position.E6.ToString(invariantCulture);
			if(cksTokens.HasProperty(m_Robot.Component, actualHP.Name)) {
				m_Robot.Component.GetProperty(actualHP.Name).Value = posStr;
			} else {
				var posProp = m_Robot.Component.CreateProperty(typeof(string), PropertyConstraintType.None) as IComponentProperty;
				posProp.RebuildsComponentWhenChanged = false;
				posProp.IsEditableDuringSimulation = false;
				posProp.Name = actualHP.Name;
				posProp.Value = posStr;
				posProp.IsVisible = false;
			}
		}
		public void xmlGet(XmlElement xmlHomePosElement) {
			if(xmlHomePosElement == null) return;
			NordaVio.Applications.Types.rAxisPos axispos = new NordaVio.Applications.Types.rAxisPos();
			axispos.A1 = System.Xml.XmlConvert.ToDouble(xmlHomePosElement.GetAttribute("A1"));
			axispos.A2 = System.Xml.XmlConvert.ToDouble(xmlHomePosElement.GetAttribute("A2"));
			axispos.A3 = System.Xml.XmlConvert.ToDouble(xmlHomePosElement.GetAttribute("A3"));
			axispos.A4 = System.Xml.XmlConvert.ToDouble(xmlHomePosElement.GetAttribute("A4"));
			axispos.A5 = System.Xml.XmlConvert.ToDouble(xmlHomePosElement.GetAttribute("A5"));
			axispos.A6 = System.Xml.XmlConvert.ToDouble(xmlHomePosElement.GetAttribute("A6"));
			axispos.E1 = System.Xml.XmlConvert.ToDouble(xmlHomePosElement.GetAttribute("E1"));
			axispos.E2 = System.Xml.XmlConvert.ToDouble(xmlHomePosElement.GetAttribute("E2"));
			axispos.E3 = System.Xml.XmlConvert.ToDouble(xmlHomePosElement.GetAttribute("E3"));
			axispos.E4 = System.Xml.XmlConvert.ToDouble(xmlHomePosElement.GetAttribute("E4"));
			axispos.E5 = System.Xml.XmlConvert.ToDouble(xmlHomePosElement.GetAttribute("E5"));
			axispos.E6 = System.Xml.XmlConvert.ToDouble(xmlHomePosElement.GetAttribute("E6"));
			var tmpHP = HomePositionStruct_Kukasim;
			tmpHP.position = axispos;
			HomePositionStruct_Kukasim = tmpHP;
		}

		/// <summary>
		/// Uses XmlConvert so the values round-trip through xmlGet regardless of culture. The Name
		/// attribute is written even though xmlGet does not read it back.
		/// </summary>
		public void xmlAdd(XmlElement xmlFatherElement, XmlDocument odoc) {
			XmlElement xmlHP = odoc.CreateElement("HomePos");

			xmlHP.SetAttribute("Name", Name);
			xmlHP.SetAttribute("A1", System.Xml.XmlConvert.ToString(A1));
			xmlHP.SetAttribute("A2", System.Xml.XmlConvert.ToString(A2));
			xmlHP.SetAttribute("A3", System.Xml.XmlConvert.ToString(A3));
			xmlHP.SetAttribute("A4", System.Xml.XmlConvert.ToString(A4));
			xmlHP.SetAttribute("A5", System.Xml.XmlConvert.ToString(A5));
			xmlHP.SetAttribute("A6", System.Xml.XmlConvert.ToString(A6));
			xmlHP.SetAttribute("E1", System.Xml.XmlConvert.ToString(E1));
			xmlHP.SetAttribute("E2", System.Xml.XmlConvert.ToString(E2));
			xmlHP.SetAttribute("E3", System.Xml.XmlConvert.ToString(E3));
			xmlHP.SetAttribute("E4", System.Xml.XmlConvert.ToString(E4));
			xmlHP.SetAttribute("E5", System.Xml.XmlConvert.ToString(E5));
			xmlHP.SetAttribute("E6", System.Xml.XmlConvert.ToString(E6));

			xmlFatherElement.AppendChild(xmlHP);
		}

		/// <summary>
		/// Builds the line from the Kukasim position, not the ConfigDat record, so cfg_ edits do
		/// not appear in it. ToolTip regenerates this on every read.
		/// </summary>
		public string GenerateConfigDat() {
			string propValue = "E6AXIS X" + Name + "={A1 __A1__,A2 __A2__,A3 __A3__,A4 __A4__,A5 __A5__,A6 __A6__,E1 __E1__,E2 __E2__,E3 __E3__,E4 __E4__,E5 __E5__,E6 __E6__}";

			// overwrite placeholders with position values
			propValue = modConfigDat.PutAxispos(propValue, HomePositionStruct_Kukasim.position);
			return propValue;
		}

		/// <summary>
		/// Builds a joint-value target with empty tool and base names and copies as many axis
		/// values as both arrays can hold. Target joints beyond that count stay 0; for example, a
		/// six-joint robot receives A1 to A6 only.
		/// </summary>
		public void ShowRobotInPosition() {
			using(var m = m_Robot.Controller.CreateTarget()) {
				m.UseJointValues = true;
				m.ToolName = "";
				m.BaseName = "";
				double[] axisVal, tempVal;
				var value = HomePositionStruct_Kukasim;
				axisVal = value.position.getAxisValues();
				tempVal = new double[m.JointCount];
				for(int i = 0; i < Math.Min(axisVal.Length, tempVal.Length); i++) {
					tempVal[i] = axisVal[i];
				}
				m.SetAllJointValues(tempVal);
				m.MotionType = MotionType.Joint; 
				m_Robot.UpdateRobotPositionOnScreenRender(m);
			}
		}

		/// <summary>
		/// Copies the joint values of a newly created controller target into twelve slots. With six
		/// joints, E1 to E6 become 0; joints beyond twelve are dropped. The result goes through the
		/// Kukasim setter, so the component and page update before the render request.
		/// </summary>
		public void Touchup() {
			using(var m = m_Robot.Controller.CreateTarget()) {
				double[] axisVal = new double[12], tempVal;
				tempVal = m.GetAllJointValues();
				for(int i = 0; i < Math.Min(axisVal.Length, tempVal.Length); i++) {
					axisVal[i] = tempVal[i];
				}
				var value = HomePositionStruct_Kukasim;
				value.position = new NordaVio.Applications.Types.rAxisPos(axisVal);
				HomePositionStruct_Kukasim = value;
			}
			Robot.JobMaps.RenderService.RequestRender();
		}

		public string ToolTip { get {
				return GenerateConfigDat();
			}
		}



		#region IDisposable Support
		public void Dispose() {
			Dispose(true);
		}
		/// <summary>
		/// Unsubscribes first, then detaches the value handler from every list property before
		/// disposing the list, so teardown events cannot reach this instance or write back into the
		/// position.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			var ea = IoC.Get<IEventAggregator>();
			ea.Unsubscribe(this);
			if(m_PropertyList_temp != null) {
				var props = m_PropertyList_temp.Properties;
				foreach(var p in props) {
					p.PropertyChanged -= prop_PropertyChanged;
				}
				m_PropertyList_temp.Dispose();
				m_PropertyList_temp = null;
			}
		}
		#endregion
	}
}
