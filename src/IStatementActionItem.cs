/*
 * Describes a toolbar action that is both a WPF command and a change-notifying object, with
 * visibility, ordering, an id and an explicit EvaluateCanExecute hook.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace NordaVio.Applications
{
    // ----------------------------------------------------------
    public interface IStatementActionItem : ICommand, INotifyPropertyChanged
    {
        string ImageSvg { get; }
        string ToolTip { get; }
        bool IsVisible { get; set; }
        bool Usable { get; }
        string Id { get; }
        string ToolbarName { get; set; }
        double Order { get; set; }
        void EvaluateCanExecute();
    }
}
