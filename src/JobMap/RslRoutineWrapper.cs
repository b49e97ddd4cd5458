/*
 * Wraps one routine for a tree view, keeping a keyed list of statement wrappers in step with the
 * routine's statements and forwarding name changes as property-change notifications. The
 * constructor builds the children from the routine's current statements and subscribes to its add,
 * move and removing events. Those handlers then insert, reorder or drop wrappers so the child
 * order follows the statement order. Dispose removes the subscriptions and disposes every child
 * wrapper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using NordaVio.Applications.Helpers;
using VisualComponents.Create3D;

namespace NordaVio.Applications.JobMap
{
  public class RslRoutineWrapper :  Caliburn.Micro.PropertyChangedBase, IDisposable
  {
    #region Private data

    IRoutine m_Routine;
    RslMapViewModel m_RslMap;
    IProperty m_NameProp;

    bool m_isExpanded;
    bool m_isSelected;
    private ObservableKeyedCollection<IStatement, RslStatementWrapper> m_Children;
    private bool m_IsExecuting;

    #endregion Private data

    #region Constructors

    public RslRoutineWrapper(IRoutine r, RslMapViewModel rslMap)
    {
      m_RslMap = rslMap;
      m_Routine = r;
      // Children is created inside RegisterStatementScope, so this call must come before anything
      // reads Children.
      RegisterStatementScope(r);
      m_NameProp = m_Routine.GetProperty("Name");
      m_NameProp.PropertyChanged += RslRoutineWrapper_PropertyChanged;
    }

    /// <summary>
    /// Any change reported by the routine's Name property is raised as a Name change, so bindings
    /// re-read the routine's current name.
    /// </summary>
    private void RslRoutineWrapper_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      NotifyOfPropertyChange("Name");
    }

    #endregion Constructors

    public IRoutine Routine
    {
      get
      {
        return m_Routine;
      }
    }

    public string Name
    {
      get { return m_Routine.Name; }
    }

    public static string GetImageSvg()
    {
        return "F0  M 0,0z  M16,16z   M 9,7 l -1,0 0,-1 -1.5,0 -0.5,0.5 0,1.5 1.5,0 1.5,0 0,4 -2,0 -2,0 0,-1 0,-1 1,-0 0,1 2,0  0,-2  -1.5,0 -1.5,0 0,-1.5 0,-1.5 1,-1 3,0 c 0,0 0,1 0,2 z M 3,2 l 7,0 3,3 0,9 -10,0 z m 9,4 -3,0 0,-3 -5,0 0,10 8,0 z M 10,3.5 l 0,1.5 1.5,0 z";
    }

    public string ImageSvg
    {
        get
        {
            return GetImageSvg();
        }
    }

    public virtual bool IsExpanded
    {
      get
      {
        return m_isExpanded;
      }
      set
      {
        if (value != m_isExpanded)
        {
          m_isExpanded = value;
          NotifyOfPropertyChange("IsExpanded");
        }
      }
    }
    
    public bool IsSelected
    {
      get
      {
        return m_isSelected;
      }
      set
      {
        // The field is assigned on every set, but listeners hear of it only when the value
        // actually changes.
        bool notify = (value != m_isSelected);
        m_isSelected = value;
        if (notify)
          NotifyOfPropertyChange("IsSelected");
      }
    }

    /// <summary>
    /// collection of child statements -- may be empty, never null.
    /// </summary>
    public ObservableKeyedCollection<IStatement, RslStatementWrapper> Children
    {
      get { return m_Children; }
    }


    #region RegisterStatementScope( ss ), AddStatement()
    /// <param name="ss">Scope to iterate ( is Null then Children is empty )</param>
    protected void RegisterStatementScope( IStatementScope ss )
    {
      // The key selector makes each wrapper findable by its IStatement, which the removing and
      // moving handlers rely on.
      m_Children = new ObservableKeyedCollection<IStatement, RslStatementWrapper>
        ( rw => rw.Statement );

      if (ss != null)
      {
        ss.StatementAdded += StatementAdded;
        ss.StatementMoved += StatementMoved;
        ss.StatementRemoving += StatementRemoving;

        foreach (IStatement item in ss.Statements)
        {
          AddStatement(item);
        }
      }
    }

    private void AddStatement(IStatement statement)
    {
      m_Children.Add(new RslStatementWrapper(statement));
    }

    /// <summary>
    /// A statement with no wrapper here is ignored; otherwise its wrapper is dropped from the list
    /// before being disposed.
    /// </summary>
    private void StatementRemoving(object sender, StatementRemovingEventArgs e)
    {
      if (m_Children.Contains(e.Statement))
      {
        RslStatementWrapper w = m_Children[e.Statement];
        m_Children.Remove(e.Statement);
        w.Dispose();
      }
    }

    private void StatementMoved(object sender, StatementMovedEventArgs e)
    {
      // Moves whose old scope is not a routine are ignored entirely, and so is an old routine that
      // the map returns as null.
      if (!(e.OldScope is IRoutine))
        return;
      var oldRoutine = m_RslMap.Routines[(IRoutine)e.OldScope];
      if (oldRoutine == null)
        return;

      // When the old and new routines differ, the old wrapper is disposed and a fresh one is
      // inserted here at the new index.
      if (oldRoutine != this)
      {
        if (oldRoutine.Children.Contains(e.Statement))
        {
          RslStatementWrapper w = oldRoutine.Children[e.Statement];
          oldRoutine.Children.Remove(e.Statement);
          w.Dispose();
        }
        this.Children.Insert(e.NewIndex, new RslStatementWrapper(e.Statement));
      }
      else
      {
        // Within one routine the existing wrapper is reused: for example, moving from index 0 to 2
        // in [A,B,C] removes A and then inserts it at index 2, giving [B,C,A].
        var temp = this.Children[e.OldIndex];
        this.Children.Remove(temp);
        this.Children.Insert(e.NewIndex, temp);
      }
    }

    private void StatementAdded(object sender, StatementAddedEventArgs e)
    {
      // It is not clear why RSL could be adding null statements.
      if (e.Statement == null)
        return;
      // The index comes from the parent scope's own statement list. For example, if X is inserted
      // into [A,B,C] at position 1, IndexOf returns 1, and the wrapper list becomes [A,X,B,C] to
      // match.
      int i = e.Statement.ParentScope.Statements.IndexOf(e.Statement);
      this.Children.Insert(i, new RslStatementWrapper(e.Statement));
    }
    #endregion RegisterStatementScope( ss )

    public bool IsExecuting
    {
      get { return m_IsExecuting; }
      set
      {
        // Unlike IsSelected, this raises a notification on every set, even when the value is
        // unchanged.
        m_IsExecuting = value;
        NotifyOfPropertyChange("IsExecuting");
      }
    }

    #region IDisposable Members

    public void Dispose()
    {
      Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (m_NameProp != null)
      {
        m_NameProp.PropertyChanged -= RslRoutineWrapper_PropertyChanged;
        m_NameProp = null;
      }

      if (m_Routine != null)
      {
        m_Routine.StatementAdded -= StatementAdded;
        m_Routine.StatementMoved -= StatementMoved;
        m_Routine.StatementRemoving -= StatementRemoving;
      }

      // Each child is disposed before the list is cleared, so the wrappers can release their own
      // resources.
      if (Children != null)
      {
        foreach (RslStatementWrapper item in Children)
        {
          item.Dispose();
        }
        Children.Clear();
      }
    }

    #endregion IDisposable Members

  }

}
