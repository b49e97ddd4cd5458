using NordaVio.Applications.Helpers;
using NordaVio.Applications.Types;
using Xunit;

namespace NordaVio.Applications.Tests
{
    public class TypesTests
    {
        private static void AssertPos(double[] expected, double[] actual)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Equal(expected[i], actual[i], 6);
            }
        }

        [Fact]
        public void Frame_ToMatrixAndBack()
        {
            var frame = new rFrame(100.0, -20.0, 350.0, 30.0, -45.0, 120.0);

            AssertPos(frame.GetPos(), new rTMatrix(frame).GetPos());
            AssertPos(frame.GetPos(), frame.GetMatrix().GetFrame().GetPos());

            // A frame times its inverse is the identity.
            var m = new rTMatrix(frame);
            Assert.True((m * m.Inverse()).Equals(rTMatrix.Identity));

            // Composing: the offset (0,0,10) in the frame's own axes.
            var moved = m * rTMatrix.BuildFromTranslation(0, 0, 10);
            AssertPos(rTMatrix.BuildFromPosWithOffset(frame.GetPos(), new double[] { 0, 0, 10 }).GetPos(), moved.GetPos());
        }

        [Fact]
        public void Frame_AtB90_KeepsTheRotation()
        {
            // At B = +-90 A and C are not unique: A is given as 0 and the rotation stays the same.
            var frame = new rFrame(0, 0, 0, 30.0, 90.0, 0.0);
            double[] pos = new rTMatrix(frame).GetPos();

            Assert.Equal(0.0, pos[3], 6);
            Assert.Equal(90.0, pos[4], 6);
            Assert.True(new rTMatrix(pos).Equals(new rTMatrix(frame)));
        }
    }
}
