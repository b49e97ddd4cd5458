/*
 * A safety zone cell space that reads itself from an XmlElement and writes itself under a given
 * element of a document.
 */
using System.Xml;
namespace NordaVio.Applications.ViewModels {
    // =====================================================================
    public interface ISafetyZoneCellSpace {

        // ------------------------------------------------------------
        void xmlImport(XmlElement child2); 

        void xmlAdd(XmlElement rangeMonitoring, XmlDocument odoc);
 }
}
