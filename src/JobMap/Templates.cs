/*
 * Resolves, reads and saves text templates stored per robot template version. Lookups try the user
 * templates directory first and fall back to the system one. Reads go through ReadTemplate, which
 * reports failures through the job maps messaging and returns fallback text instead of throwing.
 * Saves always go to the user directory, so a saved template takes precedence over the system copy
 * on later lookups.
 */
using System;
using System.IO;
using NordaVio.Applications.JobMap.Helpers;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Services;

namespace NordaVio.Applications.JobMap
{
    public static class Templates
    {
        public static string TemplateFullFileName(this JobMapViewModel jm, string FileName)
        {
            // The fallback path is returned without checking that it exists, so TemplateExists is
            // true when either copy exists; a name present only under the system directory yields
            // the system path.
            string fullName = Path.Combine(GenKrl.TemplatesDirUser, jm.Robot.CodeGenTemplatesVersion, FileName);
            if (! File.Exists(fullName))
                fullName = Path.Combine(GenKrl.TemplatesDirSystem, jm.Robot.CodeGenTemplatesVersion, FileName);
            return fullName;
        }
        public static string GetTemplateByFullName(this JobMapViewModel jm, string FullFileName)
        {
            return jm.ReadTemplate(FullFileName);
        }
        public static string GetTemplate(this JobMapViewModel jm, string FileName)
        {
            try
            {
                // ReadTemplate already catches read errors; this catch covers what can still throw
                // here, such as Path.Combine on a null version or file name.
                return jm.ReadTemplate(jm.TemplateFullFileName(FileName));
            }
            catch (Exception)
            {
                // no way to handle exceptions of the called function at this point
                return string.Empty;
            }
        }
        public static bool TemplateExists(this JobMapViewModel jm, string FileName)
        {
            return File.Exists(jm.TemplateFullFileName(FileName));
        }
        static string ReadTemplate(this JobMapViewModel jm, string FullFileName)
        {
            try
            {
                string sTxt;
                sTxt = File.ReadAllText(FullFileName);
                if (sTxt.UnixType())
                {
                    sTxt = sTxt.Replace("\n", "\r\n");
                }
                return sTxt;
            }
            catch (Exception)
            {
                jm.JobMaps.Msg.PrintErrMsg("ERR_TEMPLATE_NOT_FOUND", FullFileName, eHelpID.eIDH_ERR_FILEIO);
                // A failed read of a name ending in "src" returns a HALT line carrying the
                // localized message and the path, not an empty string.
                if (FullFileName.EndsWith("src", StringComparison.InvariantCultureIgnoreCase))
                    return "HALT ;" + jm.JobMaps.LanguageDatabase.GetStr("ERR_TEMPLATE_NOT_FOUND") + " " + FullFileName;
                return string.Empty;
            }
        }
        public static void SaveTemplate(this JobMapViewModel jm, string FileName, string sTxt)
        {
            string FullFileName = Path.Combine(GenKrl.TemplatesDirUser, jm.Robot.CodeGenTemplatesVersion, FileName);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FullFileName));
                File.WriteAllText(FullFileName, sTxt);
            }
            catch (Exception)
            {
                jm.JobMaps.Msg.PrintErrMsg("ERR_CANNOT_CREATE_FILE", FullFileName, eHelpID.eIDH_ERR_GENERAL);;
            }
        }
    }
}
