/*
 * Extension methods on double? that convert angles between radians, degrees, grads, mils and the
 * packed D.MMSS and degrees × 100 plus minutes forms, and that wrap values into one turn. Lifted
 * operators carry null through every method. Compound conversions chain through degrees, and the
 * packed forms are split with SurveyMath.Modf. DmsToDegree also relies on SurveyMath.Sign
 * returning 1 for zero and on the Constants tolerances.
 */
using System;

namespace Tormero.Core
{
    public static class Conversion
    {
        /// <summary>
        /// A vertical angle of 0.2 rad gives π/2 − 0.2, and −0.2 gives π/2 + 0.2.
        /// </summary>
        public static double? VerticalToZenith(this double? angle)
        {
            if (angle != null)
            {
                if (angle < 0)
                {
                    angle = -angle;
                    angle = angle + Math.PI / 2;
                }
                else
                {
                    angle = Math.PI / 2 - angle;
                }
            }
            return angle;
        }
        public static double? ZenithToVertical(this double? angle)
        {
            if (angle != null)
            {
                // Zenith angles past π are reflected first, so 3π/2 becomes π/2 and then gives a
                // vertical angle of 0.
                if (angle > Math.PI)
                {
                    angle = (Math.PI * 2 - angle).mod2PI();
                }
                angle = Math.PI / 2 - angle;
            }
            return angle;
        }
        public static double? modPI(this double? x)
        {
            // C# % keeps the dividend's sign, so adding the modulus once brings negatives into
            // range; for example −1 gives π − 1. The mod methods below share this pattern.
            x = x % Math.PI;
            if (x < 0)
            {
                x += Math.PI;
            }
            return x;
        }
        public static double? mod2PI(this double? x)
        {
            x = x % (Math.PI * 2);
            if (x < 0)
            {
                x += (Math.PI * 2);
            }
            return x;
        }
        public static double? mod400(this double? x)
        {
            x = x % 400;
            if (x < 0)
            {
                x += 400;
            }
            return x;
        }
        public static double? mod6400(this double? x)
        {
            x = x % 6400;
            if (x < 0)
            {
                x += 6400;
            }
            return x;
        }
        public static double? mod360(this double? x)
        {
            x = x % 360;
            if (x < 0)
            {
                x += 360;
            }
            return x;
        }

        public static double? RadianToDegree(this double? x)
        {
            return x * (180.0 / Math.PI);
        }
        public static double? DegreeToRadian(this double? x)
        {
            return x * (Math.PI / 180.0);
        }
        /// <summary>
        /// The output packs DMS into a decimal as D.MMSS. For example, 12.5125° gives 12 + 30/100 +
        /// 0.75*0.006 = 12.3045, meaning 12°30'45".
        /// </summary>
        public static double? DegreeToDms(this double? degree)
        {
            double? intergerPart;

            // Modf truncates toward zero, and degree is reused to hold the fractional part.
            SurveyMath.Modf(degree, out intergerPart, out degree);

            degree = degree * 60;

            SurveyMath.Modf(degree, out degree, out double? minuteAsDecimal);

            minuteAsDecimal = minuteAsDecimal * 0.006;

            var tempDecimal = degree / 100;

            double? temp = intergerPart + tempDecimal;

            var decimalDegree = temp + minuteAsDecimal;


            // An input of exactly 360 lands here and is returned as 0; nothing else is wrapped.
            if (decimalDegree == 360)
                decimalDegree = 0;

            return decimalDegree;


        }


        public static double? DmsToDegree(this double? dms)
        {
            double? intergerPart;
            double? decimalPart;

            // Sign gives 1 for zero, so this never divides by zero. The sign is restored at the
            // end, so −12.3045 gives −12.5125.
            double? posNeg = ((double?)SurveyMath.Sign(dms));
            dms = dms / posNeg;

            if (dms == 0)
                return 0;

            SurveyMath.Modf(dms, out intergerPart, out decimalPart);

            // Mini lifts a fraction stored just below its decimal value so that it truncates to
            // the right minute after scaling by 100. Mini100 later removes the same amount, since
            // Mini × 100 equals Mini100.
            if (decimalPart < 0)
            {
                decimalPart = decimalPart - Constants.Mini;
            }
            else
            {
                decimalPart = decimalPart + Constants.Mini;
            }
            decimalPart = decimalPart * 100;
            SurveyMath.Modf(decimalPart, out decimalPart, out double? minuteAsDecimal);

            if (decimalPart < 0)
            {
                minuteAsDecimal = minuteAsDecimal + Constants.Mini100;
            }
            else
            {
                minuteAsDecimal = minuteAsDecimal - Constants.Mini100;
            }

            // Trace for 12.3045: .3045 × 100 is 30.45, so the 30 minutes give 0.5 and the .45
            // leftover gives .45/36 = 0.0125, for a total of 12.5125.
            var tempDecimal = decimalPart / 60;

            double? temp = intergerPart + tempDecimal;

            // Dividing by 36 equals scaling the leftover by 100 into seconds and then dividing by
            // 3600.
            tempDecimal = minuteAsDecimal / 36;

            return posNeg * (temp + tempDecimal);
        }

        public static double? RadiansToDms(this double? x)
        {
            return (x.RadianToDegree()).DegreeToDms();
        }
        public static double? DmsToRadians(this double? x)
        {
            return (x.DmsToDegree()).DegreeToRadian();
        }
        public static double? GradToRadians(this double? grad)
        {
            return grad * Math.PI / 200.0;
        }
        public static double? RadiansToGrad(this double? x)
        {
            return 200.0 * x / Math.PI;
        }
        public static double? MilToRadians(this double? mil)
        {
            return mil * Math.PI / 3200.0;
        }
        public static double? RadiansToMil(this double? x)
        {
            return 3200.0 * x / Math.PI;
        }
        public static double? DegreeToMathRad(this double? degree)
        {
            // 0° gives π/2, 90° gives 0 and 180° gives 3π/2.
            return (Math.PI / 2.0 - Math.PI / 180.0 * degree).mod2PI();
        }
        public static double? DdmmPosToRadians(this double? ddmm)
        {
            if (ddmm == null) return null;

            double? minutes;
            // The input packs degrees × 100 plus minutes: 4530.5 becomes 45.305, which gives 45°
            // and 30.5 minutes.
            ddmm = ddmm / 100;

            var interger = Math.Truncate(ddmm.Value);

            minutes = (ddmm - interger) * 100;

            return (interger + minutes / 60) * Math.PI / 180;
        }
        public static double? RadiansToDdmmPos(this double? radians)
        {
            double? deg;
            double? min;
            deg = radians * 180 / Math.PI;

            SurveyMath.Modf(deg, out deg, out min);

            min = min * 60;
            deg = deg * 100;

            return deg + min;

        }
    }
}
