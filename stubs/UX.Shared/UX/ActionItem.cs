// Stand-in for the host API (VisualComponents.UX.Shared): the ribbon/backstage action contract and the base class
// the plug-in's action items derive from. Plain in-memory class: it stores its id and tool tips and raises
// PropertyChanged / CanExecuteChanged; the host (or the example) calls Execute().
using System;
using Caliburn.Micro;
using VisualComponents.Create3D;

namespace VisualComponents.UX.Shared
{
    /// <summary>An action the host shows in its ribbon/backstage and executes.</summary>
    public interface IActionItem
    {
        string Id { get; }
        string ToolTipHeader { get; }
        string ToolTipContent { get; }
        bool CanExecute();
        void Execute();
        void Execute(PropertyCollection args);
        void EvaluateCanExecute();
        event EventHandler CanExecuteChanged;
    }

    /// <summary>Base of the exported action items.</summary>
    public abstract class ActionItem : PropertyChangedBase, IActionItem
    {
        private readonly string m_Id;
        private string m_ToolTipHeader;
        private string m_ToolTipContent;
        private IApplication m_Application;

        /// <summary>The test CanExecute() asks, when set (e.g. by a can-execute helper of the plug-in).</summary>
        protected Func<bool> canExecute;

        /// <summary>Action whose id is its type name.</summary>
        protected ActionItem()
            : this(null)
        {
        }

        protected ActionItem(string id)
        {
            m_Id = string.IsNullOrEmpty(id) ? GetType().Name : id;
        }

        public event EventHandler CanExecuteChanged;

        public string Id
        {
            get { return m_Id; }
        }

        public string ToolTipHeader
        {
            get { return m_ToolTipHeader; }
            set
            {
                m_ToolTipHeader = value;
                NotifyOfPropertyChange("ToolTipHeader");
            }
        }

        public string ToolTipContent
        {
            get { return m_ToolTipContent; }
            set
            {
                m_ToolTipContent = value;
                NotifyOfPropertyChange("ToolTipContent");
            }
        }

        /// <summary>The host application (taken from the IoC container on first use).</summary>
        public IApplication Application
        {
            get
            {
                if (m_Application == null)
                {
                    m_Application = IoC.Get<IApplication>();
                }
                return m_Application;
            }
        }

        public virtual bool CanExecute()
        {
            return canExecute == null || canExecute();
        }

        public virtual void Execute()
        {
        }

        /// <summary>Execution with arguments (e.g. from a script); without an override it runs Execute().</summary>
        public virtual void Execute(PropertyCollection args)
        {
            Execute();
        }

        /// <summary>Tells the host to query CanExecute() again.</summary>
        public void EvaluateCanExecute()
        {
            EventHandler handler = CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
