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
        private const RegexOptions C_OPTIONS = RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        // <install>\ImportTemplates\KSS 8.5: the build copies the plug-in's data files next to the tests
        private static readonly string TemplateSet = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImportTemplates", "KSS 8.5");

        // as ImportKrl.BuildCommands: one descriptor per file, those with a command type, by Order
        private static List<CommandRegex> Descriptors()
        {
            var list = Directory.GetFiles(TemplateSet).Select(f => new CommandRegex(f)).Where(c => !string.IsNullOrEmpty(c.CommandType)).ToList();
            list.Sort((x, y) => x.Order.CompareTo(y.Order));
            return list;
        }

        // as ImportKrl.ParseFile: the first descriptor whose start matches the trimmed line
        private static CommandRegex Find(string line)
        {
            return Descriptors().FirstOrDefault(c => new Regex(c.RegexStart, C_OPTIONS).IsMatch(line.Trim()));
        }

        [Theory]
        [InlineData(";FOLD PTP P1 C_PTP Vel=100 % PPDAT1\nPDAT_ACT=PPDAT1\nFDAT_ACT=FP1\nBAS(#PTP_PARAMS,100)\nPTP XP1 C_PTP\n;ENDFOLD", "PtpStatement", "VelPtp", "100")]
        [InlineData(";FOLD PTP HOME Vel=50 %\nBAS(#PTP_PARAMS,50)\nPTP XHOME\n;ENDFOLD", "PtpHomeStatement", "PointName", "HOME")]
        [InlineData(";FOLD LIN P2 C_DIS Vel=2 m/s LCPDAT1\nLDAT_ACT=LCPDAT1\nFDAT_ACT=FP2\nBAS(#CP_PARAMS,2)\nLIN XP2 C_DIS\n;ENDFOLD", "LinStatement", "Continuous", "C_DIS")]
        [InlineData(";FOLD CIRC P3 P4 Vel=0.5 m/s LCPDAT2\nLDAT_ACT=LCPDAT2\nFDAT_ACT=FP4\nBAS(#CP_PARAMS,0.5)\nCIRC XP3, XP4\n;ENDFOLD", "CircStatement", "Vel", "0.5")]
        [InlineData("WAIT SEC 1.5", "WaitStatement", "Time", "1.5")]
        [InlineData("; approach the part", "CommentStatement", "sParameter1", "approach the part")]
        [InlineData("GRIP( )", "ICallStatement", "SubName", "GRIP")]
        [InlineData("DEF MAINJOB( )", "IRoutine", "SubName", "MAINJOB")]
        public void ShippedTemplatesRecogniseEachKindAndReadItsParameter(string krl, string statement, string parameter, string expected)
        {
            string[] lines = krl.Split('\n');
            CommandRegex cr = Find(lines[0]);

            Assert.NotNull(cr);
            Assert.Equal(statement, Type.GetType(cr.CommandType, true).Name);
            // the command ends where RegexEnd matches (ImportKrl.FindPartUntilRegex)
            Assert.True(cr.RegexEnd == "" ? lines.Length == 1 : new Regex(cr.RegexEnd, C_OPTIONS).IsMatch(lines.Last()));
            ParameterRegex pr = cr.ParameterRegexes.Values.First(p => p.ParameterName == parameter);
            Assert.Equal(expected, new Regex(pr.Regex, C_OPTIONS).Match(krl).Groups[1].Value);
        }

        [Fact]
        public void GeneratedInfoFoldIsIgnoredAndUnknownLineStaysExpertCode()
        {
            Assert.Equal("Ignore", Find(";fold Jobinfo").CommandType);
            Assert.Null(Find("$OUT[3]=TRUE"));
        }

        [Fact]
        public void MissingTemplateGivesNoDescriptor()
        {
            CommandRegex cr = new CommandRegex(Path.Combine(TemplateSet, "..", "KSS 0.0", "ptp.ini"));

            Assert.Equal("", cr.CommandType);
            Assert.Empty(cr.ParameterRegexes);
        }
    }
}
