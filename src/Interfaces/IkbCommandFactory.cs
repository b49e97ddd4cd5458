/*
 * Builds job map commands for a JobMapViewModel, either from a saved XmlElement or from an
 * existing IStatement. Each LoadCommand overload reports success through its bool result and hands
 * the command back through the out parameter. C# forces out values to be assigned, so callers get
 * some value even on false and must test the result first.
 */
using System.Xml;
using VisualComponents.Create3D;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap;

namespace NordaVio.Applications.Interfaces {
    // -----------------------------------------------------------------------------------
    public interface IkbCommandFactory
    {
        // -------------------------------------------------------------------------------
        // load jobMapCommand
        // -------------------------------------------------------------------------------
        bool LoadCommand(JobMapViewModel jobMap, XmlElement xmlNode, out IkbJobMapCommand outJobMapCommand);

        // -------------------------------------------------------------------------------
        // load jobMapCommand
        // -------------------------------------------------------------------------------
        bool LoadCommand(JobMapViewModel jobMap, IStatement statement, out IkbJobMapCommand outJobMapCommand);
        
        // -------------------------------------------------------------------------------
        string Name { get; }
        string FullVersion { get; }
    }
}
