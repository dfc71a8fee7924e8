/*
 * Shared numeric constants for history length, unit conversion and tyre count.
 */
namespace TordeRa.lmuDataPlugin
{
    public static class LMUConstants
    {
        public const int HISTORY_SIZE = 5;

        /// <summary>
        /// Multiplying a kilopascal value by this gives psi.
        /// </summary>
        public const double PsiConvert = 0.14503773773020923;
        public const double ZeroKelvin = 273.15;

        public const int TYRE_COUNT = 4;
    }
}
