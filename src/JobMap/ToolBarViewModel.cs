/*
 * Holds one named toolbar's statement action items and works out whether the toolbar should be
 * shown as usable. The visibility of the toolbar and of each item is stored in the general
 * settings INI file, under the "Toolbars" section keyed by toolbar name and the "Buttons" section
 * keyed by item Id. Adding an item subscribes to its CanExecuteChanged and PropertyChanged events,
 * so IsVisibleAndUsable is recomputed when an item's executability or IsVisible changes. Removing
 * an item or disposing the toolbar unsubscribes from those events.
 */
using NordaVio.Applications.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using System.ComponentModel;
using System.ComponentModel.Composition;

namespace NordaVio.Applications.JobMap
{
    public class ToolBarViewModel : PropertyChangedBase, IDisposable
    {
        private JobMapsViewModel m_JobMaps;

        private string m_Name;
        /// <summary>
        /// Items are keyed by their Id, which is also their key in the Buttons section.
        /// </summary>
        private ObservableKeyedCollection<string, IStatementActionItem> m_Items;

        private bool m_IsVisible;
        private bool m_IsVisibleAndUsable;


        public ToolBarViewModel(string name)
        {
            m_IsVisible = true;
            // m_JobMaps and m_Items must be set before IsVisible is assigned below, because a
            // changed IsVisible runs UpdateIsVisibleAndUsable, which reads both.
            m_JobMaps = JobMapsViewModel.GlobalJobMaps;
            m_Name = name;
            m_Items = new ObservableKeyedCollection<string, IStatementActionItem>((sai) => sai.Id);

            IniFile ini = new IniFile(m_JobMaps.SettingsGeneral.IniFileName);
            // The current value, true, is the default when the INI file has no entry for this
            // toolbar.
            IsVisible = ini.ReadIniBool("Toolbars", Name, IsVisible);
        }

        #region Properties
        public string Name
        {
            get { return m_Name; }
            set
            {
                m_Name = value;
                NotifyOfPropertyChange("Name");
            }
        }
        public ObservableKeyedCollection<string, IStatementActionItem> Items
        {
            get { return m_Items; }
            set
            {
                m_Items = value;
                NotifyOfPropertyChange("Items");
            }
        }
        public bool IsVisible
        {
            get { return m_IsVisible; }
            set
            {
                if (value != m_IsVisible)
                {
                    m_IsVisible = value;
                    NotifyOfPropertyChange("IsVisible");
                    UpdateIsVisibleAndUsable();
                }
            }
        }

        #region StructureCommand
        public void SaveVisibility()
        {
            IniFile ini = new IniFile(m_JobMaps.SettingsGeneral.IniFileName);
            ini.WriteIniBool("Toolbars", Name, IsVisible);

            // Every item writes to the same "Buttons" section, so items with equal Id on different
            // toolbars share one key.
            foreach (IStatementActionItem item in Items)
            {
                ini.WriteIniBool("Buttons", item.Id, item.IsVisible);
            }
        }
        public void ReloadVisibility()
        {
            IniFile ini = new IniFile(m_JobMaps.SettingsGeneral.IniFileName);
            IsVisible = ini.ReadIniBool("Toolbars", Name, IsVisible);

            foreach (IStatementActionItem item in Items)
            {
                item.IsVisible = ini.ReadIniBool("Buttons", item.Id, item.IsVisible);
            }
        }
        #endregion
        #region IsVisibleAndUsable
        public bool IsVisibleAndUsable
        {
            get { return m_IsVisibleAndUsable; }
            set
            {
                if (value != m_IsVisibleAndUsable)
                {
                    m_IsVisibleAndUsable = value;
                    NotifyOfPropertyChange("IsVisibleAndUsable");
                }
            }
        }
        private void UpdateIsVisibleAndUsable()
        {
            // While the simulation runs the stored value is left as it was, so changes made during
            // a run show only when a later event triggers a recompute.
            if (m_JobMaps.LANDALIASim.Simulation.IsRunning)
                return;
            bool isEnabled = false;
            foreach (IStatementActionItem item in Items)
            {
                // Becomes true once any item is both visible and executable; with one hidden item
                // and one visible item whose CanExecute(null) is false, the result stays false.
                isEnabled = isEnabled || (item.IsVisible && item.CanExecute(null));
            }
            // A hidden toolbar is never usable, whatever its items report.
            isEnabled = isEnabled && IsVisible;
            IsVisibleAndUsable = isEnabled;
        }
        #endregion
        #endregion

        #region Add/Remove StatementActionItem
        public void AddStatementActionItem(IStatementActionItem item)
        {
            Items.Add(item);
            item.CanExecuteChanged += item_CanExecuteChanged;
            item.PropertyChanged += item_PropertyChanged;
            UpdateIsVisibleAndUsable();
        }
        internal void RemoveStatementActionItem(IStatementActionItem item)
        {
            Items.Remove(item);
            item.CanExecuteChanged -= item_CanExecuteChanged;
            item.PropertyChanged -= item_PropertyChanged;
        }
        private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsVisible changes matter here, because no other item property feeds into
            // usability.
            if ("IsVisible".Equals(e.PropertyName, StringComparison.InvariantCultureIgnoreCase))
                UpdateIsVisibleAndUsable();
        }
        private void item_CanExecuteChanged(object sender, EventArgs e)
        {
            UpdateIsVisibleAndUsable();
        }
        #endregion

        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && m_Items != null)
            {
                // Takes a snapshot because RemoveStatementActionItem removes from m_Items while
                // the loop is running.
                IStatementActionItem[] items = m_Items.ToArray();
                foreach (IStatementActionItem item in items)
                {
                    RemoveStatementActionItem(item);
                }
            }
        }
    }
}
