using System;
using System.Collections.Generic;

namespace Tormero.Core
{
    /// <summary>
    /// Provides basic 2D vector math functions.
    /// </summary>
    public class VectorMath
    {
        #region Public Methods

        /// <summary>
        /// Returns the dot product of the line passing from the second point to the
        /// first point and the line passing from the second to the last.
        /// </summary>
        /// <param name="vertexA">The first vertex.</param>
        /// <param name="vertexC">The second vertex.</param>
        /// <param name="vertexB">The last vertex.</param>
        /// <returns>The resulting value or null if unsolvable.</returns>
        public static double? DotProduct(ILocation vertexA, ILocation vertexC, ILocation vertexB)
        {
            if (vertexA == null)
                throw new ArgumentNullException("vertexA cannot be null!");

            if (vertexC == null)
                throw new ArgumentNullException("vertexC cannot be null!");

            if (vertexB == null)
                throw new ArgumentNullException("vertexB cannot be null!");

            double? dXA = vertexA.X - vertexC.X;
            double? dXb = vertexB.X - vertexC.X;
            double? prod1 = dXA * dXb;

            double? dYA = vertexA.Y - vertexC.Y;
            double? dYb = vertexB.Y - vertexC.Y;
            double? prod2 = dYA * dYb;

            return prod1 + prod2;
        }

        /// <summary>
        /// Returns the cross product of the line passing from the second point to the
        /// first point and the line passing from the second to the last.
        /// </summary>
        /// <param name="vertexA">The first vertex.</param>
        /// <param name="vertexC">The second vertex.</param>
        /// <param name="vertexB">The last vertex.</param>
        /// <returns>The resulting value or null if unsolvable.</returns>
        public static double? CrossProduct(ILocation vertexA, ILocation vertexC, ILocation vertexB)
        {
            if (vertexA == null)
                throw new ArgumentNullException("vertexA cannot be null!");

            if (vertexC == null)
                throw new ArgumentNullException("vertexC cannot be null!");

            if (vertexB == null)
                throw new ArgumentNullException("vertexB cannot be null!");

            double? dXA = vertexA.X - vertexC.X;
            double? dYb = vertexB.Y - vertexC.Y;
            double? prod1 = dXA * dYb;

            double? dYA = vertexA.Y - vertexC.Y;
            double? dXb = vertexB.X - vertexC.X;
            double? prod2 = dYA * dXb;

            return prod1 - prod2;
        }

        /// <summary>
        /// Gets the side of a line where the test point lies.
        /// </summary>
        /// <param name="point">The point to check.</param>
        /// <param name="vertexA">The first point on the line.</param>
        /// <param name="vertexB">the second point on the line.</param>
        /// <returns>The side of the line where the point lies.</returns>
        public static Side SideOfLine(ILocation point, ILocation vertexA, ILocation vertexB)
        {
            // Cross product of (B−A) and (point−A); positive means the point lies
            // counter-clockwise from the line, which is reported as Left.
            double? cp = CrossProduct(vertexB, vertexA, point);
            double? distance = vertexB.HorizontalDistance(vertexA);

            // A zero-length line has no sides, so any point counts as on it; this also keeps the
            // division below from dividing by zero.
            if (Validate.IsSmallNumber(distance))
                return Side.OnLine;

            // compute sign of test fraction.
            double? f = cp / distance;

            // Dividing by the line length turns the cross product into the perpendicular offset,
            // so the on-line tolerance is a distance rather than an area.
            if (Validate.IsZeroDistance(f))
                return Side.OnLine;
            else if (cp > 0)
                return Side.Left;
            else if (cp.HasValue)
                return Side.Right;
            else
                return Side.Unknown;
        }

        /// <summary>
        /// Performs a linear interpolation.
        /// </summary>
        /// <param name="A">The start location.</param>
        /// <param name="B">The end location.</param>
        /// <param name="fraction">The fraction of the way from the A to the B.</param>
        /// <returns>The resulting location.</returns>
        public static ILocation LinearInterpolate(ILocation A, ILocation B, double fraction)
        {
            if (A == null)
                throw new ArgumentNullException("A cannot be null!");

            if (B == null)
                throw new ArgumentNullException("B cannot be null!");

            Location point = new Location();

            point.X = fraction * (B.X - A.X) + A.X;
            point.Y = fraction * (B.Y - A.Y) + A.Y;
            point.Z = fraction * (B.Z - A.Z) + A.Z;

            return point;
        }

        /// <summary>
        /// Determine if the test point projects onto a given line.
        /// </summary>
        /// <param name="testPoint">The point to test.</param>
        /// <param name="A">The start of the line to test against.</param>
        /// <param name="B">The end of the line to test against.</param>
        /// <returns>True if it does, otherwise false.</returns>
        public static bool ProjectsOnLine(ILocation testPoint, ILocation A, ILocation B)
        {
            // A missing dot product falls back to -0.0000001, which is above the -0.000001 cutoff,
            // so unknown coordinates count as projecting.
            if ((DotProduct(testPoint, A, B) ?? -0.0000001) < -0.000001)
                return false;

            // Testing from both ends keeps the foot of the perpendicular between A and B; a
            // negative dot at either end means it falls beyond that end.
            if ((DotProduct(testPoint, B, A) ?? -0.0000001) < -0.000001)
                return false;

            return true;
        }

        /// <summary>
        /// Gets the included angle between two vectors.
        /// </summary>
        /// <param name="A">The first vector.</param>
        /// <param name="C">The center.</param>
        /// <param name="B">The second vector.</param>
        /// <returns>The angle in radians or null if unsolvable.</returns>
        public static double? IncludedAngle(ILocation A, ILocation C, ILocation B)
        {
            double? dot = VectorMath.DotProduct(A, C, B);
            double? divisor = A.HorizontalDistance(C) * B.HorizontalDistance(C);

            // Only a known zero divisor returns null here; a missing divisor carries through as a
            // null cosine below.
            if (divisor.HasValue ?
                divisor == 0 : false)
            {
                return null;
            }

            double? cos = dot / divisor;

            if (cos.HasValue)
            {
                // Rounding can push the ratio just past ±1, where Math.Acos returns NaN, so it is
                // clamped first.
                if (cos < -1)
                    cos = -1;

                if (cos > 1)
                    cos = 1;

                return Math.Acos((double)cos);
            }

            return null;
        }

        /// <summary>
        /// Uses Aviation Formulary to get the intersection of a line and a line
        /// </summary>
        public static ILocation LineXLine(ILocation p1, double az1, ILocation p2, double az2)
        {
            if (p1 == null)
                throw new ArgumentNullException("p1 cannot be null!");

            if (p2 == null)
                throw new ArgumentNullException("p2 cannot be null!");

            double EPS = 0.000001;
            double cA = Math.Sin(az1);
            double cB = Math.Cos(az1);
            double cC = Math.Sin(az2);
            double cD = Math.Cos(az2);
            // Azimuths are measured with cosine on X and sine on Y, so az1 = 0 points along +X.
            double cDet = cD * cA - cB * cC;
            double? cX, cY;

            // A near-zero determinant means the two directions are parallel or opposite and there
            // is no single crossing.
            if (cDet > -EPS && cDet < EPS)
                return null;

            // u is the distance along the first line from p1 to the crossing, scaled by the unit
            // direction (cos az1, sin az1).
            double? u = ((p2.Y - p1.Y) * cD - (p2.X - p1.X) * cC) / cDet;
            cX = p1.X + cB * u;
            cY = p1.Y + cA * u;

            // Z is left missing because the crossing is found in plan only.
            return new Location(cX, cY, null);
        }

        /// <summary>
        /// Intersects a segment with a line.
        /// </summary>
        public static ILocation LineXLine(
            ILocation p1a, ILocation p1b,               // line 1
            ILocation p2a, ILocation p2b,               // line 2
            out double? t1)                             // paramterized scalar 1
        {
            if (p1a == null)
                throw new ArgumentNullException("p1a cannot be null!");

            if (p1b == null)
                throw new ArgumentNullException("p1b cannot be null!");

            if (p2a == null)
                throw new ArgumentNullException("p2a cannot be null!");

            if (p2b == null)
                throw new ArgumentNullException("p2b cannot be null!");

            double EPS = 0.000001;

            // get the coefficient magnitudes.
            double? bLength1 = p1a.HorizontalDistance(p1b);
            double? bLength2 = p2a.HorizontalDistance(p2b);

            // Lines shorter than 0.001 give no usable direction; dividing by their length would
            // blow up.
            if (!bLength1.HasValue || bLength1 < 0.001)
            {
                t1 = null;
                return null;
            }
            if (!bLength2.HasValue || bLength2 < 0.001)
            {
                t1 = null;
                return null;
            }

            // x(t) = x0 + (x1-x0)t = xA + uAt
            // y(t) = y0 + (y1-y0)t= yA + vAt
            // x(r) = x2 + (x3-x2)r = xB + uBs
            // y(r) = y2 + (y3-y2)r = yB + vBs

            double? uA = (p1b.Y - p1a.Y) / bLength1;
            // Both directions are normalised to unit length, so t1 is a distance along line 1 from
            // p1a, not a 0–1 fraction of it.
            double? uB = (p1b.X - p1a.X) / bLength1;
            double? uC = (p2b.Y - p2a.Y) / bLength2;
            double? uD = (p2b.X - p2a.X) / bLength2;
            double? dU = uA * uD - uB * uC;

            // With unit directions, dU is the sine of the angle between the lines, so the
            // tolerance is an angle of about 1e-6 radians.
            if (dU > -EPS && dU < EPS) // test is positive if parallel
            {
                t1 = null;
                return null;
            }

            double? numerator = (p2a.Y - p1a.Y) * uD - (p2a.X - p1a.X) * uC;

            t1 = numerator / dU;

            return new Location(p1a.X + uB * t1, p1a.Y + uA * t1, null);
        }

        /// <summary>
        /// Computes the intersection of a line and an arc.
        /// </summary>
        /// <param name="linePt1">The point for starting the line.</param>
        /// <param name="linePt2">The point for ending the line.</param>
        /// <param name="radiusPt">The point for the center of the arc.</param>
        /// <param name="radius">The measurment for the radius of the arc.</param>
        /// <returns>This method returns an array of resulting points.  It could be 0, 1, or 2.</returns>
        public static IList<ILocation> LineXArc(ILocation linePt1, ILocation linePt2, ILocation radiusPt, double radius)
        {
            if (linePt1 == null)
                throw new ArgumentNullException("linePt1 cannot be null!");

            if (linePt2 == null)
                throw new ArgumentNullException("linePt2 cannot be null!");

            if (radiusPt == null)
                throw new ArgumentNullException("radiusPt cannot be null!");

            List<ILocation> intersectionPoints = new List<ILocation>();

            // Coordinates are shifted so the circle centre is the origin, and the results are
            // shifted back at the end.
            double? dX1 = linePt1.X - radiusPt.X;
            double? dY1 = linePt1.Y - radiusPt.Y;
            double? dX2 = linePt2.X - radiusPt.X;
            double? dY2 = linePt2.Y - radiusPt.Y;
            double? delX = dX2 - dX1;
            double? delY = dY2 - dY1;
            // dr is the squared length of the line; identical endpoints give no direction and an
            // empty result.
            double? dr = (delX * delX + (delY * delY));

            if (dr == null || dr == 0)
                return intersectionPoints;

            // beta is the discriminant r²·dr − D²; negative misses the circle, zero touches it,
            // positive crosses it twice.
            double? D = dX1 * dY2 - dX2 * dY1;
            double? beta = radius * radius * dr - D * D;
            double soln;

            if (beta == null || beta < 0)
            {
                // A tiny negative discriminant from rounding is treated as a tangent touch rather
                // than a miss.
                if (Validate.IsZeroDistance(beta))
                    beta = 0;
                else
                    return intersectionPoints;
            }

            if (beta == 0)
            {
                intersectionPoints.Add(
                    new Location(
                        delY * D / dr + radiusPt.X,
                        -delX * D / dr + radiusPt.Y,
                        null));

                return intersectionPoints;
            }

            // 2 points at most at this point.
            soln = Math.Sqrt(beta.Value);

            // Sign(delY) and Abs(delY) pair the ± terms so the X and Y offsets of each result come
            // from the same root.
            intersectionPoints.Add(
                new Location(
                    (D * delY + SurveyMath.Sign(delY) * delX * soln) / dr + radiusPt.X,
                    (-D * delX + Math.Abs(delY.Value) * soln) / dr + radiusPt.Y,
                    null));

            intersectionPoints.Add(
                new Location(
                    (D * delY - SurveyMath.Sign(delY) * delX * soln) / dr + radiusPt.X,
                    (-D * delX - Math.Abs(delY.Value) * soln) / dr + radiusPt.Y,
                    null));

            return intersectionPoints;
        }

        /// <summary>
        /// Intersects two circles given by centre and radius; returns 0, 1 or 2 points with missing
        /// Z.
        /// </summary>
        public static IList<ILocation> ArcXArc(ILocation radiusPt1, double radius1, ILocation radiusPt2, double radius2)
        {
            if (radiusPt1 == null)
                throw new ArgumentNullException("radiusPt1 cannot be null!");

            if (radiusPt2 == null)
                throw new ArgumentNullException("radiusPt2 cannot be null!");

            double? d = radiusPt1.HorizontalDistance(radiusPt2);
            double sum = radius1 + radius2;

            // When the centres are further apart than the two radii added together, or one circle
            // lies wholly inside the other, the circles cannot meet.
            if (!d.HasValue || (sum < d.Value) || (Math.Abs(radius1 - radius2) > d.Value))
                // no intersection
                return new List<ILocation>();

            // Concentric circles either coincide or never meet, and d is used as a divisor below,
            // so they give no points.
            if (Validate.IsZeroDistance(d))
                return new List<ILocation>();

            // Exact equality only; external tangency within rounding falls through to the
            // two-solution path, where a c of zero yields two equal points.
            if (sum == d ? true : false)
            {
                // one solution
                List<ILocation> intersection = new List<ILocation>();

                // The single touch point lies radius1 along the line of centres from the first
                // centre.
                intersection.Add(
                    new Location(
                        radiusPt1.X + radius1 * (radiusPt2.X - radiusPt1.X) / d,
                        radiusPt1.Y + radius1 * (radiusPt2.Y - radiusPt1.Y) / d,
                        null));

                return intersection;
            }

            // 2 solutions
            double? delta = radius1 * radius1 - radius2 * radius2;
            // midpointDistance is the distance from the first centre to the chord's midpoint: (r1² −
            // r2² + d²) / 2d. Example: r1 = 5, r2 = 5, d = 6 gives 36 / 12 = 3.
            double? value = delta + d * d;
            double? a = 2 * d;
            double? midpointDistance = value / a;

            ILocation elementA = new Location(
                radiusPt1.X + midpointDistance * (radiusPt2.X - radiusPt1.X) / d,
                radiusPt1.Y + midpointDistance * (radiusPt2.Y - radiusPt1.Y) / d,
                null);

            Location elementB = new Location(elementA);

            // Half the chord length follows by Pythagoras; with the example above, √(25 − 9) = 4.
            double? halfChordSquared = radius1 * radius1 - (midpointDistance * midpointDistance);
            double? c = SurveyMath.Sqrt(halfChordSquared);

            double? azimuth = radiusPt1.Azimuth(elementA);

            // The two points lie c either side of the chord midpoint, perpendicular to the line of
            // centres; a missing c collapses both onto the midpoint.
            elementA.Traverse(azimuth.Value + Math.PI / 2, c ?? 0.0, 0.0);
            elementB.Traverse(azimuth.Value - Math.PI / 2, c ?? 0.0, 0.0);

            return new List<ILocation>() { elementA, elementB };
        }

        /// <summary>
        /// Computes the radius arc point from the point of curvature to the
        /// point of tangent. The resulting point represents the center of
        /// an arc of the given radius between the two points. 
        /// </summary>
        /// <param name="pointOfCurvature">
        /// The point of curvature.
        /// </param>
        /// <param name="pointOfTangent">
        /// The point of tangent.
        /// </param>
        /// <param name="radius">
        /// The radius of the arc to compute the center for.
        /// </param>
        /// <param name="isLarge">
        /// True if the arc is large, false otherwise.
        /// </param>
        /// <param name="turnDirection">
        /// The direction of curvature between the two given points.
        /// </param>
        /// <returns>
        /// Returns the radius point for an arc defined by the given
        /// parameters.
        /// </returns>
        public static ILocation ComputeRadiusPoint(ILocation pointOfCurvature, ILocation pointOfTangent, double radius, bool isLarge, CurveDirection turnDirection)
        {
            if (pointOfCurvature == null)
                throw new ArgumentNullException("pointOfCurvature cannot be null!");

            if (pointOfTangent == null)
                throw new ArgumentNullException("pointOfTangent cannot be null!");

            CurveSolver curveSolver = new CurveSolver();

            // CurveSolver derives the central angle Delta from the chord, the radius and the large
            // flag; an unsolvable combination returns null.
            curveSolver.Chord = pointOfCurvature.HorizontalDistance(pointOfTangent);
            curveSolver.Radius = radius;
            curveSolver.Large = isLarge;

            if (!curveSolver.Solve())
                return null;

            // Obtain the azimuth from the point of curvature to the point of tangent.
            double? azimuth = pointOfCurvature.Azimuth(pointOfTangent);

            // Determine the point based on the deflection direction.
            double? xAzimuth;
            Location radiusPoint;

            if (turnDirection == CurveDirection.Right)
            {
                // The angle at each end between chord and radius is (π − Delta)/2, so turning that
                // far from the chord azimuth points at the centre.
                xAzimuth = azimuth + (Math.PI - curveSolver.Delta) / 2;
            }
            else
            {
                xAzimuth = azimuth - (Math.PI - curveSolver.Delta) / 2;
            }

            radiusPoint = new Location(pointOfCurvature);
            radiusPoint.Traverse((double)xAzimuth, radius, 0.0);

            // Determine the included angle between the two points
            // and the resulting radius point.
            double? calcAngle = IncludedAngle(pointOfCurvature, radiusPoint, pointOfTangent);

            if (isLarge)
            {
                // The included angle from Acos is at most π, so for a large arc the reflex angle
                // is used instead.
                calcAngle = 2 * Math.PI - calcAngle;
            }

            // A zero arc length means the radius or angle gave no real arc.
            if (Validate.IsZeroDistance(radius * calcAngle))
                return null;

            // Determine if the radius is close to the chord
            // measurement between the two poitns.
            double? radiusDist = pointOfCurvature.HorizontalDistance(radiusPoint);
            double? tangentDist = pointOfTangent.HorizontalDistance(radiusPoint);

            // The centre must be equidistant from both ends; otherwise the computed point does not
            // lie on a true arc through them.
            if (!Validate.IsZeroDistance(radiusDist - tangentDist))
                return null;

            return radiusPoint;
        }
        #endregion
    }
}
