/*
 * Disposable job map tied to a simulation component and robot executor; it generates its job and
 * can be cleared.
 */
using System;
using VisualComponents.Create3D;

namespace NordaVio.Applications.Interfaces
{
    public interface IkbJobMap : IDisposable
    {
		void GenerateJob();

        string Name { get; }
        ISimComponent Component { get; }
        IRobotExecutor RobotExecutor { get; }
        bool ClearJobMap();
    }
}
