/*
 * A toolbar holding statement action items, which are added, removed, listed as a collection or
 * looked up by string id.
 */
using NordaVio.Applications.JobMap;

namespace NordaVio.Applications.JobMap
{
    // ----------------------------------------------------------
    public interface IkbStatementToolbar
    {
        System.Collections.Generic.ICollection<IStatementActionItem> StatementActionItems { get; }
        void AddStatementActionItem(IStatementActionItem item);
        void RemoveStatementActionItem(IStatementActionItem item);
        IStatementActionItem GetStatementActionItem(string id);
    }
}
