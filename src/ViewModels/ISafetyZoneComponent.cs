/*
 * A disposable safety zone wrapper around a simulation component that can delete it and supply a
 * WPF context menu.
 */
using Create3D=VisualComponents.Create3D;
using System;
using System.Windows.Controls;
namespace NordaVio.Applications.ViewModels
{
    // =====================================================================================
    public interface ISafetyZoneComponent:IDisposable {
        
        Create3D::ISimComponent Component { get; }
        void Delete();
        ContextMenu GetContextMenu();
    }
}
