/*
 * Static predicates that test a double? against fixed or caller-given tolerances and the Math.Asin
 * input range; a null argument always yields false.
 */
using System;

namespace Tormero.Core
{
    public class Validate
    {
        public static bool IsSmallNumber(double? number)
        {
            return number != null && Math.Abs((double)number) < 0.000000001;
        }
        public static bool IsZeroDistance(double? x)
        {
            const double tolerance = 0.00010;
            return x != null && Math.Abs(x.Value) < tolerance;
        }
        public static bool IsZeroAngle(double? x)
        {
            const double tolerance = 4.84813681109536e-06; // one second of arc in radians
            return x != null && Math.Abs(x.Value) < tolerance;
        }
        public static bool IsZeroArea(double? x)
        {
            const double tolerance = 0.01; // one square centimetre
            return x != null && Math.Abs(x.Value) < tolerance;
        }
        public static bool IsWithinTolerance(double? x, double tolerance)
        {
            // Unlike the fixed-tolerance checks, this one is inclusive, so a value equal to
            // tolerance passes.
            return (x != null && Math.Abs(x.Value) <= tolerance);
        }
        public static bool IsInArcSinDomain(double? angle)
        {
            if (angle != null)
            {
                // Math.Asin returns NaN outside [−1, 1], so callers can check the value before
                // calling it.
                return angle >= -1 && angle <= 1;
            }
            return false;
        }
    }
}
