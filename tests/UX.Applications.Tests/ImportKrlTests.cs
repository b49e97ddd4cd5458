/*
 * Loads the import descriptors from the shipped template folder and checks that sample KRL blocks
 * are recognised as the importer recognises them. Descriptors builds the ordered list and Find
 * takes the first descriptor that fits a block's first line, and its second line where one is
 * required. The first theory then checks the resolved statement type, where the block ends and one
 * captured parameter. The second checks that frame lines are ignored and that an unmatched line
 * gets no descriptor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NordaVio.Applications.JobMap.Helpers;
using Xunit;

namespace UX.Applications.Tests
{
    /// <summary>
    /// The KRL import descriptors built from the shipped default template set, matched as ImportKrl matches them.
    /// </summary>
    public class ImportKrlTests
    {
        /// <summary>
        /// Multiline lets any ^ and $ in a pattern match at each line of a multi-line block.
        /// IgnoreCase lets a lower-case line such as ";fold Jobinfo" match.
        /// </summary>
        private const RegexOptions C_OPTIONS = RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        // <install>\ImportTemplates\KSS 8.5: the build copies the plug-in's data files next to the tests
        private static readonly string TemplateSet = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImportTemplates", "KSS 8.5");

        // as ImportKrl.BuildCommands: one descriptor per file, those with a command type, by Order
        private static List<CommandRegex> Descriptors()
        {
            var list = Directory.GetFiles(TemplateSet).Select(f => new CommandRegex(f)).Where(c => !string.IsNullOrEmpty(c.CommandType)).ToList();
            // Find takes the first match, so when two start patterns fit the same line, the
            // descriptor with the lower Order wins.
            list.Sort((x, y) => x.Order.CompareTo(y.Order));
            return list;
        }

        // as ImportKrl.ParseFile: the first descriptor whose start matches the trimmed line (and whose second line the next)
        private static CommandRegex Find(string[] lines)
        {
            // The descriptors are re-read from disk on every call. The start pattern sees the
            // trimmed first line and the second-line pattern sees the untrimmed next line. An
            // empty second-line pattern skips that check, a one-line block never passes a
            // descriptor that needs a second line, and no match gives null.
            return Descriptors().FirstOrDefault(c => new Regex(c.RegexStart, C_OPTIONS).IsMatch(lines[0].Trim())
                && (c.RegexSecondLine == "" || (lines.Length > 1 && new Regex(c.RegexSecondLine, C_OPTIONS).IsMatch(lines[1]))));
        }

        /// <summary>
        /// Each row holds KRL text with \n between lines, the short type name, one parameter name
        /// and its expected first capture. For example, "WAIT SEC 1.5" must map to WaitStatement
        /// and read Time as 1.5.
        /// </summary>
        [Theory]
        [InlineData(";FOLD PTP P1 C_PTP Vel=100 % PPDAT1\nPDAT_ACT=PPDAT1\nFDAT_ACT=FP1\nBAS(#PTP_PARAMS,100)\nPTP XP1 C_PTP\n;ENDFOLD", "PtpStatement", "VelPtp", "100")]
        [InlineData(";FOLD PTP HOME Vel=50 %\nBAS(#PTP_PARAMS,50)\nPTP XHOME\n;ENDFOLD", "PtpHomeStatement", "PointName", "HOME")]
        [InlineData(";FOLD LIN P2 C_DIS Vel=2 m/s LCPDAT1\nLDAT_ACT=LCPDAT1\nFDAT_ACT=FP2\nBAS(#CP_PARAMS,2)\nLIN XP2 C_DIS\n;ENDFOLD", "LinStatement", "Continuous", "C_DIS")]
        [InlineData(";FOLD CIRC P3 P4 Vel=0.5 m/s LCPDAT2\nLDAT_ACT=LCPDAT2\nFDAT_ACT=FP4\nBAS(#CP_PARAMS,0.5)\nCIRC XP3, XP4\n;ENDFOLD", "CircStatement", "Vel", "0.5")]
        [InlineData("WAIT SEC 1.5", "WaitStatement", "Time", "1.5")]
        [InlineData("; approach the part", "CommentStatement", "sParameter1", "approach the part")]
        [InlineData("GRIP( )", "ICallStatement", "SubName", "GRIP")]
        [InlineData("DEF MAINJOB( )\nEND", "IRoutine", "SubName", "MAINJOB")]
        [InlineData("WAIT FOR $IN[7]==FALSE", "GetInputStatement", "Input", "7")]
        [InlineData("$OUT[12]=TRUE ;lamp on", "SetOutputStatement", "OutputText", "lamp on")]
        [InlineData("TOOL_DATA[2]={X 0.0000,Y 0.0000,Z 100.0000,A 0.0000,B 0.0000,C 0.0000}\n$TOOL=TOOL_DATA[2] ;#NONE", "ISetToolStatement", "ToolNr", "2")]
        [InlineData("$TOOL=$TOOL:{X 0.0000,Y 0.0000,Z 10.0000,A 0.0000,B 0.0000,C 0.0000} ;Relative #NONE", "ISetToolStatement", "Z", "10.0000")]
        [InlineData("BASE_DATA[3]={X 500.0000,Y 0.0000,Z 0.0000,A 0.0000,B 0.0000,C 0.0000}\n$BASE=BASE_DATA[3] ;#BASE", "ISetBaseStatement", "BaseNr", "3")]
        [InlineData("$BASE=$BASE:{X 5.0000,Y 0.0000,Z 0.0000,A 0.0000,B 0.0000,C 0.0000} ;Relative #TCP", "ISetBaseStatement", "IpoModeString", "#TCP")]
        [InlineData("Speed=2*Speed", "ISetPropertyStatement", "ValueExpression", "2*Speed")]
        [InlineData(";FOLD Gripper\n;ENDFOLD", "FoldStatement", "FoldName", "Gripper")]
        [InlineData("IF $IN[3]==TRUE THEN\nELSE\nENDIF", "IIfStatement", "Condition", "$IN[3]==TRUE")]
        [InlineData("WHILE $IN[2]==FALSE\nENDWHILE", "IWhileStatement", "Condition", "$IN[2]==FALSE")]
        [InlineData(";FOLD CFP from P1 to P2\n;ENDFOLD ;CFP from P1 to P2", "CFPStatement", "EndPointName", "P2")]
        [InlineData("$TIMER[4]=0\n$TIMER_STOP[4]=FALSE\n$TIMER_STOP[4]=TRUE", "StopwatchStatement", "CounterNr", "4")]
        public void ShippedTemplatesRecogniseEachKindAndReadItsParameter(string krl, string statement, string parameter, string expected)
        {
            string[] lines = krl.Split('\n');
            CommandRegex cr = Find(lines);

            Assert.NotNull(cr);
            // Passing true makes an unloadable CommandType throw and fail the test. Only Name is
            // compared, so the namespace and assembly are not checked.
            Assert.Equal(statement, Type.GetType(cr.CommandType, true).Name);
            // a scope ends where its footer starts (ImportKrl.ParseFile), a command where RegexEnd matches (FindPartUntilRegex)
            string end = cr.RegexFooterStart != "" ? cr.RegexFooterStart : cr.RegexEnd;
            // With no end pattern the block must be a single line, as "GRIP( )" is. Otherwise its
            // last line, such as ";ENDFOLD" or "ENDIF", must match.
            Assert.True(end == "" ? lines.Length == 1 : new Regex(end, C_OPTIONS).IsMatch(lines.Last()));
            ParameterRegex pr = cr.ParameterRegexes.Values.First(p => p.ParameterName == parameter);
            // The pattern runs over the whole block. With no match, Groups[1].Value is empty, so a
            // broken pattern shows up as an empty actual value.
            Assert.Equal(expected, new Regex(pr.Regex, C_OPTIONS).Match(krl).Groups[1].Value);
        }

        [Theory]
        [InlineData(";fold Jobinfo", "Ignore")]
        [InlineData("&REL 4711", "Ignore")]
        [InlineData(";Documentation: Project\\Job1.htm", "Ignore")]
        [InlineData("IF $KR_SERIALNO<>123456 THEN", "Ignore")]
        [InlineData("HALT ;CFP not calculated", "Ignore")]
        [InlineData("HALT", "VisualComponents.Create3D.IHaltStatement, UX.Shared")]
        [InlineData("$VEL.CP=0.2", null)]
        public void GeneratedFrameLinesAreIgnoredAndUnknownLineStaysExpertCode(string line, string commandType)
        {
            // The raw CommandType string is compared: "Ignore" for frame lines, the full type
            // string for a bare HALT, and null when nothing matches "$VEL.CP=0.2".
            Assert.Equal(commandType, Find(new[] { line })?.CommandType);
        }
    }
}
