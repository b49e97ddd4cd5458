/*
 * Lets a statement view model hand out its linked job map command.
 */
using NordaVio.Applications.Interfaces;

namespace NordaVio.Applications.JobMap.ViewModels {

    // ======================================================================
    public interface IJobMapCommandStatement{
        IkbJobMapCommand JobMapCommand { get; }
    }
}
