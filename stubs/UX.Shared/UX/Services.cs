// Stand-in for the host API (VisualComponents.UX.Shared): UX services the plug-in imports or gets from IoC.
// Plain in-memory implementations for the example host's MEF container: SelectionManager, RenderService,
// TranslationRotationService (+ a non-visual manipulation target), ManipulateViewModel, RibbonViewModel,
// ApplicationSettingService, ApplicationStatusService, CommandRegistry. No 3D view, no ribbon UI.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using VisualComponents.Create3D;

namespace VisualComponents.UX.Shared
{
    /// <summary>The host's current selection.</summary>
    public interface ISelectionManager
    {
        event EventHandler SelectionChanged;
        void SetSelection(object item, bool raiseSelectionChanged = true);
        void Clear();
        T GetSelected<T>();
    }

    [Export(typeof(ISelectionManager))]
    public class SelectionManager : ISelectionManager
    {
        private readonly List<object> m_Selection = new List<object>();

        public event EventHandler SelectionChanged;

        /// <summary>Replaces the selection by <paramref name="item"/> (nothing when null).</summary>
        public void SetSelection(object item, bool raiseSelectionChanged = true)
        {
            m_Selection.Clear();
            if (item != null)
            {
                m_Selection.Add(item);
            }
            if (raiseSelectionChanged)
            {
                OnSelectionChanged();
            }
        }

        public void Clear()
        {
            if (m_Selection.Count == 0)
            {
                return;
            }
            m_Selection.Clear();
            OnSelectionChanged();
        }

        /// <summary>The first selected object of type T, or default(T).</summary>
        public T GetSelected<T>()
        {
            return m_Selection.OfType<T>().FirstOrDefault();
        }

        private void OnSelectionChanged()
        {
            EventHandler handler = SelectionChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>Asks the host to redraw its 3D views.</summary>
    public interface IRenderService
    {
        void RequestRender();
    }

    /// <summary>The host redraws its 3D views; the stand-in has none.</summary>
    [Export(typeof(IRenderService))]
    public class RenderService : IRenderService
    {
        public void RequestRender()
        {
        }
    }

    /// <summary>What the move/rotate tool drags.</summary>
    public interface IManipulationTarget
    {
        Matrix HandleReferenceInWorld { get; set; }
        event EventHandler TransformationChanged;
    }

    /// <summary>A manipulation target without a 3D object: a frame in world coordinates.</summary>
    public class NonvisualManipulationTarget : IManipulationTarget
    {
        private Matrix m_HandleReferenceInWorld = new Matrix();

        public event EventHandler TransformationChanged;

        public Matrix HandleReferenceInWorld
        {
            get { return m_HandleReferenceInWorld; }
            set
            {
                m_HandleReferenceInWorld = value;
                EventHandler handler = TransformationChanged;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }
    }

    /// <summary>The host's move/rotate tool.</summary>
    public interface ITranslationRotationService
    {
        IManipulationTarget Target { get; set; }
        Matrix Position { get; set; }
        IManipulationTarget CreateNonvisualManipulationTarget();
    }

    /// <summary>Plain tool: setting Position moves the current target (as dragging the tool would).</summary>
    [Export(typeof(ITranslationRotationService))]
    public class TranslationRotationService : ITranslationRotationService
    {
        private Matrix m_Position = new Matrix();

        public IManipulationTarget Target { get; set; }

        public Matrix Position
        {
            get { return m_Position; }
            set
            {
                m_Position = value;
                if (Target != null)
                {
                    Target.HandleReferenceInWorld = value;
                }
            }
        }

        public IManipulationTarget CreateNonvisualManipulationTarget()
        {
            return new NonvisualManipulationTarget();
        }
    }

    /// <summary>Modes of the move/rotate tool.</summary>
    public enum ManipulationMode
    {
        Translate,
        Translation
    }

    /// <summary>The host's manipulation (jog) panel.</summary>
    public interface IManipulateViewModel
    {
        ManipulationMode ActiveManipulationMode { get; set; }
        bool IsJogEnabled { get; }
    }

    [Export(typeof(IManipulateViewModel))]
    public class ManipulateViewModel : IManipulateViewModel
    {
        public ManipulateViewModel()
        {
            IsJogEnabled = true;
        }

        public ManipulationMode ActiveManipulationMode { get; set; }

        /// <summary>Whether jogging is possible (the host clears it e.g. while a gripper holds a part).</summary>
        public bool IsJogEnabled { get; set; }
    }

    /// <summary>The host's ribbon.</summary>
    public interface IRibbonViewModel
    {
        string ActiveTab { get; set; }
    }

    [Export(typeof(IRibbonViewModel))]
    public class RibbonViewModel : IRibbonViewModel
    {
        public string ActiveTab { get; set; }
    }

    /// <summary>The host's application settings (options backstage).</summary>
    public interface IApplicationSettingService
    {
    }

    [Export(typeof(IApplicationSettingService))]
    public class ApplicationSettingService : IApplicationSettingService
    {
    }

    /// <summary>The host's status bar service.</summary>
    public interface IApplicationStatusService
    {
    }

    [Export(typeof(IApplicationStatusService))]
    public class ApplicationStatusService : IApplicationStatusService
    {
    }

    /// <summary>The host's command registry.</summary>
    public interface ICommandRegistry
    {
    }

    [Export(typeof(ICommandRegistry))]
    public class CommandRegistry : ICommandRegistry
    {
    }
}
