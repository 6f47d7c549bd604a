/*
 * Shared conversion factors between US and international feet and meters, plus small tolerances
 * used elsewhere.
 */
namespace Tormero.Core
{
    public class Constants
    {
        public static double USFeetToMeters = 0.30480060960121924;
        public static double InternationalFeetToMeters = 0.3048;
        /// <summary>
        /// Static initializers run in textual order, so these must stay below the factors they
        /// invert.
        /// </summary>
        public static double MetersToUSFeet = 1 / USFeetToMeters;
        public static double MetersToInternationFeet = 1 / InternationalFeetToMeters;
        public static double USFeetToInternationalFeet = 1.000002;
        public static double InternationalFeetToUSFeet = 0.999998;

        public static double Mini = 0.00000000000005;
        public static double Mini60 = 0.000000000003;
        public static double Mini100 = 0.000000000005;
        public static double XYTolerance = 0.001;
    }
}
