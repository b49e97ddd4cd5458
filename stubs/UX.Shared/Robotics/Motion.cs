// Stand-in for the host API (VisualComponents.Create3D): motion targets, motion interpolator and motion tester.
// Plain in-memory classes over a simple 6-axis serial chain (SerialChain): forward kinematics is the product of the
// per-joint link transforms, inverse kinematics a damped least-squares iteration on that forward kinematics,
// interpolation is linear in joint values. Not the kinematics of any real robot.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VisualComponents.Create3D
{
    public interface IMotionTarget : IDisposable
    {
        bool UseJointValues { get; set; }
        MotionType MotionType { get; set; }
        Matrix TargetMatrix { get; set; }
        Matrix BaseMatrix { get; set; }
        Matrix ToolMatrix { get; set; }
        string BaseName { get; set; }
        string ToolName { get; set; }
        bool ExternalTcp { get; set; }
        int CurrentConfiguration { get; set; }
        int NearestConfiguration { get; }
        int Status { get; }
        bool IsValid { get; }
        bool IsContinuous { get; set; }
        double JointSpeed { get; set; }
        double CartesianSpeed { get; set; }
        int JointCount { get; }
        JointTurnMode JointTurnMode { get; set; }
        void SetAllJointValues(IEnumerable<double> values);
        double[] GetAllJointValues();
    }

    public interface IMotionInterpolator : IDisposable
    {
        bool IsValid { get; }
        void AddTarget(IMotionTarget target);
        void ClearTargets();
        double GetCycleTimeAt(int index);
        void Interpolate(double time, ref IMotionTarget target);
    }

    public interface IMotionTester : IDisposable
    {
        IMotionTarget CurrentTarget { get; set; }
        bool HasTestRun { get; set; }
        bool IsValid { get; }
    }

    /// <summary>A Cartesian target of the RRS motion controller: a frame (in the target's base).</summary>
    public class CartesianTarget
    {
        public CartesianTarget(Matrix position) : this(position, false, false) { }

        /// <summary>The flags tell the RRS controller to keep the configuration and turns; the stand-in has no RRS controller.</summary>
        public CartesianTarget(Matrix position, bool useConfiguration, bool useTurns)
        {
            Position = new Matrix(position);
        }

        public Matrix Position { get; }
    }

    /// <summary>
    /// The kinematic chain of the stand-in robot (lengths in mm, angles in degrees). Link i is
    /// Offset(i) * Rotation(axis i, q_i); the flange sits at FlangeOffset on link 6.
    /// </summary>
    public static class SerialChain
    {
        public class JointDefinition
        {
            public JointDefinition(string name, char axis, double x, double y, double z, double min, double max, double maxSpeed)
            {
                Name = name; Axis = axis; Offset = Translation(x, y, z); Min = min; Max = max; MaxSpeed = maxSpeed;
            }
            public string Name { get; }
            public char Axis { get; }
            public Matrix Offset { get; }
            public double Min { get; }
            public double Max { get; }
            public double MaxSpeed { get; }
        }

        public const int JointCount = 6;

        public static readonly JointDefinition[] Joints =
        {
            new JointDefinition("A1", 'z', 0, 0, 400, -170, 170, 156),
            new JointDefinition("A2", 'y', 25, 0, 0, -120, 120, 156),
            new JointDefinition("A3", 'y', 0, 0, 455, -120, 150, 156),
            new JointDefinition("A4", 'x', 0, 0, 35, -350, 350, 330),
            new JointDefinition("A5", 'y', 420, 0, 0, -120, 120, 330),
            new JointDefinition("A6", 'x', 0, 0, 0, -350, 350, 615),
        };

        /// <summary>Flange on link 6: 80 mm along the last axis, its A (z) axis pointing along that axis.</summary>
        public static Matrix FlangeOffset => Translation(80, 0, 0) * Rotation('y', 90);

        public static Matrix Translation(double x, double y, double z)
        {
            var m = new Matrix();
            m.Px = x; m.Py = y; m.Pz = z;
            return m;
        }

        public static Matrix Rotation(char axis, double degrees)
        {
            double r = degrees * Math.PI / 180.0, c = Math.Cos(r), s = Math.Sin(r);
            switch (axis)
            {
                case 'x': return new Matrix(1, 0, 0, 0, 0, c, s, 0, 0, -s, c, 0, 0, 0, 0, 1);
                case 'y': return new Matrix(c, 0, -s, 0, 0, 1, 0, 0, s, 0, c, 0, 0, 0, 0, 1);
                default: return new Matrix(c, s, 0, 0, -s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
            }
        }

        public static Matrix LinkTransform(int index, double value) => Joints[index].Offset * Rotation(Joints[index].Axis, value);

        /// <summary>Flange frame relative to the robot world node for the joint values.</summary>
        public static Matrix Forward(IList<double> q)
        {
            var m = new Matrix();
            for (int i = 0; i < JointCount; i++)
            {
                m = m * LinkTransform(i, i < q.Count ? q[i] : 0.0);
            }
            return m * FlangeOffset;
        }

        /// <summary>Configuration number of joint values: bit 0 wrist flipped (A5 &lt; 0), bit 1 elbow (A3 &lt; 0), bit 2 overhead (|A1| &gt; 90).</summary>
        public static int Configuration(IList<double> q)
        {
            int c = 0;
            if (q.Count > 4 && q[4] < 0)
            {
                c |= 1;
            }
            if (q.Count > 2 && q[2] < 0)
            {
                c |= 2;
            }
            if (q.Count > 0 && Math.Abs(q[0]) > 90)
            {
                c |= 4;
            }
            return c;
        }

        private const double OrientationWeight = 500.0;   // mm per radian in the error vector

        // position error (mm) and weighted orientation error from frame a to frame b
        private static double[] Error(Matrix a, Matrix b)
        {
            Vector3 r = 0.5 * (Vector3.Cross(a.GetN(), b.GetN()) + Vector3.Cross(a.GetO(), b.GetO()) + Vector3.Cross(a.GetA(), b.GetA()));
            return new[] { b.Px - a.Px, b.Py - a.Py, b.Pz - a.Pz, OrientationWeight * r.X, OrientationWeight * r.Y, OrientationWeight * r.Z };
        }

        /// <summary>
        /// Joint values that put the flange at the frame (relative to the robot world node), iterated from the seed
        /// (damped least squares on Forward). reached is false when the iteration ends away from the frame.
        /// </summary>
        public static double[] Inverse(Matrix flange, IList<double> seed, out bool reached)
        {
            double[] q = Enumerable.Range(0, JointCount).Select(i => i < seed.Count ? seed[i] : 0.0).ToArray();
            const double h = 1e-3, lambda = 1.0;
            for (int iter = 0; iter < 500; iter++)
            {
                Matrix current = Forward(q);
                double[] e = Error(current, flange);
                if (e.Sum(v => v * v) < 1e-10)
                {
                    break;
                }

                var jac = new double[6, JointCount];
                for (int j = 0; j < JointCount; j++)
                {
                    q[j] += h;
                    double[] d = Error(current, Forward(q));
                    q[j] -= h;
                    for (int r = 0; r < 6; r++)
                    {
                        jac[r, j] = d[r] / h;
                    }
                }

                // dq = J^T (J J^T + lambda^2 I)^-1 e
                var a = new double[6, 6];
                for (int r = 0; r < 6; r++)
                {
                    for (int c = 0; c < 6; c++)
                    {
                        double s = r == c ? lambda * lambda : 0.0;
                        for (int k = 0; k < JointCount; k++)
                        {
                            s += jac[r, k] * jac[c, k];
                        }
                        a[r, c] = s;
                    }
                }
                double[] y = Solve(a, e);
                double maxStep = 0;
                var dq = new double[JointCount];
                for (int k = 0; k < JointCount; k++)
                {
                    for (int r = 0; r < 6; r++)
                    {
                        dq[k] += jac[r, k] * y[r];
                    }
                    maxStep = Math.Max(maxStep, Math.Abs(dq[k]));
                }
                double scale = maxStep > 10.0 ? 10.0 / maxStep : 1.0;
                for (int k = 0; k < JointCount; k++)
                {
                    q[k] += dq[k] * scale;
                }
            }
            double[] err = Error(Forward(q), flange);
            reached = Math.Sqrt(err.Sum(v => v * v)) < 1e-2;
            return q;
        }

        // Gaussian elimination with partial pivoting
        private static double[] Solve(double[,] a, double[] b)
        {
            int n = b.Length;
            var m = (double[,])a.Clone();
            var x = (double[])b.Clone();
            for (int c = 0; c < n; c++)
            {
                int p = c;
                for (int r = c + 1; r < n; r++)
                {
                    if (Math.Abs(m[r, c]) > Math.Abs(m[p, c]))
                    {
                        p = r;
                    }
                }
                for (int k = 0; k < n; k++) { double t = m[c, k]; m[c, k] = m[p, k]; m[p, k] = t; }
                { double t = x[c]; x[c] = x[p]; x[p] = t; }
                for (int r = c + 1; r < n; r++)
                {
                    double f = m[r, c] / m[c, c];
                    for (int k = c; k < n; k++)
                    {
                        m[r, k] -= f * m[c, k];
                    }
                    x[r] -= f * x[c];
                }
            }
            for (int r = n - 1; r >= 0; r--)
            {
                double s = x[r];
                for (int k = r + 1; k < n; k++)
                {
                    s -= m[r, k] * x[k];
                }
                x[r] = s / m[r, r];
            }
            return x;
        }
    }

    /// <summary>
    /// A motion target of a RobotController: joint values (the state) and the target frame derived from them,
    /// TargetMatrix = BaseMatrix^-1 * flange * ToolMatrix. Setting TargetMatrix solves the joint values from the
    /// current ones. Starts at the controller's current joint values.
    /// </summary>
    public class MotionTarget : IMotionTarget
    {
        private readonly RobotController m_Controller;
        private double[] m_Joints;
        private Matrix m_Base = Matrix.Identity;
        private Matrix m_Tool = Matrix.Identity;
        private string m_BaseName = "";
        private string m_ToolName = "";
        private bool m_Reached = true;
        private bool m_Disposed;

        public MotionTarget(RobotController controller)
        {
            m_Controller = controller;
            m_Joints = controller.JointValues;
            CurrentConfiguration = SerialChain.Configuration(m_Joints);
            JointSpeed = 100.0;
            CartesianSpeed = 1000.0;
        }

        internal MotionTarget(MotionTarget other)
        {
            m_Controller = other.m_Controller;
            m_Joints = (double[])other.m_Joints.Clone();
            m_Base = new Matrix(other.m_Base);
            m_Tool = new Matrix(other.m_Tool);
            m_BaseName = other.m_BaseName;
            m_ToolName = other.m_ToolName;
            m_Reached = other.m_Reached;
            UseJointValues = other.UseJointValues;
            MotionType = other.MotionType;
            ExternalTcp = other.ExternalTcp;
            CurrentConfiguration = other.CurrentConfiguration;
            IsContinuous = other.IsContinuous;
            JointSpeed = other.JointSpeed;
            CartesianSpeed = other.CartesianSpeed;
            JointTurnMode = other.JointTurnMode;
        }

        internal RobotController Controller => m_Controller;

        public bool UseJointValues { get; set; }
        public MotionType MotionType { get; set; }
        public bool ExternalTcp { get; set; }
        public int CurrentConfiguration { get; set; }
        public bool IsContinuous { get; set; }

        /// <summary>Joint speed in percent of the joints' maximum speeds.</summary>
        public double JointSpeed { get; set; }

        /// <summary>Cartesian speed in mm/s.</summary>
        public double CartesianSpeed { get; set; }

        public JointTurnMode JointTurnMode { get; set; }
        public int JointCount => m_Joints.Length;
        public bool IsValid => !m_Disposed;
        public int NearestConfiguration => SerialChain.Configuration(m_Joints);

        /// <summary>Configuration, plus MotionStatus.Error when the frame was not reached or a joint is out of its limits.</summary>
        public int Status
        {
            get
            {
                bool inLimits = m_Controller.Joints.Select((j, i) => i >= m_Joints.Length || (m_Joints[i] >= j.MinValue && m_Joints[i] <= j.MaxValue)).All(b => b);
                return SerialChain.Configuration(m_Joints) | (m_Reached && inLimits ? 0 : (int)MotionStatus.Error);
            }
        }

        public string BaseName
        {
            get { return m_BaseName; }
            set
            {
                m_BaseName = value ?? "";
                m_Base = m_Controller.BaseMatrixOf(m_BaseName);
            }
        }

        public string ToolName
        {
            get { return m_ToolName; }
            set
            {
                m_ToolName = value ?? "";
                m_Tool = m_Controller.ToolMatrixOf(m_ToolName);
            }
        }

        public Matrix BaseMatrix
        {
            get { return new Matrix(m_Base); }
            set { m_Base = new Matrix(value); }
        }

        public Matrix ToolMatrix
        {
            get { return new Matrix(m_Tool); }
            set { m_Tool = new Matrix(value); }
        }

        /// <summary>Flange frame relative to the robot world node.</summary>
        internal Matrix FlangeMatrix => SerialChain.Forward(m_Joints);

        public Matrix TargetMatrix
        {
            get { return m_Base.Inverse() * SerialChain.Forward(m_Joints) * m_Tool; }
            set
            {
                Matrix flange = m_Base * value * m_Tool.Inverse();
                double[] solved = SerialChain.Inverse(flange, m_Joints, out m_Reached);
                Array.Copy(solved, m_Joints, SerialChain.JointCount);
            }
        }

        public void SetAllJointValues(IEnumerable<double> values)
        {
            int i = 0;
            foreach (double v in values)
            {
                if (i >= m_Joints.Length)
                {
                    break;
                }
                m_Joints[i++] = v;
            }
            m_Reached = true;
        }

        public double[] GetAllJointValues() => (double[])m_Joints.Clone();

        public void Dispose() { m_Disposed = true; }
    }

    /// <summary>
    /// Interpolates between the targets added to it: each segment takes the time its largest joint move needs at
    /// the target's joint speed (joint motion) or its flange travel needs at the target's Cartesian speed (linear
    /// and circular motion); joint values are interpolated linearly in time.
    /// </summary>
    public class MotionInterpolator : IMotionInterpolator
    {
        private readonly RobotController m_Controller;
        private readonly List<MotionTarget> m_Targets = new List<MotionTarget>();
        private bool m_Disposed;

        public MotionInterpolator(RobotController controller) { m_Controller = controller; }

        public bool IsValid => !m_Disposed;

        /// <summary>Adds a copy of the target's current state.</summary>
        public void AddTarget(IMotionTarget target)
        {
            var mt = target as MotionTarget;
            if (mt == null)
            {
                mt = new MotionTarget(m_Controller);
                mt.SetAllJointValues(target.GetAllJointValues());
                mt.MotionType = target.MotionType;
            }
            m_Targets.Add(new MotionTarget(mt));
        }

        public void ClearTargets() => m_Targets.Clear();

        /// <summary>Duration of the segment that ends at target index (0 for the first target).</summary>
        public double GetCycleTimeAt(int index)
        {
            if (index <= 0 || index >= m_Targets.Count)
            {
                return 0.0;
            }
            MotionTarget from = m_Targets[index - 1], to = m_Targets[index];
            double[] a = from.GetAllJointValues(), b = to.GetAllJointValues();
            if (to.MotionType == MotionType.Joint)
            {
                double t = 0.0;
                double fraction = Math.Max(to.JointSpeed, 1e-3) / 100.0;
                for (int i = 0; i < Math.Min(a.Length, m_Controller.Joints.Count); i++)
                {
                    t = Math.Max(t, Math.Abs(b[i] - a[i]) / (m_Controller.Joints[i].MaxSpeed * fraction));
                }
                return t;
            }
            Vector3 d = to.FlangeMatrix.GetP() - from.FlangeMatrix.GetP();
            return d.Length / Math.Max(to.CartesianSpeed, 1e-3);
        }

        /// <summary>Puts the joint values at the given time since the first target into target.</summary>
        public void Interpolate(double time, ref IMotionTarget target)
        {
            if (m_Targets.Count == 0 || target == null)
            {
                return;
            }
            double start = 0.0;
            for (int i = 1; i < m_Targets.Count; i++)
            {
                double duration = GetCycleTimeAt(i);
                if (time <= start + duration)
                {
                    double s = duration <= 0.0 ? 1.0 : Math.Max(0.0, (time - start) / duration);
                    double[] a = m_Targets[i - 1].GetAllJointValues(), b = m_Targets[i].GetAllJointValues();
                    target.SetAllJointValues(a.Select((v, k) => v + (b[k] - v) * s).ToArray());
                    return;
                }
                start += duration;
            }
            target.SetAllJointValues(m_Targets[m_Targets.Count - 1].GetAllJointValues());
        }

        public void Dispose()
        {
            m_Disposed = true;
            m_Targets.Clear();
        }
    }

    /// <summary>
    /// The controller's motion tester: holds a current target, first made from the robot's joint values. Setting
    /// the current target moves the robot: the target's joint values go onto the controller's joints.
    /// </summary>
    public class MotionTester : IMotionTester
    {
        private readonly RobotController m_Controller;
        private IMotionTarget m_CurrentTarget;
        private bool m_Disposed;

        public MotionTester(RobotController controller)
        {
            m_Controller = controller;
            m_CurrentTarget = controller.CreateTarget();
        }

        public IMotionTarget CurrentTarget
        {
            get { return m_CurrentTarget; }
            set
            {
                m_CurrentTarget = value;
                if (value == null)
                {
                    return;
                }
                double[] values = value.GetAllJointValues();
                IJoint[] joints = m_Controller.Joints.Concat(m_Controller.ExternalJoints).ToArray();
                for (int i = 0; i < Math.Min(values.Length, joints.Length); i++)
                {
                    joints[i].Value = values[i];
                }
            }
        }

        public bool HasTestRun { get; set; }
        public bool IsValid => !m_Disposed;
        public void Dispose() { m_Disposed = true; }
    }
}
