/*
 * Holds the bindable settings behind a CFP window: per-joint limits and sampling resolutions
 * copied from the job map's robot, tuning values taken from constants and from an INI file, and a
 * list of collision detectors the user can switch on or off. rCFPSettings builds an rJointData
 * from the JobMapViewModel and fills its detector list from the world's layout items. Its update
 * method re-reads both, carrying user-edited constrained limits and resolutions over by joint
 * index and adding or dropping detector entries by name. Property setters raise change
 * notifications through PropertyChangedBase so bound controls refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using System.Collections.ObjectModel;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.ViewModels;
using System.Windows.Controls;
using VisualComponents.Create3D;
using System.Windows;
using VisualComponents.UX.Shared;
using System.Collections;
using VisualComponents.UX.Professional;

namespace NordaVio.Applications.Helpers
{
	public class rAxes
	{
		public double[] axis;
		/// <summary>
		/// Creates count axis values, all zero.
		/// </summary>
		public rAxes(int count)
		{
			axis = new double[count];
		}
		/// <summary>
		/// The passed array is stored by reference, so later writes through the caller's array are
		/// visible here too.
		/// </summary>
		public rAxes(params double[] a)
		{
			axis = a;
		}
		/// <summary>
		/// Clones the array, so the copy and the original can be changed independently.
		/// </summary>
		public rAxes(rAxes original)
		{
			axis = (double[])original.axis.Clone();
		}
	}

	/// <summary>
	/// Define a rCFPJoint with bound Properties for the CFP window
	/// </summary>
	public class rCFPJoint : PropertyChangedBase
	{
		private double m_min;
		private double m_max;
		private double m_ConstrainedMin;
		private double m_ConstrainedMax;
		private int m_resolution;
		private double m_Weight;
		private double m_Speed;
		private string m_Name;
		private int m_JointType;
		private ISimComponent m_OwnerComponent;

		public double Min
		{
			get { return m_min; }
			set { m_min = value; NotifyOfPropertyChange(() => Min); }
		}

		public double Max
		{
			get { return m_max; }
			set { m_max = value; NotifyOfPropertyChange(() => Max); }
		}

		/// <summary>
		/// ConstrainedMin and ConstrainedMax start at the joint's own Min and Max and are kept by
		/// index across udateJointData, whereas Min and Max are read again from the robot each
		/// time.
		/// </summary>
		public double ConstrainedMin
		{
			get { return m_ConstrainedMin; }
			set { m_ConstrainedMin = value; NotifyOfPropertyChange(() => ConstrainedMin); }
		}

		public double ConstrainedMax
		{
			get { return m_ConstrainedMax; }
			set { m_ConstrainedMax = value; NotifyOfPropertyChange(() => ConstrainedMax); }
		}

		public int Resolution
		{
			get { return m_resolution; }
			set { m_resolution = value; NotifyOfPropertyChange(() => Resolution); }
		}

		public double Weight
		{
			get { return m_Weight; }
			set { m_Weight = value; NotifyOfPropertyChange(() => Weight); }
		}

		public double Speed
		{
			get { return m_Speed; }
			set { m_Speed = value; NotifyOfPropertyChange(() => Speed); }
		}

		public string Name
		{
			get { return m_Name; }
			set { m_Name = value; NotifyOfPropertyChange(() => Name); }
		}

		public int JointType
		{
			get { return m_JointType; }
			set { m_JointType = value; NotifyOfPropertyChange(() => JointType); }
		}
		public ISimComponent OwnerComponent
		{
			get { return m_OwnerComponent; }
			set { m_OwnerComponent = value; NotifyOfPropertyChange(() => OwnerComponent); }
		}
		public rCFPJoint()
		{
		}
	}

	/// <summary>
	/// Define a rJointData with bound Properties for the CFP window
	/// </summary>
	public class rJointData : PropertyChangedBase
	{
		private ObservableCollection<rCFPJoint> m_Joints;
		private int m_jointCount;
		private int m_jointCountRobot;

		public ObservableCollection<rCFPJoint> Joints
		{
			get { return m_Joints; }
		}
		public int JointCount
		{
			get { return m_jointCount; }
			set { m_jointCount = value; NotifyOfPropertyChange(() => JointCount); }
		}

		public int JointCountRobot
		{
			get { return m_jointCountRobot; }
			set { m_jointCountRobot = value; NotifyOfPropertyChange(() => JointCountRobot); }
		}

		/// <summary>
		/// JointCountRobot counts the controller's joints while JointCount and the loop use
		/// jm.Robot.Joints, so the two counts can differ; only JointCount entries are created, each
		/// with weight 1 and resolution 1.
		/// </summary>
		public rJointData(JobMapViewModel jm)
		{
			JointCountRobot = jm.Robot.Controller.Joints.Count;
			JointCount = jm.Robot.Joints.Count;

			m_Joints = new ObservableCollection<rCFPJoint>();
			for (int i = 0; i < JointCount; i++)
			{
				RobotJointViewModel js = jm.Robot.Joints[i];
				rCFPJoint jid = new rCFPJoint();

				// The owner is reached through the joint's controller node.
				jid.OwnerComponent = js.Joint.Controller.Node.Component;

				jid.JointType = (int)js.JointType;
				jid.Name = js.Name;
				jid.Speed = js.Speed;
				jid.Weight = 1;
				jid.Max = js.Max;
				jid.Min = js.Min;
				jid.ConstrainedMax = js.Max;
				jid.ConstrainedMin = js.Min;
				jid.Resolution = 1;
				Joints.Add(jid);
			}
			// Replaces the default resolution of 1 for up to seven joints: 12, then 8, 8, then 4
			// for joints four to seven. A six-joint robot gets 12, 8, 8, 4, 4, 4; any joint past
			// the seventh keeps 1. Each guard stops an out-of-range index when there are fewer
			// joints.
			if (JointCount > 0) Joints[0].Resolution = 12;
			if (JointCount > 1) Joints[1].Resolution = 8;
			if (JointCount > 2) Joints[2].Resolution = 8;
			if (JointCount > 3) Joints[3].Resolution = 4;
			if (JointCount > 4) Joints[4].Resolution = 4;
			if (JointCount > 5) Joints[5].Resolution = 4;
			if (JointCount > 6) Joints[6].Resolution = 4;
		}
	}

	/// <summary>
	/// Define a rCFPSettings with bound Properties for the CFP window
	/// </summary>
	public class rCFPSettings : PropertyChangedBase
	{
		private rJointData m_JointData;

		public rJointData JointData
		{
			get { return m_JointData; }
		}
		private double m_FunctionWeight;
		private double m_StepSize;
		private int m_Neighbours;
		private bool m_DoSmoothing;
		private bool m_ExcludeExternalAxesSmoothing;
		private double m_MaxTimeBetweenPtps;
		private double m_BoundingBoxOffset;
		private int m_Timeout;
		private JobMapViewModel m_Jobmap;
		private bool m_UseTolerance;
		private ObservableKeyedCollection<string, rCollisionDetectorChoice> m_CollisionDetectorChoices;
		public double FunctionWeight
		{
			get { return m_FunctionWeight; }
			set { m_FunctionWeight = value; NotifyOfPropertyChange(() => FunctionWeight); }
		}
		public double StepSize
		{
			get { return m_StepSize; }
			set { m_StepSize = value; NotifyOfPropertyChange(() => StepSize); }
		}
		public int Neighbours
		{
			get { return m_Neighbours; }
			set { m_Neighbours = value; NotifyOfPropertyChange(() => Neighbours); }
		}
		public bool DoSmoothing
		{
			get { return m_DoSmoothing; }
			set { m_DoSmoothing = value; NotifyOfPropertyChange(() => DoSmoothing); }
		}
		public bool ExcludeExternalAxesSmoothing
		{
			get { return m_ExcludeExternalAxesSmoothing; }
			set { m_ExcludeExternalAxesSmoothing = value; NotifyOfPropertyChange(() => ExcludeExternalAxesSmoothing); }
		}
		public double MaxTimeBetweenPtps
		{
			get { return m_MaxTimeBetweenPtps; }
			set { m_MaxTimeBetweenPtps = value; NotifyOfPropertyChange(() => MaxTimeBetweenPtps); }
		}
		public double BoundingBoxOffset
		{
			get { return m_BoundingBoxOffset; }
			set { m_BoundingBoxOffset = value; NotifyOfPropertyChange(() => BoundingBoxOffset); }
		}
		public int Timeout
		{
			get { return m_Timeout; }
			set { m_Timeout = value; NotifyOfPropertyChange(() => Timeout); }
		}
		public bool UseTolerance
		{
			get { return m_UseTolerance; }
			set { m_UseTolerance = value; NotifyOfPropertyChange(() => UseTolerance); }
		}
		public ObservableKeyedCollection<string, rCollisionDetectorChoice> CollisionDetectorChoices
		{
			get { return m_CollisionDetectorChoices; }
		}

		/// <summary>
		/// Smoothing, function weight, neighbours, step size and tolerance use fixed values, while
		/// the rest come from the CFP section of the general settings INI file, with 0, 0, false
		/// and 30 passed as defaults.
		/// </summary>
		public rCFPSettings(JobMapViewModel jobmap)
		{
			m_Jobmap = jobmap;
			int RobotJointCount = jobmap.Robot.Joints.Count;
			IniFile iniFile = new IniFile(jobmap.JobMaps.SettingsGeneral.IniFileName);
			DoSmoothing = true;
			FunctionWeight = 0.3;
			Neighbours = 100;
			StepSize = 0.005;
			UseTolerance = false;
			MaxTimeBetweenPtps = iniFile.ReadIniDouble("CFP", "MaxTimeBetweenPtps", 0);
			BoundingBoxOffset = iniFile.ReadIniDouble("CFP", "BoundingBoxOffset", 0);
			ExcludeExternalAxesSmoothing = iniFile.ReadIniBool("CFP", "SmoothingExcludeExternalAxes", false);
			Timeout = iniFile.ReadIniLong("CFP", "TimeOut", 30);

			m_JointData = new rJointData(jobmap);

			// Entries are keyed by Name, which lets updateCollisionDetectorChoices test and remove
			// entries by detector name.
			m_CollisionDetectorChoices = new ObservableKeyedCollection<string, rCollisionDetectorChoice>((cdc) => cdc.Name);
			updateCollisionDetectorChoices();
		}
		public void update()
		{
			updateCollisionDetectorChoices();
			udateJointData();
		}
		/// <summary>
		/// Builds fresh joint data from the robot, then copies constrained limits and resolution
		/// for the indices both versions share. With 6 old joints and 7 new ones, the first 6 keep
		/// the user's values and the seventh gets defaults. JointData has no setter, so the change
		/// is announced explicitly.
		/// </summary>
		public void udateJointData()
		{
			rJointData OldJoints = m_JointData;
			m_JointData = new rJointData(m_Jobmap);
			for (int i = 0; i < Math.Min(OldJoints.JointCount, m_JointData.JointCount); i++)
			{
				m_JointData.Joints[i].ConstrainedMin = OldJoints.Joints[i].ConstrainedMin;
				m_JointData.Joints[i].ConstrainedMax = OldJoints.Joints[i].ConstrainedMax;
				m_JointData.Joints[i].Resolution = OldJoints.Joints[i].Resolution;
			}
			NotifyOfPropertyChange(() => JointData);
		}
		/// <summary>
		/// Syncs the choice list with the collision detectors present in the world's layout items,
		/// leaving the settings of existing entries untouched.
		/// </summary>
		public void updateCollisionDetectorChoices()
		{
			IApplication app = IoC.Get<IApplication>();
			IEnumerable<ICollisionDetector> cdCollection = app.World.LayoutItems.Where(item => (item is ICollisionDetector)).Cast<ICollisionDetector>();

			// Counts as a first run whenever the list is empty, including later calls when no
			// detectors were found before.
			bool FirstRun = m_CollisionDetectorChoices.Count == 0;

			// Starts with every current name; names still found in the world are struck off, so
			// what remains belongs to detectors that no longer exist.
			List<string> toRemove = m_CollisionDetectorChoices.Select(cdc => cdc.Name).ToList();
			foreach (ICollisionDetector cd in cdCollection)
			{
				if (!m_CollisionDetectorChoices.Contains(cd.Name))
				{
					// On a first run a new entry copies the detector's active state and tolerance;
					// entries added later start inactive with tolerance 0. Available is always
					// passed as true.
					m_CollisionDetectorChoices.Add(new rCollisionDetectorChoice(cd.Name, FirstRun && cd.IsActive, true, FirstRun ? cd.Tolerance : 0));
				}
				else
				{
					toRemove.Remove(cd.Name);
				}
			}
			foreach (string name in toRemove)
			{
				m_CollisionDetectorChoices.Remove(name);
			}
		}

		/// <summary>
		/// Returns the names of active entries in collection order, as a new list on each read.
		/// </summary>
		public List<string> ActiveCollisionDetectorNames
		{
			get
			{
				List<string> items = new List<string>();
				foreach (rCollisionDetectorChoice cdc in m_CollisionDetectorChoices)
				{
					if (cdc.Active)
						items.Add(cdc.Name);
				}
				return items;
			}
		}

		/// <summary>
		/// Each read queries IoC again for all registered creators and keeps those whose CanCreate
		/// accepts this job map, so it returns a new collection every time.
		/// </summary>
		public ObservableCollection<CollisionDetectorCreatorCommandBase> CollisionDetectorCreators
		{
			get
			{
				IEnumerable<CollisionDetectorCreatorCommandBase> creators = IoC.GetAll<CollisionDetectorCreatorCommandBase>();
				creators = creators.Where(c => c.CanCreate(m_Jobmap));

				return creators.ToObservableCollection();
			}
		}

		/// <summary>
		/// Re-runs the whole creator query through CollisionDetectorCreators on every read.
		/// </summary>
		public bool CollisionDetectorCreatorsEmpty
		{
			get
			{
				return CollisionDetectorCreators.Count <= 0;
			}
		}

	}
	/// <summary>
	/// One selectable collision detector, identified by name, with the user's active flag and
	/// tolerance.
	/// </summary>
	public class rCollisionDetectorChoice : PropertyChangedBase
	{
		private string m_Name;
		private bool m_Active;
		private bool m_Available;
		private double m_Tolerance;

		public string Name
		{
			get { return m_Name; }
			set { m_Name = value; NotifyOfPropertyChange(() => Name); }
		}
		public bool Active
		{
			get { return m_Active; }
			set { m_Active = value; NotifyOfPropertyChange(() => Active); }
		}
		public bool Available
		{
			get { return m_Available; }
			set { m_Available = value; NotifyOfPropertyChange(() => Available); }
		}
		public double Tolerance
		{
			get { return m_Tolerance; }
			set { m_Tolerance = value; NotifyOfPropertyChange(() => Tolerance); }
		}

		/// <summary>
		/// Fields are set directly here, so construction raises no change notifications.
		/// </summary>
		public rCollisionDetectorChoice(string name, bool active, bool available, double tolerance)
		{
			m_Name = name;
			m_Active = active;
			m_Available = available;
			m_Tolerance = tolerance;
		}
	}
}
