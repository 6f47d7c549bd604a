/*
 * Most methods wrap System.Math so that a null argument yields null, alongside angle helpers used
 * by the conversion and geometry code. Sign and Sqrt adjust Math's results: zero counts as
 * positive, and a NaN root becomes null. Mod2Pi, NormalizeAngles and CornerAngle work in radians.
 * CornerAngle reads azimuths from the middle point to its neighbours through ILocation.Azimuth and
 * packs three derived angles into a CornerAngleResults.
 */
using System;
using System.Linq;

namespace Tormero.Core
{
    public static class SurveyMath
    {
        public static double? Sqrt(double? x)
        {
            if (x != null)
            {
                var result = Math.Sqrt((double)x);
                // Math.Sqrt returns NaN for negative input, and that is reported as null rather
                // than passed on.
                return double.IsNaN(result) ? new double?() : new double?(result);
            }
            return new double?();
        }
        public static int? Sign(double? x)
        {
            if (x != null)
            {
                var result = Math.Sign((double)x);
                // Zero is reported as +1, so callers such as DmsToDegree can divide by the sign
                // without a zero divisor.
                return result == 0 ? new int?(1) : new int?(result);
            }

            return new int?();
        }
        /// <summary>
        /// Loops by whole turns instead of using %, leaving the value in [0, 2π); for example −π/2
        /// becomes 3π/2 and 5π becomes π.
        /// </summary>
        public static double? Mod2Pi(double? angle)
        {
            if (angle.HasValue)
            {
                var result = angle.Value;
                while (result < 0.0) result += Math.PI * 2;
                while (result >= Math.PI * 2) result -= Math.PI * 2;

                return result;
            }
            return new double?();
        }

        /// <summary>
        /// Both zero gives null, and x = 0 gives ±π/2 by the sign of y. Otherwise the quadrant is
        /// chosen from the signs, so y = 1, x = −1 gives π − π/4 = 3π/4, and y = 0 with a negative
        /// x gives −π.
        /// </summary>
        public static double? RobustAtan2(double? y, double? x)
        {
            if (y != null && x != null)
            {
                if (y.Value == 0.0 && x.Value == 0.0) return new double?();
                else if (x.Value == 0.0)
                {
                    return y.Value > 0 ? new double?(Math.PI / 2) : new double?(-Math.PI / 2);
                }
                else
                {
                    var temp = Math.Abs(Math.Atan(y.Value / x.Value));
                    if (y.Value > 0)
                    {
                        return x.Value > 0 ? new double?(temp) : new double?(Math.PI - temp);
                    }
                    else
                    {
                        return x.Value > 0 ? new double?(-temp) : new double?(-Math.PI + temp);
                    }
                }
            }
            else return new double?();
        }

        public static double? Abs(this double? x)
        {
            if (x != null)
            {
                return Math.Abs((double)x);
            }
            return new double?();
        }

        public static double? Sin(double? x)
        {
            if (x != null)
            {
                return Math.Sin((double)x);
            }
            return new double?();
        }
        public static double? Asin(double? x)
        {
            if (x != null)
            {
                return Math.Asin((double)x);
            }
            return new double?();
        }

        public static double? Cos(double? x)
        {
            if (x != null)
            {
                return Math.Cos((double)x);
            }
            return new double?();
        }
        public static double? Acos(double? x)
        {
            if (x != null)
            {
                return Math.Acos((double)x);
            }
            return new double?();
        }

        public static double? Tan(double? x)
        {
            if (x != null)
            {
                return Math.Tan((double)x);
            }
            return new double?();
        }
        public static double? Atan(double? x)
        {
            if (x != null)
            {
                return Math.Atan((double)x);
            }
            return new double?();
        }

        public static double? Pow(double? x, double y)
        {
            if (x != null)
                return Math.Pow((double)x, y);

            return new double?();
        }

        /// <summary>
        /// Null counts as missing: the other value is returned, and null comes back only when both
        /// are null. Min below works the same way.
        /// </summary>
        public static double? Max(this double? x, double? y)
        {
            if (x != null && y != null)
            {
                return Math.Max((double)x, (double)y);
            }
            else
            {
                if (x != null)
                {
                    return x;
                }
                else if (y != null)
                {
                    return y;
                }
            }
            return new double?();
        }
        public static double? Min(this double? x, double? y)
        {
            if (x != null && y != null)
            {
                return Math.Min((double)x, (double)y);
            }
            else
            {
                if (x != null)
                {
                    return x;
                }
                else if (y != null)
                {
                    return y;
                }
            }
            return new double?();
        }

        public static void Modf(double? x, out double? intergerPart, out double? decimalPart)
        {
            if (x != null)
            {
                intergerPart = Math.Truncate((double)x);
                // Truncate and % both round toward zero, so −2.75 splits into −2 and −0.75.
                decimalPart = x % 1;
            }
            else
            {
                intergerPart = null;
                decimalPart = null;
            }
        }

        public static void NormalizeAngles(ref double? angle1, ref double? angle2)
        {
            if (angle1 == null || angle2 == null)
                throw new ArgumentNullException("Cannot normalize null angles");

            angle1 = angle1.mod2PI();
            angle2 = angle2.mod2PI();

            //azBack and azFwd are > 180 or < -180 degrees apart,
            //but pointing in the same direction, so brings them closer together
            if (Abs(angle1 - angle2) > Math.PI)
            {
                // For example, 350° and 10° differ by more than π, so the smaller one gets a full
                // turn added, giving 350° and 370°. Results may reach up to 4π.
                if (angle1 > angle2)
                    angle2 = angle2 + Math.PI * 2;
                else
                    angle1 = angle1 + Math.PI * 2;
            }
        }

        public static CornerAngleResults CornerAngle(ILocation p1, ILocation p2, ILocation p3)
        {
            // A full circle (2PI).
            var fullCircle = Math.PI * 2;
            CornerAngleResults results = new CornerAngleResults();

            // Both azimuths are taken from the middle point p2, one toward p1 and one toward p3.
            var az12 = p2.Azimuth(p1);
            var az23 = p2.Azimuth(p3);
            az23 = Mod2Pi(az23);

            az12 = Mod2Pi(az12);
            var temp = az23 - az12;

            // A non-positive difference gets a full turn added, so equal azimuths give AngleLeft
            // 2π and AngleRight 0. For azimuths of π/2 to p1 and 0 to p3, AngleLeft is 3π/2 and
            // AngleRight is π/2.
            if (temp > 0)
                results.AngleLeft = temp;
            else
                results.AngleLeft = fullCircle + temp;

            results.AngleRight = fullCircle - results.AngleLeft;
            // Adding a full circle keeps the argument positive before wrapping; an AngleRight of
            // π/2 gives π/2.
            results.OneEightyMinusRight = Mod2Pi(fullCircle + Math.PI - results.AngleRight);

            return results;
        }
    }
}
