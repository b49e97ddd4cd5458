// Stand-in for the host API (VisualComponents.Create3D): the application and the simulation.
// HostApplication (IApplication: World, Simulation, SelectionManager, materials, licence configuration, 3D window),
// Simulation (ISimulation: Start/Stop/Advance/Reset with events), SimulationService, the licence configuration
// (LicenseConfiguration / LicensedProduct / ProductFeature: it holds NO product features and nothing adds one),
// ProgressContext, Window3D / HostCamera. Plain in-memory classes; MEF exports for the example host's container.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using VisualComponents.UX.Shared;

namespace VisualComponents.Create3D
{
    public interface IApplication
    {
        ISimWorld World { get; }
        ISimulation Simulation { get; }
        ISelectionManager SelectionManager { get; }
        IWindow3D ActiveWindow { get; }
        LicenseConfiguration LicenseConfiguration { get; }
        ProgressContext ProgressContext { get; }
        Uri LayoutUri { get; }
        bool Initialized { get; }
        event EventHandler<LayoutClosingEventArgs> LayoutClosing;
        event EventHandler InitializedChanged;
        object FindMaterial(string name, bool searchAll);
        void SetLayoutModified();
    }

    /// <summary>The host application: a world, a simulation, a selection, a material library and one 3D window.</summary>
    [Export(typeof(IApplication))]
    public class HostApplication : IApplication
    {
        private bool m_Initialized;

        public HostApplication()
            : this(new SelectionManager())
        {
        }

        [ImportingConstructor]
        public HostApplication(ISelectionManager selectionManager)
        {
            SelectionManager = selectionManager;
            World = new SimWorld();
            Simulation = new Simulation();
            ActiveWindow = new Window3D();
            LicenseConfiguration = new LicenseConfiguration();
            ProgressContext = new ProgressContext();
            Materials = new List<HostMaterial>();
        }

        public event EventHandler<LayoutClosingEventArgs> LayoutClosing;
        public event EventHandler InitializedChanged;

        public ISimWorld World { get; private set; }
        public ISimulation Simulation { get; private set; }
        public ISelectionManager SelectionManager { get; private set; }
        public IWindow3D ActiveWindow { get; private set; }
        public LicenseConfiguration LicenseConfiguration { get; private set; }
        public ProgressContext ProgressContext { get; private set; }

        /// <summary>Where the layout was loaded from / saved to (null for a new layout).</summary>
        public Uri LayoutUri { get; set; }

        /// <summary>The material library FindMaterial looks in.</summary>
        public IList<HostMaterial> Materials { get; private set; }

        /// <summary>True once the host finished starting up; setting it raises InitializedChanged.</summary>
        public bool Initialized
        {
            get { return m_Initialized; }
            set
            {
                if (m_Initialized != value)
                {
                    m_Initialized = value;
                    EventHandler handler = InitializedChanged;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>The material of that name in the library, or null. The flag (search beyond the library) is not interpreted.</summary>
        public object FindMaterial(string name, bool searchAll)
        {
            return Materials.FirstOrDefault(m => m.Name == name);
        }

        /// <summary>The host marks the layout as unsaved; the stand-in saves no layout.</summary>
        public void SetLayoutModified()
        {
        }
    }

    public class HostMaterial
    {
        public HostMaterial(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>Progress of a long host operation, 0..1.</summary>
    public class ProgressContext
    {
        public double Value { get; set; }
    }

    /// <summary>A licensed product feature.</summary>
    public class ProductFeature
    {
        public ProductFeature(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>The licensed product. The stand-in's product has no features, and nothing adds one.</summary>
    public class LicensedProduct
    {
        private static readonly ProductFeature[] s_NoFeatures = new ProductFeature[0];

        public IEnumerable<ProductFeature> Features { get { return s_NoFeatures; } }
    }

    /// <summary>The licence configuration of the application.</summary>
    public class LicenseConfiguration
    {
        public LicenseConfiguration()
        {
            MainProduct = new LicensedProduct();
        }

        public LicensedProduct MainProduct { get; private set; }
    }

    public interface ISimulation
    {
        bool IsValid { get; }
        bool IsRunning { get; }
        bool IsActive { get; }
        double Elapsed { get; }
        double SpeedFactor { get; }
        event EventHandler<EventArgs> SimulationStarted;
        event EventHandler<EventArgs> SimulationStopped;
        event EventHandler<EventArgs> SimulationReset;
        void Update();
        void Reset();
    }

    /// <summary>
    /// Simulation clock. Start/Stop run and halt it (raising SimulationStarted/SimulationStopped), Advance moves the
    /// clock while it runs (raising Updated), Reset stops it and returns to time 0 (raising SimulationReset).
    /// </summary>
    public class Simulation : ISimulation
    {
        public Simulation()
        {
            SpeedFactor = 1.0;
            IsValid = true;
        }

        public event EventHandler<EventArgs> SimulationStarted;
        public event EventHandler<EventArgs> SimulationStopped;
        public event EventHandler<EventArgs> SimulationReset;

        /// <summary>Raised by Update and Advance: the scene is brought to the current time.</summary>
        public event EventHandler<EventArgs> Updated;

        public bool IsValid { get; private set; }
        public bool IsRunning { get; private set; }
        public double Elapsed { get; private set; }
        public double SpeedFactor { get; set; }

        /// <summary>Running, or stopped at a time other than the start.</summary>
        public bool IsActive { get { return IsRunning || Elapsed > 0; } }

        public void Start()
        {
            if (IsRunning)
            {
                return;
            }
            IsRunning = true;
            Raise(SimulationStarted);
        }

        public void Stop()
        {
            if (!IsRunning)
            {
                return;
            }
            IsRunning = false;
            Raise(SimulationStopped);
        }

        /// <summary>Advances the clock by seconds of simulated time (only while running).</summary>
        public void Advance(double seconds)
        {
            if (!IsRunning || seconds <= 0)
            {
                return;
            }
            Elapsed += seconds;
            Raise(Updated);
        }

        public void Update()
        {
            Raise(Updated);
        }

        public void Reset()
        {
            Stop();
            Elapsed = 0;
            Raise(SimulationReset);
        }

        private void Raise(EventHandler<EventArgs> handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    public interface ISimulationService
    {
        void ResetSimulation();
    }

    [Export(typeof(ISimulationService))]
    public class SimulationService : ISimulationService
    {
        private readonly IApplication m_Application;

        [ImportingConstructor]
        public SimulationService(IApplication application)
        {
            m_Application = application;
        }

        public void ResetSimulation()
        {
            m_Application.Simulation.Reset();
        }
    }

    public enum ImageFormat
    {
        FORMAT_BMP,
        FORMAT_JPG,
        FORMAT_PNG,
    }

    public interface ICamera
    {
    }

    /// <summary>A pinhole camera: its frame in the world (looking along its A axis), vertical field of view, image height.</summary>
    public class HostCamera : ICamera
    {
        public HostCamera()
        {
            Position = new Matrix();
            FieldOfView = 45.0;
            ImageHeight = 768;
        }

        public Matrix Position { get; set; }
        public double FieldOfView { get; set; }
        public int ImageHeight { get; set; }
    }

    public interface IWindow3D
    {
        ICamera Camera { get; }
        void Render();
        void SaveScreenshot(string fileName, ImageFormat format, int width, int height, bool whiteBackground);
        double GetProjectedPointPixelSize(Vector3 point);
    }

    public class Window3D : IWindow3D
    {
        private readonly HostCamera m_Camera = new HostCamera();

        public ICamera Camera { get { return m_Camera; } }

        /// <summary>The host redraws the view; the stand-in draws no 3D scene.</summary>
        public void Render()
        {
        }

        /// <summary>
        /// Saves the view as an image file. The stand-in draws no 3D scene: the picture is the empty view, filled with
        /// the background (white, or the view's grey).
        /// </summary>
        public void SaveScreenshot(string fileName, ImageFormat format, int width, int height, bool whiteBackground)
        {
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(width, height))
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    g.Clear(whiteBackground ? System.Drawing.Color.White : System.Drawing.Color.LightGray);
                }
                System.Drawing.Imaging.ImageFormat f = format == ImageFormat.FORMAT_JPG ? System.Drawing.Imaging.ImageFormat.Jpeg
                    : format == ImageFormat.FORMAT_PNG ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Bmp;
                bitmap.Save(fileName, f);
            }
        }

        /// <summary>World size of one pixel at the point's depth in front of the camera.</summary>
        public double GetProjectedPointPixelSize(Vector3 point)
        {
            Matrix cam = m_Camera.Position;
            double depth = Math.Abs(Vector3.Dot(point - cam.GetP(), cam.GetA()));
            return 2.0 * depth * Math.Tan(m_Camera.FieldOfView * Math.PI / 360.0) / m_Camera.ImageHeight;
        }
    }
}
