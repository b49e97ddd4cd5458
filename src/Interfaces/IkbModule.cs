/*
 * Declares shared license and simulation enums and the contract each add-in module implements:
 * identity, version and folder data, license checking, and per-job-map code generation. IsUsed
 * says whether a module applies to a job map. The header and footer methods, for main and sub
 * files, each return source text, data text and a file name through out parameters, while
 * addToJobFile takes the job map with an ini file name and getHtmCode returns visualization code.
 */
using System;
using System.Windows.Controls;
using NordaVio.Applications.JobMap;

namespace NordaVio.Applications.Interfaces
{
    // -------------------------------------------------------------------------------
    public enum eLicenseState
    {
        /// <summary>
        /// Being 0, eLicInvalid is also what an unassigned eLicenseState field holds.
        /// </summary>
        eLicInvalid = 0, 
        eLicEvaluation,
        eLicFull
    }

    // -------------------------------------------------------------------------------
    [Flags]
    public enum eSimulationInfo
    {
        /// <summary>
        /// Values are distinct powers of two, so they combine with |: eSIMINFO_SKIPCHILDREN |
        /// eSIMINFO_FOOTER is 5, and a bit is tested with (info &amp; flag) != 0. eSIMINFO_NOINFO,
        /// being 0, means no bit is set and cannot be tested that way.
        /// </summary>
        eSIMINFO_NOINFO = 0,
        eSIMINFO_SKIPCHILDREN = 1,
        eSIMINFO_SKIPSIBLINGS = 2,
        eSIMINFO_FOOTER = 4,
        eSIMINFO_NOWAIT = 8,
        eSIMINFO_PREPROCESS = 16,
        eSIMINFO_NOEFFECTS = 32
    }

    // -------------------------------------------------------------------------------
    public enum eSimulationState
    {
        /// <summary>
        /// Plain sequential values, not flags, so states are compared with == rather than combined.
        /// </summary>
        eSIMSTATE_START = 0,
        eSIMSTATE_OK = 1,
        eSIMSTATE_END = 2
    }

    // -------------------------------------------------------------------------------
    // implemented in modules

    public interface IkbModule : IDisposable
    {
        // defaults -----------------------------------------------------------------
        string Name               { get; }            // name of the module
        string LicenseKey         { get; set; }
        string FullVersion        { get; }            // full version 
        /// <summary>
        /// The four version numbers are separate integers; nothing in this contract ties them to
        /// the FullVersion string.
        /// </summary>
        int MajorVersion          { get; }            // major version
        int MinorVersion          { get; }            // minor version
        int BuildVersion          { get; }            // build version
        int RevisionVersion       { get; }            // revision version
        string BuildDate          { get; }            // build date

        string InstallationFolder { get; }            // installation path of module
        string LocalDataFolder    { get; }            // local data folder
        string IniFileName        { get; }            // name of ini file
        // --------------------------------------------------------------------------
        // this is called upon initialization of the module
        void Initialize();

        /// <summary>
        /// Returns the license state and also reports an end date through endDate, which C# makes
        /// every implementation assign, even for an invalid license.
        /// </summary>
        eLicenseState VerifyLicense(out DateTime endDate);

        // --------------------------------------------------------------------------
        // check if this module should be used for this jobMap
        bool IsUsed(JobMapViewModel jobMap);

        // --------------------------------------------------------------------------
        // get headers
        void getKRLHeaders(JobMapViewModel jobMap, 
                             out string outSrcHeader,
                             out string outDatHeader,
                             out string outSrcHeaderFile);

        // --------------------------------------------------------------------------
        void getKRLFooters(JobMapViewModel jobMap, 
                             out string outSrcFooter,
                             out string outDatFooter,
                             out string outSrcFooterFile);

                
        // --------------------------------------------------------------------------
        // get headers for Sub file
        void getKRLHeadersSub(JobMapViewModel jobMap, 
                             out string outSrcHeader,
                             out string outDatHeader,
                             out string outSrcHeaderFile);

        // --------------------------------------------------------------------------
        void getKRLFootersSub(JobMapViewModel jobMap, 
                             out string outSrcFooter,
                             out string outDatFooter,
                             out string outSrcFooterFile);

                
        // --------------------------------------------------------------------------
        void addToJobFile(JobMapViewModel jobMap, string iniFileName);

        // --------------------------------------------------------------------------
        // get visualization code
        string getHtmCode(JobMapViewModel jobMap);
    }
}
