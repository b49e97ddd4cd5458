using NordaVio.Applications.JobMap;
using NordaVio.Applications.JobMap.Helpers;
using NordaVio.Applications.JobMap.JobMaps;
using NordaVio.Applications.Server;
using NordaVio.Applications.Services;
using System;
using System.IO;
using System.Windows;
using VisualComponents.Create3D;
using VisualComponents.Rendering3D;

namespace NordaVio.Applications.JobMap.Helpers
{
    /// <summary>
    /// Class GenDat. This class creates DAT file
    /// </summary>
    /// <remarks>4.1.254 added f726f05</remarks>
    public class GenDat
    {
        #region - Definitions -

        // For CheckOverWrite
        private const Boolean C_ACTION_CANCEL = true;
        private const Boolean C_ACTION_CONTINUE = false;

        #endregion

        #region - Member -

        /// <summary>
        /// our job map view model
        /// </summary>
        private JobMapViewModel m_Jobmap;
        #endregion

        #region - Constructor -
        /// <summary>
        /// Initializes a new instance of the <see cref="GenDat"/> class.
        /// </summary>
        /// <param name="jobmap">The jobmap.</param>
        /// <remarks>4.1.254 Added</remarks>
        public GenDat(JobMapViewModel jobmap)
        {
            m_Jobmap = jobmap;
        }
        #endregion

        #region - DAT-File -

        /// <summary>
        /// generates the DAT files in the proper directory; The file name is, automatically, based on the job map name
        /// </summary>
        /// <remarks>4.1.254 added</remarks>
        /// <remarks>4.2.1.1 renamed from genDatFile</remarks>
        public bool genConfigDatFile(out string fileName, ref bool bYesToAll)
        {
            fileName = string.Empty;
            try
            {

                // we use the output dir of the job
                var dir1 = m_Jobmap.JobInfo.OutputDir; ;
                fileName = Path.Combine(dir1, "$config.dat");
                return genConfigDatFile(fileName, ref bYesToAll);
            }
            catch (Exception e)
            // we cannot set the return value to false unless creation has been made
            {
                m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_CANNOT_CREATE_FILE", fileName + " : " + e.Message, eHelpID.eIDH_ERR_FILEIO);
                return C_ACTION_CANCEL;
            }
        }

        /// <summary>
        /// generates the the DAT file
        /// </summary>
        /// <param name="fileName">Name and filename</param>
        /// <param name="bYesToAll">yes to all (parameter will be changed in the case that OTa was set)</param>

        public bool genConfigDatFile(string fileName, ref bool bYesToAll)
        {
            try
            {
                // create directory if needed
                string dir1 = Path.GetDirectoryName(fileName);
                if (!Directory.Exists(dir1))
                {
                    try
                    {
                        Directory.CreateDirectory(dir1);
                    }
                    catch (Exception e)
                    {
                        m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_CANNOT_CREATE_DIRECTORY", dir1 + " : " + e.Message, eHelpID.eIDH_ERR_FILEIO);
                        return C_ACTION_CANCEL;
                    }
                }

                // overwrite?
                Boolean cancel;
                if (!GenKrl.RequestOverWrite(ref bYesToAll, fileName, out cancel))
                {

                    if (cancel)
                        return C_ACTION_CANCEL;
                    return C_ACTION_CONTINUE;
                }



                // create file
                using (StreamWriter sw = new StreamWriter(fileName))
                {
                    sw.Write(m_Jobmap.Robot.ControllerViewModel.generateConfigDat());

                }

                m_Jobmap.JobMaps.Msg.PrintMsg("MSG_FILE_CREATED", fileName);
                return C_ACTION_CONTINUE;
            }
            catch (Exception e)
            // we cannot set the return value to false unless creation has been made
            {
                m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_CANNOT_CREATE_FILE", fileName + " : " + e.Message, eHelpID.eIDH_ERR_FILEIO);
                return C_ACTION_CANCEL;
            }
        }
        #endregion
    }
}
