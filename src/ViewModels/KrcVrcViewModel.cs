/*
 * Links a robot view model to the KRC robot in KrcWorld that drives the same component, and
 * presents it as a tree node with a localized connection-state label, a positions folder and one
 * child per recorded position. The constructor subscribes to the KRC robot's PropertyChanged.
 * ConnectionStatus changes become label text, and Positions changes rebuild the positions folder.
 * It also registers FillRecordingRoutine as the callback that turns recording entries into routine
 * statements. Dispose removes both the subscription and the callback, so after it runs this
 * instance gets no further updates or recording calls.
 */
using Caliburn.Micro;
using NordaVio.Applications.JobMap.JobMapCommands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using VisualComponents.Create3D;
using VisualComponents.UX.Krc;
using static VisualComponents.UX.Krc.RecordingEntry;

namespace NordaVio.Applications.ViewModels
{
	public class KrcVrcViewModel : PropertyChangedBase, IDisposable
	{
		private readonly CmoRobotViewModel m_Robot;
		private readonly KrcVrcPositionsViewModel m_Positions;
		/// <summary>
		/// Stays null when no KrcRobot in the world shares this robot's component; the constructor,
		/// UpdateState and Dispose check for that case.
		/// </summary>
		private KrcRobot m_KrcRobot;
		private string m_StateLabel;
		private ObservableCollection<object> m_Children;

		public KrcVrcViewModel(CmoRobotViewModel cmoRobotViewModel)
		{
			this.m_Robot = cmoRobotViewModel;
			this.m_Children = new ObservableCollection<object>();
			var world = KrcWorld.Instance;
			// Matches by component reference; the first matching robot wins and the loop stops
			// there.
			foreach (KrcRobot krcRobot in world.KrcRobots)
			{
				if (krcRobot.Component == this.m_Robot.Component)
				{
					this.m_KrcRobot = krcRobot;
					break;
				}
			}
			if (this.m_KrcRobot != null)
			{
				this.m_KrcRobot.PropertyChanged += this.m_KrcRobot_PropertyChanged;
				this.m_KrcRobot.GenerateRecordingRoutineCallback = this.FillRecordingRoutine;
			}
			// Sets the initial label before any status event arrives; when no robot matched,
			// UpdateState does nothing and StateLabel stays null.
			this.UpdateState("KRCSTATUS_DISCONNECTED");
			// The positions folder is created and added as a child even when no KRC robot matched,
			// so it is the first entry in Children.
			this.m_Positions = new KrcVrcPositionsViewModel(this.m_Robot, this.m_KrcRobot);
			this.Children.Add(this.m_Positions);
		}

		/// <summary>
		/// Maps each KrcStatus to a resource key suffix; any value outside the listed cases falls
		/// back to the same NONE text as KrcStatus.None.
		/// </summary>
		public void m_KrcRobot_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(KrcRobot.ConnectionStatus))
			{
				switch (m_KrcRobot.ConnectionStatus)
				{
					case KrcStatus.BootMode:
						this.UpdateState("KRCSTATUS_BOOTING");
						break;
					case KrcStatus.Connected:
						this.UpdateState("KRCSTATUS_CONNECTED");
						break;
					case KrcStatus.Connecting:
						this.UpdateState("KRCSTATUS_CONNECTING");
						break;
					case KrcStatus.Disconnected:
						this.UpdateState("KRCSTATUS_DISCONNECTED");
						break;
					case KrcStatus.Ended:
						this.UpdateState("KRCSTATUS_ENDED");
						break;
					case KrcStatus.Loading:
						this.UpdateState("KRCSTATUS_LOADING");
						break;
					case KrcStatus.NoProgram:
						this.UpdateState("KRCSTATUS_NOPROGRAM");
						break;
					case KrcStatus.None:
						this.UpdateState("KRCSTATUS_NONE");
						break;
					case KrcStatus.Ready:
						this.UpdateState("KRCSTATUS_READY");
						break;
					case KrcStatus.Running:
						this.UpdateState("KRCSTATUS_RUNNING");
						break;
					case KrcStatus.Syncing:
						this.UpdateState("KRCSTATUS_SYNCING");
						break;
					default:
						this.UpdateState("KRCSTATUS_NONE");
						break;
				}
			}
			else if (e.PropertyName.Equals(nameof(KrcRobot.Positions), StringComparison.Ordinal))
			{
				this.RefreshPositions();
			}
		}

		private void UpdateState(string p)
		{
			if (this.m_KrcRobot != null)
			{
				// Resource key is "LBL_" plus the state, e.g. Connected looks up
				// "LBL_KRCSTATUS_CONNECTED", followed by a space and the robot's VRC host name.
				this.StateLabel = $"{m_Robot.JobMaps.LanguageDatabase.GetStr("LBL_" + p)} {this.m_KrcRobot.VrcHostName}";
			}
		}

		public string ImageSvg => this.m_Robot.JobMaps.LanguageDatabase.GetStr("PATH_KRCVRC");

		public string StateLabel { get => this.m_StateLabel; set { this.m_StateLabel = value; this.NotifyOfPropertyChange(nameof(StateLabel)); } }


		public ObservableCollection<object> Children
		{
			get => m_Children;
			set => m_Children = value;
		}

		/// <summary>
		/// Rebuilds the folder from scratch on every Positions change, so positions no longer in
		/// the list disappear; one render is requested after the whole loop instead of per item.
		/// </summary>
		private void RefreshPositions()
		{
			this.m_Positions.Children.Clear();

			var image = this.m_Robot.JobMaps.LanguageDatabase.GetStr("PATH_POSITION");
			foreach (var kp in this.m_KrcRobot.Positions)
			{
				if (kp.SimObject != null)
				{
					// Each position's simulation object is made visible so it shows in the 3D view
					// alongside its tree node.
					kp.SimObject.IsVisible = true;
				}
				this.m_Positions.Children.Add(new KrcVrcPositionViewModel(kp, image, this));
			}
			this.m_Robot.JobMaps.RenderService.RequestRender();
		}

		public bool IsSelected { get; set; }
		public bool IsExpanded { get; set; }

		public string Name => "KrcVrc";

		public KrcRobot KrcRobot => this.m_KrcRobot;

		public CmoRobotViewModel Robot => this.m_Robot;

		public void Dispose() => Dispose(true);

		/// <summary>
		/// The disposing flag is not consulted; clearing the callback stops the KRC robot from
		/// calling FillRecordingRoutine on this instance.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			this.Children.Clear();
			if (this.m_KrcRobot != null)
			{
				this.m_KrcRobot.PropertyChanged -= this.m_KrcRobot_PropertyChanged;
				this.m_KrcRobot.GenerateRecordingRoutineCallback = null;
				this.m_KrcRobot = null;
			}
		}

		/// <summary>
		/// Signal entries become SetOutput statements named Rec_1, Rec_2… counting only within this
		/// call; every other entry becomes a PTP statement built from its joint values. Joint
		/// values past the controller's joint plus external joint count are dropped, and revolute
		/// values are converted to degrees while other joint types pass through unchanged.
		/// </summary>
		private void FillRecordingRoutine(IRoutine routine, IEnumerable<RecordingEntry> entries)
		{
			var num = 1;
			// Cleanup runs before the name scan below, so the free-name search sees the variable
			// set as it stands after cleanup.
			Robot.RobotVariables.Cleanup();
			var k = 1;
			var executor = routine.Program.Executor as IRobotExecutor;
			var controller = executor.Controller as IRobotController;
			using (var motionTarget = controller.CreateTarget())
			{
				foreach (var t in entries)
				{
					if (t.EntryType == RecordingEntryType.Signal)
					{
						var setOutputStatement = routine.AddStatement<SetOutputStatement>();
						setOutputStatement.Name = "Rec_" + k.ToString();
						setOutputStatement.SetOutputCommand.Initialize(t.SignalPort, t.SignalValue, 1, setOutputStatement.Name);
						k++;
					}
					else
					{
						var sptp = routine.AddStatement<PtpStatement>();
						var num2 = controller.Joints.Count + controller.ExternalJoints.Count;
						var list = new List<double>();
						for (var i = 0; i < t.JointValues.Count; i++)
						{
							if (i < num2)
							{
								var joint = i < controller.Joints.Count ? controller.Joints[i] : controller.ExternalJoints[i - controller.Joints.Count];
								if (joint.Type == JointType.Revolute)
								{
									list.Add(MathHelper.ToDegrees(t.JointValues[i]));
								}
								else
								{
									list.Add(t.JointValues[i]);
								}
							}
						}
						motionTarget.SetAllJointValues(list);
						var targetMatrix = motionTarget.TargetMatrix;
						// Skips numbers whose uppercase variable name is taken, e.g. with XREC_1
						// and XREC_2 present and num at 1, it advances to 3; the statement becomes
						// Rec_3 and num is 4 for the next entry.
						while (Robot.RobotVariables.Variables.Contains(("XRec_" + num.ToString()).ToUpperInvariant()))
						{
							num++;
						}
						sptp.Name = "Rec_" + num.ToString();
						var jm = this.m_Robot.JobMap;
						IMotionTarget inititalTarget = motionTarget;
						var motionType = "";
						sptp.PtpCommand.InitializeFromMotionTarget(jm, inititalTarget, motionType);
						// The point name is set to the statement name, so the two match.
						sptp.PtpCommand.PointName = sptp.Name;
						num++;
					}
				}
			}
		}



	}

	/// <summary>
	/// Folder node under KrcVrcViewModel; its Children are filled only by the parent's
	/// RefreshPositions, and the stored robots serve here only for the icon lookup.
	/// </summary>
	public class KrcVrcPositionsViewModel
	{
		private readonly CmoRobotViewModel m_Robot;
		private readonly KrcRobot m_KrcRobot;
		private ObservableCollection<object> m_Children;

		public KrcVrcPositionsViewModel(CmoRobotViewModel m_Robot, KrcRobot m_KrcRobot)
		{
			this.m_Robot = m_Robot;
			this.m_KrcRobot = m_KrcRobot;
			this.m_Children = new ObservableCollection<object>();
		}

		public ObservableCollection<object> Children
		{
			get => m_Children;
			set => m_Children = value;
		}

		public string ImageSvg => this.m_Robot.JobMaps.LanguageDatabase.GetStr("PATH_POSITIONS");
		public bool IsSelected { get; set; }
		public bool IsExpanded { get; set; }
	}
	/// <summary>
	/// One position node; it keeps only the position's name and looks the data item up again when
	/// selected.
	/// </summary>
	public class KrcVrcPositionViewModel
	{
		private KrcVrcViewModel m_Krc;
		private string m_ImageSVG;

		public KrcVrcViewModel KRC => this.m_Krc;

		public string Name { get; set; }

		public bool IsSelected { get; set; }
		public bool IsExpanded { get; set; }

		public KrcVrcPositionViewModel(KrcDataItem source, string image, KrcVrcViewModel krc)
		{
			this.Name = source.Name;
			this.m_ImageSVG = image;
			this.m_Krc = krc;
		}

		public string ImageSvg => this.m_ImageSVG;

		internal void SetSelected()
		{
			// Resolves by name, so duplicate names select the first match; nothing is selected or
			// rendered if no match exists or the match has no simulation object.
			var target = this.m_Krc.KrcRobot.Positions.FirstOrDefault(t => t.Name == this.Name);
			if (target != null && target.SimObject != null)
			{
				this.m_Krc.Robot.JobMaps.LANDALIASim.SelectionManager.SetSelection(target.SimObject);
				this.m_Krc.Robot.JobMaps.LANDALIASim.ActiveWindow.Render();
			}
		}
	}
}
