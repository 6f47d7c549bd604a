/*
 * Solves a triangle from two sides and the included angle, or from three sides. Both methods
 * return the other angles in radians and the area through out parameters. They return false on
 * null or degenerate input, with the outputs null or only partly set. CurveSolver uses the
 * two-side form for segment and fillet areas.
 */
using System;

namespace Tormero.Core
{
    public class TriangleSolver
    {
        /// <summary>
        /// Gets CA from the law of cosines, then both angles from the law of sines. The angle
        /// facing the shorter given side is kept from asin and the other comes from the angle sum,
        /// because asin cannot yield an obtuse angle. Sides 3 and 4 at pi/2 give CA = 5 and area 6.
        /// </summary>
        public static bool TriangleSas(double? givenSideAB, double? givenAngleB, double? givenSideBC, out double? angleA, out double? sideCA, out double? angleC, out double? area)
        {
            angleA = null;
            sideCA = null;
            angleC = null;
            area = null;
            if (givenSideAB == null || givenAngleB == null || givenSideBC == null)
                return false;

            double? sideSquareTotals = (givenSideAB * givenSideAB) + (givenSideBC * givenSideBC);
            double? double_sides_x_cos_angle = (2.0 * givenSideAB) * (givenSideBC) * Math.Cos(givenAngleB.Value);

            sideCA = sideSquareTotals - double_sides_x_cos_angle;
            // A zero or negative squared side means the triangle has collapsed onto a line.
            if (sideCA <= 0.0) return false;
            sideCA = SurveyMath.Sqrt(sideCA);

            double sinAngleB = Math.Sin(givenAngleB.Value);
            double? opp_side = givenSideBC * sinAngleB;

            var sinAngleA = opp_side / sideCA;
            var sinAngleC = (givenSideAB * sinAngleB) / sideCA;

            if (sinAngleA == null || sinAngleC == null) return false;

            // Rounding can push a sine just past one, and Math.Asin would then return NaN.
            if (sinAngleA > 1.0) sinAngleA = 1.0;
            if (sinAngleC > 1.0) sinAngleC = 1.0;
            if (sinAngleA < -1.0) sinAngleA = -1.0;
            if (sinAngleC < -1.0) sinAngleC = -1.0;


            angleA = Math.Asin(sinAngleA.Value);
            angleC = Math.Asin(sinAngleC.Value);

            if (givenSideAB < givenSideBC)
            {
                angleA = (Math.PI - givenAngleB) - angleC;
            }
            else
            {
                angleC = (Math.PI - givenAngleB) - angleA;
            }

            area =  Math.Abs((givenSideAB.Value * Math.Sin(angleA.Value) * sideCA.Value / 2.0));
            return true;
        }

        public static bool TriangleSss(double? givenSideAB, double? givenSideBC, double? givenSideCA, out double? angleA, out double? angleB, out double? angleC, out double? area)
        {
            angleA = null;
            angleB = null;
            angleC = null;
            area = null;

            if (givenSideAB == null || givenSideBC == null || givenSideCA == null) return false;

            // Each side is named for the angle it faces, as in TriangleSas: BC faces A.
            double a = Math.Abs(givenSideBC.Value);
            double b = Math.Abs(givenSideCA.Value);
            double c = Math.Abs(givenSideAB.Value);

            if (Validate.IsZeroDistance(a) || Validate.IsZeroDistance(b) || Validate.IsZeroDistance(c))
                return false;
            if (a + b <= c || c + a <= b || b + c <= a) return false;

            // Law of cosines split into terms: sides 3, 4, 5 give cos A = 0.6, cos B = 0 and
            // cos C = 0.8.
            double cosAngleA = (b / (2.0 * c)) + (c / (2.0 * b)) - (a * a / (2.0 * b * c));
            double cosAngleB = (a / (2.0 * c)) + (c / (2.0 * a)) - (b * b / (2.0 * a * c));
            double cosAngleC = (a / (2.0 * b)) + (b / (2.0 * a)) - (c * c / (2.0 * a * b));

            if (Math.Abs(cosAngleA) > 1.0 || Math.Abs(cosAngleB) > 1.0 || Math.Abs(cosAngleC) > 1.0) return false;

            angleA = Math.Acos(cosAngleA);
            angleB = Math.Acos(cosAngleB);
            angleC = Math.Acos(cosAngleC);
            // Sides AB and CA meet at angle A, so half their product times sin A is the area;
            // sides 3, 4, 5 give 6.
            area =  Math.Abs((givenSideAB.Value * Math.Sin(angleA.Value) * givenSideCA.Value / 2.0));
            return true;
        }
    }
}
