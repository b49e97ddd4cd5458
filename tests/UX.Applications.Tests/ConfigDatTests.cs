/*
 * Tests the modConfigDat helpers that read and write robot configuration text. Each test writes
 * small .dat files into a temporary folder, parses frames, quoted strings, enum values, axis
 * positions and struct members from them, and then checks either the parsed values or the error
 * key that comes back. xUnit creates a new instance of the class for each test, so the constructor
 * makes a fresh folder for every test and Dispose deletes it afterwards.
 */
using System;
using System.IO;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Types;
using Xunit;

namespace NordaVio.Applications.Tests
{
    public class ConfigDatTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" format is 32 hex digits with no dashes, so each instance gets its own
        /// folder name and tests never read each other's files.
        /// </summary>
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "ConfigDatTests_" + Guid.NewGuid().ToString("N"));

        public ConfigDatTests()
        {
            Directory.CreateDirectory(m_Dir);
        }

        public void Dispose()
        {
            // The recursive flag also deletes the .dat files the test wrote; without it,
            // Directory.Delete throws on a folder that is not empty.
            Directory.Delete(m_Dir, true);
        }

        /// <summary>
        /// Writes each line followed by a newline and returns the full path, which the parse calls
        /// then take as their file argument.
        /// </summary>
        private string Write(string name, params string[] lines)
        {
            string file = Path.Combine(m_Dir, name);
            File.WriteAllLines(file, lines);
            return file;
        }

        [Fact]
        public void ToolFrameAndHomePosition_ReadAndWrittenBack()
        {
            // The trailing "; gripper" after the frame and the semicolon inside the quoted name
            // check two things: a comment after a value does not stop the frame from parsing, and
            // a semicolon inside quotes stays part of the string.
            string configDat = Write("$config.dat",
                "DEFDAT  $CONFIG",
                "DECL FRAME TOOL_DATA[16]",
                "TOOL_DATA[1]={X 10.5,Y -2.0,Z 300.0,A 90.0,B 0.0,C -45.0} ; gripper",
                "DECL CHAR TOOL_NAME[16,24]",
                "TOOL_NAME[1,]=\"Gripper; left\"",
                "DECL IPO_MODE TOOL_TYPE[16]",
                "TOOL_TYPE[1]=#TCP",
                "DECL E6AXIS XHOME1={A1 0.0,A2 -90.0,A3 90.0,A4 0.0,A5 30.5,A6 0.0,E1 0.0,E2 0.0,E3 0.0,E4 0.0,E5 0.0,E6 0.0}",
                "ENDDAT");

            Assert.True(modConfigDat.ParseFileForFrame(configDat, "TOOL_DATA[1]", out rFrame tool, out string err));
            Assert.Equal(new[] { 10.5, -2.0, 300.0, 90.0, 0.0, -45.0 }, tool.GetPos());
            Assert.True(modConfigDat.ParseFileForString(configDat, "TOOL_NAME[1,]", out string toolName, out err));
            Assert.Equal("Gripper; left", toolName);
            Assert.True(modConfigDat.ParseFileForEnum(configDat, "TOOL_TYPE[1]", out string toolType, out err));
            Assert.Equal("#TCP", toolType);
            // The search key includes the type prefix; getAxisValues returns all 12 values in the
            // order A1 to A6, then E1 to E6.
            Assert.True(modConfigDat.ParseFileForAxisPos(configDat, "E6AXIS XHOME1", out rAxisPos home, out err));
            Assert.Equal(new double[] { 0, -90, 90, 0, 30.5, 0, 0, 0, 0, 0, 0, 0 }, home.getAxisValues());

            // Written back as the view models generate their lines, then read again.
            tool.Z = 250.25;
            home.A1 = 12.5;
            // Each line is built a different way: Strings.Frame3 formats the frame text, while
            // PutAxispos and putFrame fill the __NAME__ placeholders of a template with the
            // position's values.
            string exported = Write("export.dat",
                "TOOL_DATA[1]=" + Strings.Frame3(tool),
                modConfigDat.PutAxispos("E6AXIS XHOME1={A1 __A1__,A2 __A2__,A3 __A3__,A4 __A4__,A5 __A5__,A6 __A6__,E1 __E1__,E2 __E2__,E3 __E3__,E4 __E4__,E5 __E5__,E6 __E6__}", home),
                modConfigDat.putFrame("FRAME $ROBROOT={X __X__,Y __Y__,Z __Z__,A __A__,B __B__,C __C__};ROBOTER IM WELTKOORDINATENSYSTEM [MM,GRAD]", tool));

            Assert.True(modConfigDat.ParseFileForFrame(exported, "TOOL_DATA[1]", out rFrame tool2, out err));
            Assert.Equal(tool.GetPos(), tool2.GetPos());
            // The $ROBROOT line was written from the same tool frame, so reading it back must give
            // the changed values, including Z 250.25.
            Assert.True(modConfigDat.ParseFileForFrame(exported, "$ROBROOT", out rFrame root, out err));
            Assert.Equal(tool.GetPos(), root.GetPos());
            Assert.True(modConfigDat.ParseFileForAxisPos(exported, "E6AXIS XHOME1", out rAxisPos home2, out err));
            // The axis positions are compared with EqualsAlmost rather than exact equality.
            Assert.True(home.EqualsAlmost(home2));
        }

        [Fact]
        public void MachineDat_VariablesAndStructMembers()
        {
            string machineDat = Write("$machine.dat",
                "DECL REAL $SOFTN_END[6]",
                "$SOFTN_END[1]=-185.0",
                "$EX_KIN={ET1 #EASYS,ET2 #NONE}",
                "DECL MACHINE_DEF_T MACHINE_DEF[2]={NAME[] \"Track, 1\",COOP_KRC_INDEX 1,ROOT {X 100.0,Y 0.0,Z -50.0,A 0.0,B 0.0,C 180.0},MECH_TYPE #ROBOT}");

            Assert.True(modConfigDat.ParseFileForVar(machineDat, "$SOFTN_END[1]", out string name, out string value, out string size, out string members));
            // The value comes back as raw text; parsing it with the invariant culture reads
            // "-185.0" as -185 whatever the machine's locale.
            Assert.Equal(-185.0, double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));

            Assert.True(modConfigDat.ParseFileForVar(machineDat, "$EX_KIN", out name, out value, out size, out members));
            Assert.True(modConfigDat.ParseStructForVar(value, "ET1", out string et1));
            Assert.Equal("#EASYS", et1);

            Assert.True(modConfigDat.ParseFileForVar(machineDat, "MACHINE_DEF[2]", out name, out value, out size, out members));
            Assert.True(modConfigDat.ParseStructForVar(value, "MECH_TYPE", out string mechType));
            Assert.Equal("#ROBOT", mechType);
            // A nested member such as ROOT comes back as its brace text, and getFrame turns that
            // text into an rFrame.
            Assert.True(modConfigDat.ParseStructForVar(value, "ROOT", out string rootText));
            Assert.Equal(new[] { 100.0, 0.0, -50.0, 0.0, 0.0, 180.0 }, modConfigDat.getFrame(rootText).GetPos());

            // The reading loop over MACHINE_DEF[2], [3], ... ends at the first missing one.
            Assert.False(modConfigDat.ParseFileForVar(machineDat, "MACHINE_DEF[3]", out name, out value, out size, out members));
        }

        [Fact]
        public void ErrorPaths_GiveFalseAndAMessageKey()
        {
            // Each line here is malformed in its own way: a non-numeric Y, a name without quotes,
            // an enum value without '#', and an axis position that is not a brace list.
            string configDat = Write("$config.dat",
                "TOOL_DATA[2]={X 1.0,Y abc,Z 0.0,A 0.0,B 0.0,C 0.0}",
                "TOOL_NAME[2,]=Gripper",
                "TOOL_TYPE[2]=TCP",
                "E6AXIS XHOME2=0");

            // The error keys separate three cases: a missing file gives ERR_FILE_NOT_FOUND, a
            // variable that is absent gives ERR_VAR_NOT_FOUND, and a variable that is present but
            // badly formed gives ERR_VAR_INVALID_VALUE.
            Assert.False(modConfigDat.ParseFileForFrame(Path.Combine(m_Dir, "missing.dat"), "TOOL_DATA[1]", out rFrame frame, out string err));
            Assert.Equal("ERR_FILE_NOT_FOUND", err);
            Assert.False(modConfigDat.ParseFileForFrame(configDat, "TOOL_DATA[1]", out frame, out err));
            Assert.Equal("ERR_VAR_NOT_FOUND", err);
            Assert.False(modConfigDat.ParseFileForFrame(configDat, "TOOL_DATA[2]", out frame, out err));
            Assert.Equal("ERR_VAR_INVALID_VALUE", err);
            Assert.False(modConfigDat.ParseFileForString(configDat, "TOOL_NAME[2,]", out string text, out err));
            Assert.Equal("ERR_VAR_INVALID_VALUE", err);
            Assert.False(modConfigDat.ParseFileForEnum(configDat, "TOOL_TYPE[2]", out text, out err));
            Assert.Equal("ERR_VAR_INVALID_VALUE", err);
            Assert.False(modConfigDat.ParseFileForAxisPos(configDat, "E6AXIS XHOME2", out rAxisPos pos, out err));
            Assert.Equal("ERR_VAR_INVALID_VALUE", err);
        }
    }
}
