using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NordaVio.Applications.Types;

namespace NordaVio.Applications.Helpers
{
    /// <summary>
    /// Reads variables from KRL data files ($config.dat, $machine.dat) and fills KRL line templates.
    /// A variable is found on its assignment line, with or without a declaration in front:
    ///   TOOL_DATA[1]={X 0.0,Y 0.0,Z 0.0,A 0.0,B 0.0,C 0.0}
    ///   DECL E6AXIS XHOME1={A1 0.0,A2 -90.0,A3 90.0,A4 0.0,A5 0.0,A6 0.0,E1 0.0,E2 0.0,E3 0.0,E4 0.0,E5 0.0,E6 0.0}
    ///   TOOL_NAME[1,]="Gripper"   TOOL_TYPE[1]=#TCP   $SOFTN_END[1]=-185.0
    /// The name asked for may include the type ("E6AXIS XHOME1"). Names are matched without regard to
    /// case; text after ';' (outside a string) is a comment. On failure errMsg is a language key.
    /// </summary>
    public static class modConfigDat
    {
        #region constants

        private const string ERR_FILE_NOT_FOUND = "ERR_FILE_NOT_FOUND";
        private const string ERR_VAR_NOT_FOUND = "ERR_VAR_NOT_FOUND";
        private const string ERR_VAR_INVALID_VALUE = "ERR_VAR_INVALID_VALUE";

        private static readonly string[] C_FRAME_MEMBERS = { "X", "Y", "Z", "A", "B", "C" };
        private static readonly string[] C_AXIS_MEMBERS = { "A1", "A2", "A3", "A4", "A5", "A6", "E1", "E2", "E3", "E4", "E5", "E6" };

        #endregion

        #region parse a file

        /// <summary>
        /// Finds the variable's assignment. name is the variable name as written in the file, value the text
        /// right of '=', size the text between the name's brackets ("1" for $SOFTN_END[1]) and structNames the
        /// member names of a structure value, separated by commas.
        /// </summary>
        public static bool ParseFileForVar(string fileName, string varName, out string name, out string value, out string size, out string structNames)
        {
            size = string.Empty;
            structNames = string.Empty;
            if (!File.Exists(fileName) || !FindVar(File.ReadAllLines(fileName, Encoding.Default), varName, out name, out value))
            {
                name = string.Empty;
                value = string.Empty;
                return false;
            }
            int open = name.IndexOf('[');
            if (open >= 0)
            {
                int close = name.IndexOf(']', open);
                size = name.Substring(open + 1, (close < 0 ? name.Length : close) - open - 1);
            }
            structNames = string.Join(",", SplitStruct(value).Select(m => m.Key));
            return true;
        }

        public static bool ParseFileForFrame(string fileName, string varName, out rFrame frame, out string errMsg)
        {
            frame = new rFrame();
            string value;
            if (!ReadVar(fileName, varName, out value, out errMsg))
            {
                return false;
            }

            double[] values;
            if (!TryParseStruct(value, C_FRAME_MEMBERS, out values))
            {
                errMsg = ERR_VAR_INVALID_VALUE;
                return false;
            }
            frame = new rFrame(values);
            return true;
        }

        /// <summary>
        /// A string variable ("TOOL_NAME[1,]"): the text between the quotes.
        /// </summary>
        public static bool ParseFileForString(string fileName, string varName, out string value, out string errMsg)
        {
            string text;
            value = string.Empty;
            if (!ReadVar(fileName, varName, out text, out errMsg))
            {
                return false;
            }

            if (text.Length < 2 || text[0] != '"' || text[text.Length - 1] != '"')
            {
                errMsg = ERR_VAR_INVALID_VALUE;
                return false;
            }
            value = text.Substring(1, text.Length - 2);
            return true;
        }

        /// <summary>
        /// An enum variable ("TOOL_TYPE[1]"): the value with its '#' ("#TCP").
        /// </summary>
        public static bool ParseFileForEnum(string fileName, string varName, out string value, out string errMsg)
        {
            string text;
            value = string.Empty;
            if (!ReadVar(fileName, varName, out text, out errMsg))
            {
                return false;
            }

            if (text.Length < 2 || text[0] != '#')
            {
                errMsg = ERR_VAR_INVALID_VALUE;
                return false;
            }
            value = text;
            return true;
        }

        public static bool ParseFileForAxisPos(string fileName, string varName, out rAxisPos pos, out string errMsg)
        {
            pos = new rAxisPos();
            string value;
            if (!ReadVar(fileName, varName, out value, out errMsg))
            {
                return false;
            }

            double[] values;
            if (!TryParseStruct(value, C_AXIS_MEMBERS, out values))
            {
                errMsg = ERR_VAR_INVALID_VALUE;
                return false;
            }
            pos = new rAxisPos(values);
            return true;
        }

        #endregion

        #region structures

        /// <summary>
        /// The value of one member of a structure value: ParseStructForVar("{ET1 #NONE,ET2 #EASYS}", "ET2") gives "#EASYS",
        /// and "ROOT" in "{NAME[] "#",ROOT {X 0.0,...},MECH_TYPE #ROBOT}" gives "{X 0.0,...}".
        /// </summary>
        public static bool ParseStructForVar(string structText, string member, out string value)
        {
            foreach (KeyValuePair<string, string> item in SplitStruct(structText))
            {
                if (string.Equals(item.Key, member, StringComparison.OrdinalIgnoreCase))
                {
                    value = item.Value;
                    return true;
                }
            }
            value = string.Empty;
            return false;
        }

        /// <summary>
        /// The frame of a frame value "{X ..,Y ..,Z ..,A ..,B ..,C ..}"; a missing or unreadable member is 0.
        /// </summary>
        public static rFrame getFrame(string krlFrameText)
        {
            double[] values;
            TryParseStruct(krlFrameText, C_FRAME_MEMBERS, out values);
            return new rFrame(values);
        }

        #endregion

        #region fill templates

        /// <summary>
        /// Puts the frame into the template's placeholders __X__, __Y__, __Z__ (3 decimals) and __A__, __B__, __C__ (4 decimals).
        /// </summary>
        public static string putFrame(string template, rFrame frame)
        {
            return template.Replace("__X__", Strings.Double3(frame.X))
                           .Replace("__Y__", Strings.Double3(frame.Y))
                           .Replace("__Z__", Strings.Double3(frame.Z))
                           .Replace("__A__", Strings.Double4(frame.A))
                           .Replace("__B__", Strings.Double4(frame.B))
                           .Replace("__C__", Strings.Double4(frame.C));
        }

        /// <summary>
        /// Puts the axis values into the template's placeholders __A1__ .. __A6__, __E1__ .. __E6__ (4 decimals).
        /// </summary>
        public static string PutAxispos(string template, rAxisPos pos)
        {
            double[] values = pos.getAxisValues();
            for (int i = 0; i < C_AXIS_MEMBERS.Length; i++)
            {
                template = template.Replace("__" + C_AXIS_MEMBERS[i] + "__", Strings.Double4(values[i]));
            }
            return template;
        }

        #endregion

        #region private methods

        private static bool ReadVar(string fileName, string varName, out string value, out string errMsg)
        {
            string name;
            value = string.Empty;
            errMsg = string.Empty;
            if (!File.Exists(fileName))
            {
                errMsg = ERR_FILE_NOT_FOUND;
                return false;
            }
            if (!FindVar(File.ReadAllLines(fileName, Encoding.Default), varName, out name, out value))
            {
                errMsg = ERR_VAR_NOT_FOUND;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The first assignment line whose left side, less "DECL" and "GLOBAL", is the name asked for, or a type
        /// and that name.
        /// </summary>
        private static bool FindVar(string[] lines, string varName, out string name, out string value)
        {
            string wanted = Regex.Replace(varName.Trim(), @"\s+", " ");
            foreach (string line in lines)
            {
                string code = StripComment(line).Trim();
                int eq = code.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }

                string lhs = Regex.Replace(code.Substring(0, eq).Trim(), @"\s+", " ");
                lhs = Regex.Replace(lhs, @"^DECL ", "", RegexOptions.IgnoreCase);
                lhs = Regex.Replace(lhs, @"^GLOBAL ", "", RegexOptions.IgnoreCase);
                if (string.Equals(lhs, wanted, StringComparison.OrdinalIgnoreCase)
                    || lhs.EndsWith(" " + wanted, StringComparison.OrdinalIgnoreCase))
                {
                    name = lhs.Substring(lhs.LastIndexOf(' ') + 1);
                    value = code.Substring(eq + 1).Trim();
                    return true;
                }
            }
            name = string.Empty;
            value = string.Empty;
            return false;
        }

        private static string StripComment(string line)
        {
            bool inString = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"')
                {
                    inString = !inString;
                }
                else if (line[i] == ';' && !inString)
                {
                    return line.Substring(0, i);
                }
            }
            return line;
        }

        /// <summary>
        /// The members (name, value text) of a structure value "{[TYPE:] NAME value, ...}"; commas inside nested
        /// braces or strings don't split.
        /// </summary>
        private static List<KeyValuePair<string, string>> SplitStruct(string structText)
        {
            var result = new List<KeyValuePair<string, string>>();
            string text = (structText ?? string.Empty).Trim();
            if (!text.StartsWith("{") || !text.EndsWith("}"))
            {
                return result;
            }
            text = text.Substring(1, text.Length - 2);

            Match typePrefix = Regex.Match(text, @"^\s*[A-Za-z_$][A-Za-z0-9_$]*\s*:");
            if (typePrefix.Success)
            {
                text = text.Substring(typePrefix.Length);
            }

            var parts = new List<string>();
            int depth = 0, start = 0;
            bool inString = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"')
                {
                    inString = !inString;
                }
                else if (inString)
                {
                    continue;
                }
                else if (c == '{')
                {
                    depth++;
                }
                else if (c == '}')
                {
                    depth--;
                }
                else if (c == ',' && depth == 0)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start));

            foreach (string part in parts)
            {
                string p = part.Trim();
                if (p.Length == 0)
                {
                    continue;
                }
                int end = p.IndexOfAny(new[] { ' ', '\t', '{', '"' });
                if (end <= 0)
                {
                    continue;
                }
                result.Add(new KeyValuePair<string, string>(p.Substring(0, end), p.Substring(end).Trim()));
            }
            return result;
        }

        /// <summary>
        /// Reads the numeric members of a structure value in the given order. False when the text is no structure
        /// or a member is no number; a missing member is 0.
        /// </summary>
        private static bool TryParseStruct(string structText, string[] members, out double[] values)
        {
            values = new double[members.Length];
            List<KeyValuePair<string, string>> items = SplitStruct(structText);
            if (items.Count == 0)
            {
                return false;
            }

            bool ok = true;
            for (int i = 0; i < members.Length; i++)
            {
                string text;
                if (ParseStructForVar(structText, members[i], out text)
                    && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    ok = false;
                }
            }
            return ok;
        }

        #endregion
    }
}
