using System.Collections.Generic;
using System.Globalization;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;

namespace NordaVio.Applications.JobMap.Helpers
{
    /// <summary>
    /// One KRL import template: how a command is recognised in a SRC file (start, second line, end, footer)
    /// and which parameters and DAT declarations are read from the lines found.
    /// The template file is an ini file:
    /// [Command] CommandType, Order, RegexStart, RegexSecondLine, RegexEnd, RegexBeforeEnd, LineCountCheck,
    ///           RegexFooterStart, RegexFooterNextChildStart, RegexFooterSecondLine, RegexFooterEnd, RegexFooterBeforeEnd,
    ///           KrlImportFunctionName
    /// [Data1..n] Name, Regex, Prefix, IncludesPrefix, VarType
    /// [Parameter1..n] Name, SubName, Regex, FixedValue, UseDataName, UseAlternateSetValue, PointPos, PointFdat
    /// A file without CommandType is no import template.
    /// </summary>
    public class CommandRegex
    {
        private const string C_SECTION_COMMAND = "Command";
        private const string C_SECTION_DATA = "Data";
        private const string C_SECTION_PARAMETER = "Parameter";

        #region Properties

        public string CommandType { get; private set; }
        public int Order { get; private set; }

        public string RegexStart { get; private set; }
        public string RegexSecondLine { get; private set; }
        public string RegexEnd { get; private set; }
        public string RegexBeforeEnd { get; private set; }
        public int LineCountCheck { get; private set; }

        public string RegexFooterStart { get; private set; }
        public string RegexFooterNextChildStart { get; private set; }
        public string RegexFooterSecondLine { get; private set; }
        public string RegexFooterEnd { get; private set; }
        public string RegexFooterBeforeEnd { get; private set; }

        public string KrlImportFunctionName { get; private set; }

        /// <summary>
        /// the command created for the last match of this template (the open command of a footer)
        /// </summary>
        public IkbJobMapCommand LastLoadedJobMapCommand { get; set; }

        /// <summary>
        /// DAT declarations, by their name
        /// </summary>
        public Dictionary<string, DataRegex> DataRegexes { get; private set; }

        /// <summary>
        /// parameters, by their section, in the order of the file
        /// </summary>
        public Dictionary<string, ParameterRegex> ParameterRegexes { get; private set; }

        #endregion

        #region Constructors

        public CommandRegex(string templateFile)
        {
            IniFile ini = new IniFile(templateFile);

            CommandType = ini.ReadIniString(C_SECTION_COMMAND, "CommandType", "");
            Order = ini.ReadIniLong(C_SECTION_COMMAND, "Order", 0);
            RegexStart = ini.ReadIniString(C_SECTION_COMMAND, "RegexStart", "");
            RegexSecondLine = ini.ReadIniString(C_SECTION_COMMAND, "RegexSecondLine", "");
            RegexEnd = ini.ReadIniString(C_SECTION_COMMAND, "RegexEnd", "");
            RegexBeforeEnd = ini.ReadIniString(C_SECTION_COMMAND, "RegexBeforeEnd", "");
            LineCountCheck = ini.ReadIniLong(C_SECTION_COMMAND, "LineCountCheck", 0);
            RegexFooterStart = ini.ReadIniString(C_SECTION_COMMAND, "RegexFooterStart", "");
            RegexFooterNextChildStart = ini.ReadIniString(C_SECTION_COMMAND, "RegexFooterNextChildStart", "");
            RegexFooterSecondLine = ini.ReadIniString(C_SECTION_COMMAND, "RegexFooterSecondLine", "");
            RegexFooterEnd = ini.ReadIniString(C_SECTION_COMMAND, "RegexFooterEnd", "");
            RegexFooterBeforeEnd = ini.ReadIniString(C_SECTION_COMMAND, "RegexFooterBeforeEnd", "");
            KrlImportFunctionName = ini.ReadIniString(C_SECTION_COMMAND, "KrlImportFunctionName", "");

            DataRegexes = new Dictionary<string, DataRegex>();
            for (int i = 1; ; i++)
            {
                string section = C_SECTION_DATA + i.ToString(CultureInfo.InvariantCulture);
                string name = ini.ReadIniString(section, "Name", "");
                if (name == "")
                {
                    break;
                }
                DataRegexes[name] = new DataRegex(ini, section);
            }

            ParameterRegexes = new Dictionary<string, ParameterRegex>();
            for (int i = 1; ; i++)
            {
                string section = C_SECTION_PARAMETER + i.ToString(CultureInfo.InvariantCulture);
                ParameterRegex parameter = new ParameterRegex(ini, section);
                if (parameter.ParameterName == "")
                {
                    break;
                }
                ParameterRegexes.Add(section, parameter);
            }
        }

        /// <summary>
        /// copy of a template, kept while its command is open (waits for its footer)
        /// </summary>
        public CommandRegex(CommandRegex other)
        {
            CommandType = other.CommandType;
            Order = other.Order;
            RegexStart = other.RegexStart;
            RegexSecondLine = other.RegexSecondLine;
            RegexEnd = other.RegexEnd;
            RegexBeforeEnd = other.RegexBeforeEnd;
            LineCountCheck = other.LineCountCheck;
            RegexFooterStart = other.RegexFooterStart;
            RegexFooterNextChildStart = other.RegexFooterNextChildStart;
            RegexFooterSecondLine = other.RegexFooterSecondLine;
            RegexFooterEnd = other.RegexFooterEnd;
            RegexFooterBeforeEnd = other.RegexFooterBeforeEnd;
            KrlImportFunctionName = other.KrlImportFunctionName;
            LastLoadedJobMapCommand = other.LastLoadedJobMapCommand;
            DataRegexes = new Dictionary<string, DataRegex>(other.DataRegexes);
            ParameterRegexes = new Dictionary<string, ParameterRegex>(other.ParameterRegexes);
        }

        #endregion
    }
}
