/*
 * Shared numeric constants: a small tolerance, and the factors 180/π and π/180 for converting
 * radians to degrees and back.
 */
namespace NordaVio.Applications.Types
{
    // ----------------------------------------------------   
    public static class KMathConstants
    {
        // -----------------------------------------------------
        public const double Epsilon = 0.000009999999747378752;
        public const double Rad2Deg = 57.29577951308232;
        public const double Deg2Rad = 0.017453292519943295;
    }
}
