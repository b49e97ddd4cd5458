/*
 * Wraps one controller joint for editing. Value, limits and speed read and write straight through
 * to the IJoint, each setter raising its own change notification, and a value change also
 * re-renders the active simulation window.
 */
using Caliburn.Micro;
using System.Globalization;
using VisualComponents.Create3D;


namespace NordaVio.Applications.ViewModels
{
	public class RobotJointViewModel : PropertyChangedBase
	{
		private CmoRobotViewModel m_Robot;
		private int m_index;
		private IJoint m_Joint;

		public RobotJointViewModel(CmoRobotViewModel robotVM, int index, IJoint joint)
		{

			this.m_Robot = robotVM;
			this.m_index = index;
			this.m_Joint = joint;
		}

		public IJoint Joint => this.m_Joint;

		/// <summary>
		/// Prefixed with the owning component's name so joints from several components can be told
		/// apart, e.g. "Robot : A1".
		/// </summary>
		public string Name => $"{this.m_Joint.Controller.Node.Component.Name} : {this.m_Joint.Name}";

		public double Value
		{
			get => this.m_Joint.Value;
			set
			{
				this.m_Joint.Value = value;
				this.NotifyOfPropertyChange(nameof(Value));
				this.m_Robot.JobMap.JobMaps.LANDALIASim.ActiveWindow.Render();
			}
		}

		public double Min
		{
			get => this.m_Joint.MinValue;
			set
			{
				this.m_Joint.MinValue = value;
				this.NotifyOfPropertyChange(nameof(Min));
			}
		}

		public double Max
		{
			get => this.m_Joint.MaxValue;
			set
			{
				this.m_Joint.MaxValue = value;
				this.NotifyOfPropertyChange(nameof(Max));
			}
		}

		/// <summary>
		/// A limit counts as editable only when its expression is blank or a plain number under
		/// invariant culture; "-170.5" passes, while "-170,5" or any formula does not. MaxEditable
		/// uses the same test.
		/// </summary>
		public bool MinEditable
		{
			get
			{
				double val;
				var exp = this.m_Joint.MinValueExpression;
				return string.IsNullOrWhiteSpace(exp) || double.TryParse(exp, NumberStyles.Float, CultureInfo.InvariantCulture, out val);
			}
		}

		public bool MaxEditable
		{
			get
			{
				double val;
				var exp = this.m_Joint.MaxValueExpression;
				return string.IsNullOrWhiteSpace(exp) || double.TryParse(exp, NumberStyles.Float, CultureInfo.InvariantCulture, out val);
			}
		}

		public string JointTypeString
		{
			get
			{
				// Unit suffix for display: "mm" for linear joints, "°" for revolute, "*" for any
				// other type.
				return this.m_Joint.Type == JointType.Linear ? "mm" : this.m_Joint.Type == JointType.Revolute ? "°" : "*";
			}			
		}
		public double Speed
		{
			get => this.m_Joint.MaxSpeed;
			set
			{
				m_Joint.MaxSpeed = value;
				NotifyOfPropertyChange(nameof(Speed));
			}
		}

		public JointType JointType { get => this.m_Joint.Type; }

		public int Index => this.m_index;



	}
}
