/*
 * Lets a statement view model expose the IStatement it wraps inside it.
 */
using VisualComponents.Create3D;
namespace NordaVio.Applications.JobMap.ViewModels
{
    // ---------------------------------------------------------------------
    public interface IInnerStatement
    {
        IStatement InnerStatement { get; }
    }
}
