/*
 * Solves a circular curve from some of its elements. The caller sets some nullable properties,
 * calls Solve, and reads the other elements back from the same properties. Solve first checks that
 * a radius or a central angle is given, plus enough to derive the other. It then fills the missing
 * one of Radius and Delta from the first non-null of Length, Chord, Tangent, External or
 * MidOrdinate. From those two it computes the other elements, taking triangle areas from
 * TriangleSolver.TriangleSas, and finally makes most stored values non-negative. Angles are in
 * radians throughout.
 */
using System;
using System.Linq;

namespace Tormero.Core
{
    public class CurveSolver
    {
        public double? Radius { get; set; }
        /// <summary>
        /// Central angle in radians, since it goes straight into Math.Sin, Math.Tan, Math.Asin and
        /// Math.Acos.
        /// </summary>
        public double? Delta { get; set; }
        public double? Length { get; set; }
        public double? Chord { get; set; }
        /// <summary>
        /// Angle in radians that a 100-unit arc subtends; after solving it is 100 / Radius.
        /// </summary>
        public double? DegreeArc { get; set; }
        /// <summary>
        /// Angle in radians that a 100-unit chord subtends; after solving it is null when Radius is
        /// 50 or less.
        /// </summary>
        public double? DegreeChord { get; set; }
        public double? Tangent { get; set; }
        public double? External { get; set; }
        public double? MidOrdinate { get; set; }
        public double? Segment { get; set; }
        public double? Sector { get; set; }
        /// <summary>
        /// Area between the arc and its two tangents; it is null when Delta is within 0.00001 of
        /// pi.
        /// </summary>
        public double? Fillet { get; set; }
        /// <summary>
        /// When true, DeltaSolutions replaces the angle it derives with two pi minus that angle,
        /// wrapped by SurveyMath.Mod2Pi; it has no effect when Delta is given.
        /// </summary>
        public bool Large { get; set; }

        public CurveSolver()
        { }

        /// <summary>
        /// Requires a radius or a central angle; when only one of them is set, one of Length,
        /// Chord, Tangent, External or MidOrdinate must also be set. Any DegreeArc or DegreeChord
        /// input makes it return false.
        /// </summary>
        public bool SolutionIsPossible()
        {
            if (DegreeArc != null) return false;
            if (DegreeChord != null) return false;

            bool hasRadius = new bool[] { Radius != null, DegreeArc != null, DegreeChord != null }.Any(p => p == true);
            bool hasDelta = Delta != null;

            if (hasRadius == false && hasDelta == false) return false;

            if (hasRadius == true && hasDelta == true) ; /* do nothing */
            else
            {
                if (Length != null) ; // do nothing
                else if (Chord != null) ; // do nothing
                else if (Tangent != null) ; // do nothing
                else if (External != null) ; // do nothing
                else if (MidOrdinate != null) ; // do nothing
                else return false;
            }

            return true;
        }  

        /// <summary>
        /// Needs Radius set and derives Delta from the first set element. An inverse-trig argument
        /// that rounding pushes just outside its domain is snapped to plus or minus one; anything
        /// further out returns false.
        /// </summary>
        private bool DeltaSolutions()
        {
            /////////////////////////////// solve for Delta
            if (Length != null)
                Delta = Length / Radius;
            else if (Chord != null)
            {
                // Inverts Chord = 2R sin(Delta/2): R = 10 and Chord = 10 give 0.5, so Delta = 2
                // asin(0.5) = pi/3.
                double? denom = Radius * 2.0;
                double? dTemp = Chord / denom;
                if (dTemp == null) return false;
                if (!Validate.IsInArcSinDomain(dTemp))
                {
                    if (Validate.IsZeroAngle(Math.Abs(dTemp.Value) - 1.0)) // use angle because value puts us in the domain
                    {
                        if (0.0 > dTemp) dTemp = -1.0;
                        else dTemp = 1.0;
                    }
                    else return false;
                }

                Delta = (2.0 * Math.Asin(dTemp.Value));
            }
            else if (Tangent != null)
            {
                // Inverts Tangent = R tan(Delta/2), so a positive tangent gives Delta below pi.
                double? dTemp = Tangent / Radius;
                if (dTemp == null) return false;
                Delta = (2.0 * Math.Atan(dTemp.Value));
            }
            else if (External != null)
            {
                // This is cos(Delta/2), from External = R(1/cos(Delta/2) - 1): R = 10 and External
                // = 10 give 0.5, so Delta = 2pi/3.
                var dTemp = 1.0 / (External / Radius + 1.0);
                if (dTemp == null) return false;
                if (!Validate.IsInArcSinDomain(dTemp))
                {
                    if (Validate.IsZeroAngle(Math.Abs(dTemp.Value) - 1.0)) // use angle because value puts us in the domain
                    {
                        if (0.0 > dTemp) dTemp = -1.0;
                        else dTemp = 1.0;
                    }
                    else return false;
                }

                Delta = (2.0 * Math.Acos(dTemp.Value));
            }
            else if (MidOrdinate != null)
            {
                // A mid-ordinate up to the radius means MidOrdinate = R(1 - cos(Delta/2)). A
                // larger one means the arc passes the centre, where MidOrdinate = R + R cos((2pi -
                // Delta)/2).
                double? mo = MidOrdinate;
                if (MidOrdinate > Radius) mo = MidOrdinate - Radius;

                var dTemp = MidOrdinate > Radius ? mo / Radius : 1.0 - mo / Radius;
                if (dTemp == null) return false;
                if (!Validate.IsInArcSinDomain(dTemp))
                {
                    if (Validate.IsZeroAngle(Math.Abs(dTemp.Value) - 1.0)) // use angle because value puts us in the domain
                    {
                        if (0.0 > dTemp) dTemp = -1.0;
                        else dTemp = 1.0;
                    }
                    else return false;
                }

                Delta = (2.0 * Math.Acos(dTemp.Value));

                if (MidOrdinate > Radius)
                {
                    // R = 10 and MidOrdinate = 15 give mo = 5, dTemp = 0.5 and 2pi/3 above, so
                    // Delta becomes 4pi/3.
                    Delta = (Math.PI * 2.0 - Delta);
                }
            }
            
            if(Large == true)
            {
                Delta = SurveyMath.Mod2Pi(Math.PI * 2.0 - Delta.Value);
            }

            return true;
        }

        /// <summary>
        /// Derives Radius from Delta and the first set element, mirroring DeltaSolutions. Delta
        /// must be set, because the trig branches read deltaOver2.Value.
        /// </summary>
        private bool RadiusSolutions()
        {
            /////////////////////////////// solve for Radius
            double? deltaOver2 = Delta / 2.0;

            // Degree of curve by a 100-unit arc gives R = 100 / DegreeArc; by a 100-unit chord it
            // gives R = 50 / sin(DegreeChord/2).
            if (DegreeArc != null)
                Radius = 100.0 / DegreeArc;
            else if (DegreeChord != null)
                Radius = 50.0 / Math.Sin(DegreeChord.Value / 2.0);
            else if (Length != null)
                Radius = Length / Delta;
            else if (Chord != null)
                Radius = Chord / (2.0 * Math.Sin(deltaOver2.Value));
            else if (Tangent != null)
                Radius = Tangent / Math.Tan(deltaOver2.Value);
            else if (External != null)
            {
                // At Delta = pi, cos(Delta/2) is zero and the divisor below has no finite value.
                if (Validate.IsZeroAngle(Delta - Math.PI)) // use angle because value may be big
                    return false;
                Radius = External / (1.0 / Math.Cos(deltaOver2.Value) - 1.0);
            }
            else if (MidOrdinate != null)
            {
                // Zero when Delta/2 has a cosine of exactly one; a zero-angle curve has zero
                // mid-ordinate at any radius.
                double rHold = 1.0 - Math.Cos(deltaOver2.Value);
                if (rHold == 0.0)
                    return false;
                Radius = MidOrdinate / rHold;
            }

            return true;
        }

        /// <summary>
        /// Fills whichever of Radius and Delta is missing, trying Delta first.
        /// </summary>
        private bool SolveForRadiusAndDelta()
        {
            if (Radius != null && Delta != null) return true;

            if (Delta == null)
            {
                if (!DeltaSolutions()) return false;

                return true;
            }

            if (Radius == null)
            {
                if (!RadiusSolutions()) return false;

                return true;
            }

            return true;
        }

        /// <summary>
        /// Overwrites Length, Chord, DegreeArc, Sector, Segment, DegreeChord, Tangent and Fillet.
        /// It fills External and MidOrdinate only when null, so given values are kept.
        /// </summary>
        private bool SolveForEverything()
        {
            /////////////////////////////// solve for everything
            if (Validate.IsZeroAngle(Delta)) // use angle because value may be big
                return false;
            if (Validate.IsZeroDistance(Radius))
                return false;

            // For R = 10 and Delta = pi/2: Length 15.708, Chord 14.142, Sector 78.54.
            Length = Radius * Delta;
            Chord = Math.Abs((2.0 * Radius.Value) * Math.Sin(Delta.Value / 2.0));
            DegreeArc = 100.0 / Radius;
            Sector = Radius * Radius * Delta / 2.0;

            // The segment is the sector less the triangle formed by the two radii, so R = 10 and
            // Delta = pi/2 give 78.54 - 50 = 28.54. Past pi the triangle on 2pi - Delta is added
            // instead, and at exactly pi it has no area.
            if (Delta == Math.PI)
                Segment = Sector;
            else if (Delta < Math.PI)
            {
                TriangleSolver.TriangleSas(Radius, Delta, Radius, out double? tAngleA, out double? tSideCA, out double? tAngleC, out double? tArea);
                Segment = Sector - tArea;
            }
            else
            {
                TriangleSolver.TriangleSas(Radius, ((Math.PI * 2.0) - Delta), Radius, out double? tAngleA, out double? tSideCA, out double? tAngleC, out double? tArea);
                Segment = Sector + tArea;
            }

            // asin(50 / R) has a value only when the 100-unit chord fits, that is when R is at
            // least 50.
            if (Radius > 50.0)
                DegreeChord = 2.0 * Math.Asin(50.0 / Radius.Value);
            else
                DegreeChord = null;

            // Near pi the tangents are parallel and tan(Delta/2) blows up.
            if (Math.Abs(Delta.Value - Math.PI) > 0.00001)
            {
                Tangent = Radius * Math.Tan(Delta.Value / 2.0);

                if (Delta < Math.PI)
                {
                    // The two tangents meet at angle pi - Delta, and their triangle less the
                    // segment is the fillet. R = 10 and Delta = pi/2 give Tangent 10, triangle 50
                    // and Fillet 21.46.
                    TriangleSolver.TriangleSas(Tangent, (Math.PI - Delta), Tangent, out double? tAngleA, out double? tSideCA, out double? tAngleC, out double? tArea);
                    Fillet = tArea - Segment;
                }
                else
                {
                    TriangleSolver.TriangleSas(Tangent, (Math.PI - ((Math.PI * 2.0) - Delta)), Tangent, out double? tAngleA, out double? tSideCA, out double? tAngleC, out double? tArea);
                    Fillet = Segment - tArea;
                }
            }
            else
            {
                Tangent = null;
                Fillet = null;
            }

            if (External == null)
            {
                if (Math.Abs(Delta.Value - Math.PI) > 0.00001)
                {
                    // T tan(Delta/4) equals R(1/cos(Delta/2) - 1); R = 10 and Delta = 2pi/3 give
                    // 17.32 x 0.577 = 10.
                    External = Tangent * Math.Tan(Delta.Value / 4.0);
                }
                else
                    External = null;
            }

            if (MidOrdinate == null)
            {
                if (Math.Abs(Delta.Value - Math.PI) <= 0.00001)
                {
                    MidOrdinate = Radius;
                }
                else
                {
                    // Below pi, E cos(Delta/2) equals R(1 - cos(Delta/2)). Past pi the chord lies
                    // on the far side of the centre, so R is added to the distance from centre to
                    // chord.
                    if (Delta < Math.PI)
                        MidOrdinate = External * Math.Cos(Delta.Value / 2.0);
                    else
                        MidOrdinate = Radius + Radius * Math.Cos(((Math.PI * 2.0) - Delta.Value) / 2.0);
                }
            }
            return true;
        }

        /// <summary>
        /// Makes stored values non-negative, so a negative Radius still yields positive lengths and
        /// areas; Fillet is not changed.
        /// </summary>
        private void AbsoluteValues()
        {
            Radius = Radius==null? Radius:  Math.Abs(Radius.Value);
            Delta = Delta==null? Delta: Math.Abs(Delta.Value);
            Length = Length==null? Length:  Math.Abs(Length.Value);
            Chord = Chord==null? Chord:  Math.Abs(Chord.Value);
            DegreeArc = DegreeArc==null? DegreeArc:  Math.Abs(DegreeArc.Value);
            DegreeChord = DegreeChord==null? DegreeChord: Math.Abs(DegreeChord.Value);
            Tangent = Tangent==null? Tangent:  Math.Abs(Tangent.Value);
            External = External==null? External:  Math.Abs(External.Value);
            MidOrdinate = MidOrdinate==null? MidOrdinate:  Math.Abs(MidOrdinate.Value);
            Segment = Segment==null? Segment: Math.Abs(Segment.Value);
            Sector = Sector==null? Sector: Math.Abs(Sector.Value);
        }


        /// <summary>
        /// The steps must run in this order, since SolveForEverything needs both Radius and Delta.
        /// On a false result some properties may already have been changed.
        /// </summary>
        public bool Solve()
        {
            /////////////////////////////// solve for everything ///////////////////////////////
            if (SolutionIsPossible() == false) return false; // makes sure the user has given enough data

            if (SolveForRadiusAndDelta() == false) return false; // get radius and delta at least

            bool results = SolveForEverything();

            // Runs even when SolveForEverything returned false, so any values it wrote are still
            // made non-negative.
            AbsoluteValues();

            return results;
        }
    }
}
