/*
 * Contract for one node of a job map tree: it reads and writes itself as XML, emits job code,
 * steps motion interpolation and simulation, and binds to WPF through change notification and
 * IDataErrorInfo validation. Nodes link through Parent and the Children ObservableCollection, and
 * CanHaveAsParent and CanHaveAsChild answer whether a proposed link is allowed.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;
using System.Xml;
using VisualComponents.Create3D;
using NordaVio.Applications.JobMap;

namespace NordaVio.Applications.Interfaces
{
    // ------------------------------------------------------------------------
    // all jobmap commands must inherit from this interface
    public interface IkbJobMapCommand : IDisposable, IDataErrorInfo
                                      , INotifyPropertyChanged
    {
		void OnAddInitialize();

		void xmlGet(XmlElement xmlNode);
        /// <summary>
        /// System.Xml only lets a node join the document that created it, so the returned element
        /// has to come from the passed document or be imported into it.
        /// </summary>
        XmlElement xmlAdd(XmlElement xmlFatherElement, XmlDocument document);

		void GenerateJob(string jobFileName);
        bool GenerateCodeHeader(out string Src, out string Dat, out string templateFileName);
        bool GenerateCodeFooter(out string Src, out string Dat, out string templateFileName);

        void Edit();

        void UpdateRobotPosition(int pointIndex);

        double StartInterpolation(IMotionTarget from);

        /// <summary>
        /// target is passed by ref, so an implementation can replace the caller's motion target
        /// with another instance as well as change it.
        /// </summary>
        void Interpolate(double length, ref IMotionTarget target);

        void EndInterpolation();

        void ResetSimulationNode();

        /// <summary>
        /// state and info are ref so a node can read and update them; info is a flags value, so
        /// several eSimulationInfo bits may be set at once.
        /// </summary>
        void ProcessSimulationNode(out string PrintMessage, ref IMotionTarget motiontarget, ref eSimulationState state, ref eSimulationInfo info);

        void ProcessSimulationNode(IExecutor executor, bool footer);
		void ProcessSimulationNode(IExecutor executor);

		void NotifyOfPropertyChange(string propertyName);

		string nodKey { get; }
        string key { get; set; }
        string ImgKey { get; }
        string NodTxt { get; }
        string KeyWordJM { get; }
        bool AutoPopup { get; }
        bool IsExpanded { get; set; }
        bool IsSelected { get; set; }
        bool HasStartRangeMarker { get; set; }
        bool HasEndRangeMarker { get; set; }
        bool HasStartRangeMarkerInside { get; set; }
        bool HasEndRangeMarkerInside { get; set; }
        bool IsExecuting { get; set; }
        double ProcessTimeSEC { get; }
        string xmlElementKey { get; }
        bool CanHaveChildren { get; }
        ObservableCollection<IkbJobMapCommand> Children { get; }
        bool CanHaveAsParent(IkbJobMapCommand newParent);
        bool CanHaveAsChild(IkbJobMapCommand newChild);
        IkbJobMapCommand Parent { get; set; }
        int Level { get; }
        IStatement Statement { get; }
        JobMapViewModel Jobmap { get; }
        IStatementScope Scope { get; }
        object EncapsulatedObject { get; }
        string ImageSvg { get; }
        string ToolTip { get; }

		void OnReset();
	}
}
