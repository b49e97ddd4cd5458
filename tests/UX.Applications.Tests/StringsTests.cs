/*
 * Checks the string helpers that make valid KRL program names, join comment lines, detect Unix
 * line ends and format twelve axis values.
 */
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Types;
using Xunit;

namespace NordaVio.Applications.Tests
{
    public class StringsTests
    {
        [Fact]
        public void KrlNames_AreMadeValid()
        {
            // The input is trimmed and its spaces and '-' become '_'. A leading digit gets an A,
            // an all-blank name gets a fixed name, and 30 characters are cut to 24.
            Assert.Equal("my_job_1", Strings.KUKAProgName("  my job-1 "));
            Assert.Equal("A1st_weld", "1st weld".KUKAProgName());
            Assert.Equal("KUKA", Strings.KUKAProgName("   "));
            Assert.Equal(24, Strings.KUKAProgName(new string('x', 30)).Length);

            Assert.True(Strings.IsKUKAProgName("Weld_Seam2"));
            Assert.False(Strings.IsKUKAProgName("Weld Seam2"));
        }

        [Fact]
        public void JobComment_LinesAreJoined()
        {
            // Both \r\n and \n become "&&", and the trailing break adds nothing.
            Assert.Equal("first&&second&&third", Strings.CommentRtfToTxt("first\r\nsecond\nthird\n"));
        }

        [Fact]
        public void UnixTypeAndAxisText()
        {
            Assert.True("a\nb".UnixType());
            Assert.False("a\r\nb".UnixType());

            var home = new rAxisPos(new double[] { 0, -90, 90, 0, 30.5, 0, 0, 0, 0, 0, 0, 0 });
            // Each value is written with four decimals, A1 to A6 and then E1 to E6.
            Assert.Equal("{A1 0.0000,A2 -90.0000,A3 90.0000,A4 0.0000,A5 30.5000,A6 0.0000,E1 0.0000,E2 0.0000,E3 0.0000,E4 0.0000,E5 0.0000,E6 0.0000}",
                home.AxesPos4());
        }
    }
}
