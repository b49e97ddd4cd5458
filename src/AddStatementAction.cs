/*
 * Turns one toolbar button into a statement action item. The constructor builds a ButtonFile from
 * the button file name and node key. It copies the ButtonFile's image, tooltip key and visibility
 * into bindable properties, then registers the item with the can-execute helper. Every setter
 * raises a change notification for data binding. Execute forwards to the supplied delegate.
 * RaiseCanExecuteChanged refreshes both this item's own listeners and the ButtonFile's
 * RelayCommand, so controls bound to either one stay in step.
 */
using System;
using System.Windows.Input;
using VisualComponents.Create3D;
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Utilities.ActionItems;
using NordaVio.Applications.JobMap;

namespace NordaVio.Applications
{
    public class AddStatementAction : PropertyChangedBase, IStatementActionItem
    {
        protected VisualComponents.Create3D.ILocalizationService m_ls;
        protected JobMapsViewModel m_JobMaps;

        #region Properties
        /// <summary>
        /// Button description built once in the constructor and exposed read-only through
        /// ButtonFile. UserExecute in AddStatementActions reads its NodKey back to find the user
        /// command number.
        /// </summary>
        private ButtonFile m_bf;

        public string ImageSvg
        {
            get { return m_ImageSvg; }
            set { m_ImageSvg = value; NotifyOfPropertyChange("ImageSvg"); }
        }

        public string ToolTipKey
        {
            get { return m_TooltipKey; }
            set
            {
                m_TooltipKey = value;
                NotifyOfPropertyChange("ToolTipKey");
                // ToolTip is derived from this key, so a new key must also tell bindings that the
                // translated text changed.
                NotifyOfPropertyChange("ToolTip");
            }
        }

        public string ToolTip
        {
            // Looked up through the localization service on every read and never cached. Raising a
            // change notification is therefore enough to show the text in a new language.
            get { return m_ls.GetText(ToolTipKey); }
        }

        public bool IsVisible
        {
            get { return m_IsVisible; }
            set { m_IsVisible = value; NotifyOfPropertyChange("IsVisible"); }
        }

        public bool Usable
        {
            get { return m_Usable; }
            set { m_Usable = value; NotifyOfPropertyChange("Usable"); }
        }

        public string Id
        {
            get { return m_ID; }
            set { m_ID = value; NotifyOfPropertyChange("Id"); }
        }

        public string ToolbarName
        {
            get { return m_ToolbarName; }
            set { m_ToolbarName = value; NotifyOfPropertyChange("ToolbarName"); }
        }

        public double Order
        {
            get { return m_Order; }
            set { m_Order = value; NotifyOfPropertyChange("Order"); }
        }

        public ButtonFile ButtonFile
        {
            get { return m_bf; }
        }


        private string m_ImageSvg;
        private string m_TooltipKey;
        private bool m_IsVisible;
        private bool m_Usable;
        private string m_ID;
        private string m_ToolbarName;
        private double m_Order;
        #endregion

        #region ICommand Member
        /// <summary>
        /// Delegate run by Execute. It is the same delegate handed to the ButtonFile's
        /// RelayCommand, so both commands perform the same action.
        /// </summary>
        private Action<object> m_execute;
        private Predicate<object> m_canExecute;
        
        /// <summary>
        /// The ButtonFile gets its own RelayCommand, whose can-execute asks the helper's
        /// parameterless CanExecute. This object keeps executeA and whatever predicate the helper
        /// assigns through the ref argument below.
        /// </summary>
        public AddStatementAction(VisualComponents.Create3D.ILocalizationService ls, ICanExecuteHelper exechelper, JobMapsViewModel jobmaps, string id, string buttonfilename, string nodkey, Action<object> executeA, string toolbarname, double order, bool usable = true)
        {
            m_ls = ls;
            m_JobMaps = jobmaps;

            m_bf = new ButtonFile(
                buttonfilename,
                nodkey,
                m_JobMaps,
                new RelayCommand(executeA, param => exechelper.CanExecute())
                );
            ImageSvg = m_bf.ImageSvg;
            ToolTipKey = m_bf.ToolTipNoTrans;
            ToolbarName = toolbarname;
            Order = order;
            Id = id;
            Usable = usable;
            IsVisible = m_bf.Visibility;
      
            // Set to null before being passed by ref. If exechelper.Add leaves it unassigned,
            // CanExecute on this item returns true.
            m_canExecute = null;
            m_execute = executeA;
            exechelper.Add(this, ref m_canExecute);

            // Called once directly so the ToolTip binding picks up the text for the language
            // active now, then subscribed for every later language change.
            ls_LanguageChanged(null, null);
            ls.LanguageChanged += new EventHandler<LanguageChangedEventArgs>(ls_LanguageChanged);
        }

        private void ls_LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            NotifyOfPropertyChange("ToolTip");
        }

        public void EvaluateCanExecute()
        {
            RaiseCanExecuteChanged();
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute()
        {
            return this.CanExecute(null);
        }

        public bool CanExecute(object parameter)
        {
            // A null predicate means the item is always executable. Otherwise the parameter is
            // handed to the helper-supplied predicate unchanged.
            return m_canExecute == null || m_canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            m_execute(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            // The null check only skips raising when nothing is subscribed. The ButtonFile command
            // below is refreshed either way.
            if (CanExecuteChanged != null)
                CanExecuteChanged(this, null);

            m_bf.Command.RaiseCanExecuteChanged();
        }
        #endregion
    }
}
