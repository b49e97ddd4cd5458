/*
 * Gathers all statement action toolbars into one shared, exported docking pane and routes action
 * items to them by ToolbarName. After the composition container supplies every exported
 * IStatementActionItem, OnImportsSatisfied adds the items one by one. It creates a
 * ToolBarViewModel the first time a toolbar name appears, then restores each item's saved
 * visibility from the INI file. The list and collection members forward directly to ToolBars,
 * which is keyed by toolbar name, and the visibility and dispose calls pass on to each toolbar.
 */
using NordaVio.Applications.Helpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using VisualComponents.UX.Shared;
using System.Windows.Controls;

namespace NordaVio.Applications.JobMap
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(ToolBarsViewModel))]
    [Export(typeof(IkbStatementToolbar))]
    [Export(typeof(IDockableScreen))]
    public class ToolBarsViewModel : DockableScreen, IDisposable, IList<ToolBarViewModel>, IPartImportsSatisfiedNotification, IkbStatementToolbar
    {
        [ImportingConstructor]
        public ToolBarsViewModel()
        {
            // Keyed by toolbar Name, which is what item.ToolbarName is matched against when items
            // are added or removed.
            ToolBars = new ObservableKeyedCollection<string, ToolBarViewModel>((tb) => tb.Name);
            DisplayName = "Statement Actions";
            PaneLocation = DesiredPaneLocation.Floating;
            IsPinned = true;
            PaneOrientation = Orientation.Horizontal;
            DesiredPanePosition = 1;
            TabGroupId = "";
            Height = double.NaN;
            ContextFilter = "Teach";
            PanelId = "JobMapToolBar";
        }

        public ObservableKeyedCollection<string, ToolBarViewModel> ToolBars { get; }

        /// <summary>
        /// Filled by the composition container before OnImportsSatisfied runs; that method
        /// enumerates it, so it must be set by then.
        /// </summary>
        [ImportMany(typeof(IStatementActionItem))]
        public IEnumerable<IStatementActionItem> m_ImportedStatementActionItems { get; set; }

        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && ToolBars != null)
            {
                // Disposing a toolbar only unsubscribes from its items and leaves ToolBars
                // unchanged, so the collection is not modified during this loop.
                foreach (ToolBarViewModel tb in ToolBars)
                {
                    tb.Dispose();
                }
                ToolBars.Clear();
            }
        }

        #region IList

        public int IndexOf(ToolBarViewModel item)
        {
            return ToolBars.IndexOf(item);
        }

        public void Insert(int index, ToolBarViewModel item)
        {
            ToolBars.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            ToolBars.RemoveAt(index);
        }

        public ToolBarViewModel this[int index]
        {
            get
            {
                return ToolBars[index];
            }
            set
            {
                ToolBars[index] = value;
            }
        }
        public ToolBarViewModel this[string index]
        {
            get
            {
                return ToolBars[index];
            }
        }
        #endregion

        #region ICollection
        public IEnumerator<ToolBarViewModel> GetEnumerator()
        {
            return ToolBars.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ToolBars.GetEnumerator();
        }

        public void Add(ToolBarViewModel item)
        {
            ToolBars.Add(item);
        }

        public void Clear()
        {
            ToolBars.Clear();
        }

        public bool Contains(ToolBarViewModel item)
        {
            return ToolBars.Contains(item);
        }

        public bool Contains(string item)
        {
            return ToolBars.Contains(item);
        }

        public void CopyTo(ToolBarViewModel[] array, int arrayIndex)
        {
            ToolBars.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return ToolBars.Count; }
        }

        public bool IsReadOnly
        {
            // The cast reaches the ICollection implementation of IsReadOnly on the keyed
            // collection.
            get { return ((ICollection<ToolBarViewModel>)ToolBars).IsReadOnly; }
        }

        public bool Remove(ToolBarViewModel item)
        {
            return ToolBars.Remove(item);
        }
        #endregion

        #region IkbStatementToolbar
        public ICollection<IStatementActionItem> StatementActionItems
        {
            get
            {
                // Builds a new flat list of all toolbars' items in toolbar order; adding to or
                // removing from it does not touch the toolbars.
                List<IStatementActionItem> list = new List<IStatementActionItem>();
                foreach (ToolBarViewModel tb in ToolBars)
                    list.AddRange(tb.Items);
                return list;
            }
        }

        public void AddStatementActionItem(IStatementActionItem item)
        {
            // Null items are ignored, so a null among the imported items does not stop the rest
            // from being added.
            if (item == null)
                return;
            ToolBarViewModel toolbar;
            if (ToolBars.Contains(item.ToolbarName))
            {
                toolbar = ToolBars[item.ToolbarName];
            }
            else
            {
                toolbar = new ToolBarViewModel(item.ToolbarName);
                ToolBars.Add(toolbar);
            }
            toolbar.AddStatementActionItem(item);
            IniFile ini = new IniFile(JobMapsViewModel.GlobalJobMaps.SettingsGeneral.IniFileName);
            // The saved visibility is applied only after the item is on its toolbar, so the item's
            // IsVisible change notification reaches the toolbar's handler and recomputes
            // IsVisibleAndUsable; an item with no INI entry keeps its own IsVisible.
            item.IsVisible = ini.ReadIniBool("Buttons", item.Id, item.IsVisible);
        }
        public void RemoveStatementActionItem(IStatementActionItem item)
        {
            ToolBarViewModel toolbar = ToolBars[item.ToolbarName];
            if (toolbar != null)
                toolbar.RemoveStatementActionItem(item);
        }
        public IStatementActionItem GetStatementActionItem(string id)
        {
            foreach (ToolBarViewModel tb in ToolBars)
            {
                // The first toolbar whose Items yields a non-null entry for the id wins; null
                // comes back when no toolbar has it.
                IStatementActionItem ret = tb.Items[id];
                if (ret != null)
                    return ret;
            }
            return null;
        }

        #endregion

        #region IPartImportsSatisfiedNotification
        public void OnImportsSatisfied()
        {
            // Items are added in the order the container supplies them, and that order also
            // decides the order in which new toolbars appear in ToolBars.
            foreach (IStatementActionItem item in m_ImportedStatementActionItems)
            {
                AddStatementActionItem(item);
            }
        }
        #endregion

        #region StructureCommand
        public void ReloadVisibility()
        {
            foreach (ToolBarViewModel tb in this)
            {
                tb.ReloadVisibility();
            }
        }
        public void SaveVisibility()
        {
            foreach (ToolBarViewModel tb in this)
            {
                tb.SaveVisibility();
            }
        }
        #endregion
    }
}
