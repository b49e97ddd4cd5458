/*
 * Presents a robot as a tree node whose children are kinematic component view models, and produces
 * or loads that robot's controller configuration and machine data text. The constructor sets Robot
 * first, which subscribes to the robot's PropertyChanged and links the robot back to this object,
 * and then builds the children from Robot.Joints. When the robot reports a "Joints" change, the
 * whole tree is disposed and rebuilt. Text generation and file loading walk only the top-level
 * children, and each child handles its own subtree. Dispose tears down the children and then the
 * robot.
 */
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Services;
using NordaVio.Applications.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using VisualComponents.Create3D;

namespace NordaVio.Applications.ViewModels
{
  public class ControllerViewModel : PropertyChangedBase, IDisposable
  {
    private CmoRobotViewModel m_Robot;
    private bool m_isExpanded;
    private bool m_isSelected;
    private ObservableCollection<KinematicComponentViewModel> m_Children;

    #region Constructor

    /// <summary>
    /// Robot must be set before InitializeChildren, which reads Robot.Joints and Robot.JobMaps. The
    /// node starts expanded.
    /// </summary>
    public ControllerViewModel(CmoRobotViewModel robot)
    {
      this.Robot = robot;
      InitializeChildren();
      IsExpanded = true;
    }

    /// <summary>
    /// Serialization is left entirely to the robot view model.
    /// </summary>
    internal void xmlAdd(XmlElement xmlElement, XmlDocument document)
    {
      this.Robot.xmlAdd(xmlElement, document);
    }

    #endregion

    #region Properties

    public CmoRobotViewModel Robot
    {
      get => this.m_Robot;

      // The old robot's back-reference is cleared only if it still points here, so a controller
      // that has since taken over that robot is not unlinked.
      private set
      {
        if (this.m_Robot != null)
        {
          this.m_Robot.PropertyChanged -= new PropertyChangedEventHandler(this.m_Robot_PropertyChanged);
          if (this.m_Robot.ControllerViewModel == this)
            this.m_Robot.ControllerViewModel = null;
        }
        this.m_Robot = value;
        if (this.m_Robot != null)
        {
          this.m_Robot.PropertyChanged += new PropertyChangedEventHandler(this.m_Robot_PropertyChanged);
          this.m_Robot.ControllerViewModel = this;
        }
        this.NotifyOfPropertyChange(nameof (Robot));
      }
    }

    /// <summary>
    /// Events are ignored while the robot or its inner robot is null.
    /// </summary>
    private void m_Robot_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (this.Robot == null || this.Robot.robot == null)
        return;
      if (e.PropertyName == "Joints")
      {
        this.InitializeChildren();
        this.NotifyOfPropertyChange("Children");
      }
      // Both names raise Name, because Name reads CodeGenTemplatesVersion.
      if (!(e.PropertyName == "Name") && !(e.PropertyName == "CodeGenTemplatesVersion"))
        return;
      this.NotifyOfPropertyChange("Name");
    }

    public string Name => this.m_Robot.CodeGenTemplatesVersion;


    public string ImageSvg
    {
      get
      {
        return this.Robot.JobMaps.LanguageDatabase.GetStr("PATH_KINEMATIC_CONTROLLER");
      }
    }

    public bool IsExpanded
    {
      get => this.m_isExpanded;

      set
      {
        // The equality guard stops redundant change notifications. The same guard is used in
        // IsSelected.
        if (value == this.m_isExpanded)
          return;
        this.m_isExpanded = value;
        this.NotifyOfPropertyChange(nameof (IsExpanded));
      }
    }

    public bool IsSelected
    {
      get => this.m_isSelected;

      set
      {
        if (value == this.m_isSelected)
          return;
        this.m_isSelected = value;
        this.NotifyOfPropertyChange(nameof (IsSelected));
      }
    }

    public ObservableCollection<KinematicComponentViewModel> Children
    {
      get
      {
        return this.m_Children;
      }
      // Unlike IsExpanded, this setter raises a notification on every assignment, even when the
      // value is unchanged.
      set
      {
        this.m_Children = value;
        this.NotifyOfPropertyChange("Children");
      }
    }

    /// <summary>
    /// Existing children are disposed before the tree is rebuilt. Components are collected without
    /// duplicates, in joint order. For example, joints J1 and J2 on component A and J3 on component
    /// B give [A, B]. Each component gets one view model. It is nested under the nearest ancestor
    /// that also owns joints, or placed at the top level if there is none.
    /// </summary>
    private void InitializeChildren()
    {
      if (this.Children != null)
      {
        foreach (KinematicComponentViewModel child in this.Children)
          child.Dispose();
      }
      this.Children = new ObservableCollection<KinematicComponentViewModel>();
      List<ISimComponent> simComponentList = new List<ISimComponent>();
      foreach (RobotJointViewModel joint in this.Robot.Joints)
      {
        ISimComponent component = joint.Joint.Controller.Node.Component;
        if (!simComponentList.Contains(component))
          simComponentList.Add(component);
      }
      Dictionary<ISimComponent, KinematicComponentViewModel> dictionary = new Dictionary<ISimComponent, KinematicComponentViewModel>();
      foreach (ISimComponent key in simComponentList)
        dictionary.Add(key, new KinematicComponentViewModel(this, key));
      foreach (ISimComponent comp in simComponentList)
      {
        KinematicComponentViewModel componentViewModel = this.FindFirstCoupledParent(comp, dictionary);
        if (componentViewModel == null)
          this.Children.Add(dictionary[comp]);
        else
          componentViewModel.Children.Add((object) dictionary[comp]);
      }
      this.NotifyOfPropertyChange("Children");
    }

    /// <summary>
    /// The walk starts at comp's parent, so comp never matches itself. A candidate whose root node
    /// hangs directly off the world root ends the search with null, even if it owns joints. So if A
    /// sits on the world root and B is mounted on A, B is placed at the top level.
    /// </summary>
    private KinematicComponentViewModel FindFirstCoupledParent(
      ISimComponent comp,
      Dictionary<ISimComponent, KinematicComponentViewModel> coupledComponents)
    {
      ISimComponent comp1 = comp;
      while (comp1 != null)
      {
        comp1 = comp1.RootNode.Parent.Component;
        if (comp1 == null || comp1.RootNode.Parent == this.m_Robot.JobMaps.LANDALIASim.World.WorldRoot)
          return null;
        if (coupledComponents.ContainsKey(comp1))
          return coupledComponents[comp1];
      }
      return null;
    }

    /// <summary>
    /// Returns null when child is a top-level entry, which has no parent here. Otherwise each
    /// subtree is searched in order and the first non-null result wins.
    /// </summary>
    public KinematicComponentViewModel FindParent(KinematicComponentViewModel child)
    {
      foreach (KinematicComponentViewModel child1 in this.Children)
      {
        if (child1 == child)
          return null;
        KinematicComponentViewModel parent = child1.FindParent(child);
        if (parent != null)
          return parent;
      }
      return null;
    }

    /// <summary>
    /// Depth-first pre-order search, compared by reference; the first match is returned.
    /// </summary>
    internal KinematicComponentViewModel Find(ISimComponent ek)
    {
      foreach (KinematicComponentViewModel child in this.Children)
      {
        if (child.Component == ek)
          return child;
        KinematicComponentViewModel componentViewModel = child.Find(ek);
        if (componentViewModel != null)
          return componentViewModel;
      }
      return null;
    }

    /// <summary>
    /// Builds a new menu on each call, with two items. Labels, icons and tags all come from
    /// language database keys.
    /// </summary>
    public ContextMenu GetContextMenu()
    {
      ContextMenu contextMenu = new ContextMenu();
      ILanguageDatabase languageDatabase = this.Robot.JobMaps.LanguageDatabase;
      MenuItem menuItem = new MenuItem();
      menuItem.Header = (object) languageDatabase.GetStr("BTN_MANAGE_ROBOTVARIABLES");
      menuItem.Command = this.getEditVariablesCommand();
      menuItem.Icon = (object) ExtensionMethods.getSVGPath(languageDatabase, "PATH_ROBOTVARIABLES");
      menuItem.Tag = (object) languageDatabase.GetStr("PATH_ROBOTVARIABLES");
      contextMenu.Items.Add((object) menuItem);
      menuItem = new MenuItem();
      menuItem.Header = (object) languageDatabase.GetStr("LBL_UTIL_ENV_CALIBRATION");
      menuItem.Command = this.getEnvironmentCalibrationCommand();
      menuItem.Icon = (object) ExtensionMethods.getSVGPath(languageDatabase, "PATH_ENVIRONMENTCALIBRATION");
      menuItem.Tag = (object) languageDatabase.GetStr("PATH_ENVIRONMENTCALIBRATION");
      contextMenu.Items.Add((object) menuItem);
      return contextMenu;
    }

    /// <summary>
    /// Each getter returns a new RelayCommand that ignores its parameter.
    /// </summary>
    public ICommand getCopyConfigDatToClipboardCommand()
    {
      return new RelayCommand(param => this.CopyConfigDatToClipboard());
    }


    public ICommand getCopyMadaToClipboardCommand()
    {
      return new RelayCommand(param => this.CopyMadaToClipboard());
    }

    public ICommand getLoadMadaCommand()
    {
      return new RelayCommand(param => this.LoadConfigAndMachineData());
    }

    public ICommand getEditVariablesCommand()
    {
      return new RelayCommand(param => this.Robot.EditVariables());
    }

    public ICommand getEnvironmentCalibrationCommand()
    {
      return new RelayCommand(param => this.StartEnvironmentCalibration());
    }

    /// <summary>
    /// The clipboard is cleared before the new text is set.
    /// </summary>
    public void CopyConfigDatToClipboard()
    {
      string text = this.generateConfigDat();
      Clipboard.Clear();
      Clipboard.SetText(text);
    }

    public void CopyMadaToClipboard()
    {
      string text = this.generateMada();
      Clipboard.Clear();
      Clipboard.SetText(text);
    }

    /// <summary>
    /// Machine data is read into every child before any configuration data is read. The robot
    /// supplies both file names.
    /// </summary>
    public void LoadConfigAndMachineData()
    {
      string machineDatFile = this.Robot.getMachineDatFile();
      foreach (KinematicComponentViewModel child in this.Children)
        child.ReadMadaFromFile(machineDatFile);
      string configDatFileName = this.Robot.getConfigDatFileName();
      foreach (KinematicComponentViewModel child in this.Children)
        child.ReadConfigDatFromFile(configDatFileName);
    }

    /// <summary>
    /// Any open calibration window is closed first, so at most one is open. The new window is bound
    /// to the robot and owned by the main window.
    /// </summary>
    private void StartEnvironmentCalibration()
    {
      EnvironmentCalibrationView calibrationView = Application.Current.Windows.OfType<EnvironmentCalibrationView>().FirstOrDefault<EnvironmentCalibrationView>();
      calibrationView?.Close();
      EnvironmentCalibrationView calibrationView1 = new EnvironmentCalibrationView();
      calibrationView1.DataContext = (object) this.m_Robot;
      calibrationView1.Owner = Application.Current.MainWindow;
      calibrationView1.Activate();
      calibrationView1.Show();
    }

    /// <summary>
    /// Each child's block is preceded by a newline, so a non-empty result begins with one. With no
    /// children the result is "".
    /// </summary>
    public string generateConfigDat()
    {
      string str = "";
      foreach (KinematicComponentViewModel child in this.Children)
        str = str + Environment.NewLine + child.GenerateConfigDat();
      return str;
    }

    /// <summary>
    /// The header has two lines. With 2 external joints, the first reads "INT $EX_AX_NUM=2 ...",
    /// formatted with the invariant culture. In the second, slots ET1 to ET6 are filled through
    /// getEKType. Because the header ends with a newline and each child block begins with one, a
    /// blank line separates the header from the first child.
    /// </summary>
    public string generateMada()
    {
      string str1 = "";
      string str2 = "INT $EX_AX_NUM=__EX_AX_NUM__ ;ANZAHL EXTERNER ACHSEN (0-6)";
      string str3 = str2.Replace("__EX_AX_NUM__", this.Robot.Controller.ExternalJoints.Count.ToString(CultureInfo.InvariantCulture));
      string str4 = str1 + str3 + Environment.NewLine;
      string str5 = "DECL EX_KIN $EX_KIN={ET1 __ET1__,ET2 __ET2__,ET3 __ET3__,ET4 __ET4__,ET5 __ET5__,ET6 __ET6__} ;EXTERNE KINEMATIKEN #NONE,#EASYS,#EBSYS,#ECSYS,#EDSYS,#EESYS,#EFSYS,#ERSYS";
      for (int index = 1; index <= 6; ++index)
        str5 = str5.Replace("__ET" + index.ToString(CultureInfo.InvariantCulture) + "__", this.getEKType("ET" + index.ToString(CultureInfo.InvariantCulture)));
      string str6 = str4 + str5 + Environment.NewLine;
      foreach (KinematicComponentViewModel child in this.Children)
        str6 = str6 + Environment.NewLine + child.GenerateMada();
      return str6;
    }

    /// <summary>
    /// The first top-level child that returns a non-blank type decides the slot. If none does, the
    /// slot gets "#NONE".
    /// </summary>
    private string getEKType(string et)
    {
      foreach (KinematicComponentViewModel child in this.Children)
      {
        string ektype = child.getEKType(et);
        if (!string.IsNullOrWhiteSpace(ektype))
          return ektype;
      }
      return "#NONE";
    }

    #endregion

    #region IDisposable Support

    public void Dispose()
    {
      Dispose(true);
    }

    /// <summary>
    /// Children are disposed before the robot. Assigning null through the Robot setter also clears
    /// the robot's back-reference. A second call does nothing, because both Children and Robot are
    /// already null.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (this.Children != null)
      {
        foreach (KinematicComponentViewModel child in this.Children)
          child.Dispose();
        this.Children = null;
      }
      if (this.Robot == null)
        return;
      this.Robot.PropertyChanged -= new PropertyChangedEventHandler(this.m_Robot_PropertyChanged);
      this.Robot.Dispose();
      this.Robot = null;
    }

    #endregion

    /// <summary>
    /// Returns the zero-based position in Robot.Joints of the joint equal to j, using Equals on the
    /// underlying joint. Returns -1 when j is null or no joint matches.
    /// </summary>
    public int GetJointNumber(IJoint j)
    {
      if (j == null)
        return -1;
      int num = 0;
      foreach (RobotJointViewModel joint in this.Robot.Joints)
      {
        if (((object)joint.Joint).Equals((object)j))
          return num;
        ++num;
      }
      return -1;
    }

    /// <summary>
    /// This counts the controller's joints directly, not Robot.Joints.
    /// </summary>
    public int RobotJointCount => this.m_Robot.Controller.Joints.Count;

    public int ExternalJointCount
    {
      get => this.m_Robot.Controller.ExternalJoints.Count;
    }
  }
}
