/*
 * Gathers can-execute checks from action items; Add takes each delegate by ref, so it can replace
 * the caller's delegate.
 */
using System;
using VisualComponents.UX.Shared;
using NordaVio.Applications;

namespace NordaVio.Applications.Utilities.ActionItems
{
    public interface ICanExecuteHelper
    {
        bool CanExecute();
        void Add(IActionItem action, ref Func<Boolean> canExecute);
        void Add(IStatementActionItem action, ref Predicate<object> canExecute);
    }
}
