/*
 * Extension methods for grid geometry on any ILocation: moving a point by offset, traverse or
 * rotation, measuring between two points, and checking a point against a rectangle, coordinate
 * presence or another point within tolerances. Coordinates are nullable, and C# lifted arithmetic
 * turns any sum or difference with a missing coordinate into null, so a missing value carries
 * through instead of raising an error. Inverse does the work behind the measuring helpers;
 * HorizontalDistance, Azimuth, VerticalDistance, SlopeDistance and VerticalAngle each call it and
 * keep only the outputs they need. Angles go to Math.Sin and Math.Cos, so they are in radians.
 */
using System;

namespace Tormero.Core
{
	public static class ILocationExtensions
	{
		/// <summary>
		/// Moves the point by offset times (dx, dy), so (dx, dy) acts as a direction and offset as
		/// its length: offset 2 with (0.6, 0.8) adds 1.2 to X and 1.6 to Y. Z is left unchanged.
		/// </summary>
		public static void Offset(this ILocation modifiedLocation, double offset, double dx, double dy)
		{
			if (modifiedLocation == null)
				throw new ArgumentNullException("Cannot preform Offset on a null ILocation!");

			modifiedLocation.X += dx * offset;
			modifiedLocation.Y += dy * offset;
		}

		public static void Traverse(this ILocation modifiedLocation, double azimuth, double horizontalDistance, double verticalDistance)
		{
			if (modifiedLocation == null)
				throw new ArgumentNullException("Cannot preform Traverse on a null ILocation!");

			// The azimuth is measured from the +X axis toward +Y, which matches the
			// RobustAtan2(dy, dx) result in Inverse. For example, azimuth 0 with distance 10 adds
			// 10 to X only.
			modifiedLocation.X += horizontalDistance * Math.Cos(azimuth);
			modifiedLocation.Y += horizontalDistance * Math.Sin(azimuth);
			modifiedLocation.Z += verticalDistance;
		}

		public static void Inverse(this ILocation fromLocation, ILocation toLocation, out double? horizontalDistance, out double? azimuth, out double? deltaX, out double? deltaY, out double? deltaZ)
		{
			if (fromLocation == null)
				throw new ArgumentNullException("Cannot preform Inverse on a null ILocation!");
			if (toLocation == null)
				throw new ArgumentNullException("Cannot preform Inverse to a null ILocation!");

			// Deltas run from fromLocation to toLocation. Each one is null when either side lacks
			// that coordinate.
			double? dx = toLocation.X - fromLocation.X;
			double? dy = toLocation.Y - fromLocation.Y;
			double? dz = toLocation.Z - fromLocation.Z;

			// Distance and azimuth need both horizontal deltas. A missing Z does not block them;
			// only deltaZ is null then.
			if (dx == null || dy == null)
			{
				horizontalDistance = null;
				azimuth = null;
				deltaX = dx;
				deltaY = dy;
				deltaZ = dz;
			}
			else
			{
				// For example, from (0,0) to (3,4) this gives 5, with deltaX 3 and deltaY 4.
				horizontalDistance = SurveyMath.Sqrt(Math.Pow(dx.Value, 2) + Math.Pow(dy.Value, 2));
				azimuth = SurveyMath.RobustAtan2(dy, dx);
				deltaX = dx;
				deltaY = dy;
				deltaZ = dz;
			}
		}
		public static double? HorizontalDistance(this ILocation fromLocation, ILocation toLocation)
		{
			Inverse(fromLocation, toLocation, out double? distance, out double? _, out _, out _, out _);
			return distance;
		}

		public static double? Azimuth(this ILocation fromLocation, ILocation toLocation)
		{
			Inverse(fromLocation, toLocation, out _, out double? azimuth, out _, out _, out _);
			return azimuth;
		}

		public static double? VerticalDistance(this ILocation fromLocation, ILocation toLocation)
		{
			Inverse(fromLocation, toLocation, out _, out _, out _, out _, out double? vdistance);
			return vdistance;
		}

		/// <summary>
		/// Returns null when either point lacks Z, or either lacks X or Y, because then the
		/// vertical or horizontal part is missing.
		/// </summary>
		public static double? SlopeDistance(this ILocation fromLocation, ILocation toLocation)
		{
			Inverse(fromLocation, toLocation, out double? hdist, out _, out _, out _, out double? vdist);
			if (hdist == null || vdist == null)
			{
				return null;
			}
			else
			{
				return SurveyMath.Sqrt(Math.Pow(hdist.Value, 2) + Math.Pow(vdist.Value, 2));
			}
		}

		/// <summary>
		/// The angle is measured up from the horizontal plane, with the vertical delta as the rise
		/// and the horizontal distance as the run.
		/// </summary>
		public static double? VerticalAngle(this ILocation fromLocation, ILocation toLocation)
		{
			Inverse(fromLocation, toLocation, out double? hdist, out _, out _, out _, out double? vdist);
			return SurveyMath.RobustAtan2(vdist, hdist);
		}

		/// <summary>
		/// Rotates X and Y about origin by rotationAngle, counterclockwise when X points right and
		/// Y points up. Z is untouched. For example, (1,0) about (0,0) by π/2 ends near (0,1). The
		/// method throws if either point lacks X or Y, and otherwise returns true.
		/// </summary>
		public static bool RotateAround(this ILocation modifiedLocation, ILocation origin, double rotationAngle)
		{
			if (modifiedLocation == null)
				throw new ArgumentNullException("Cannot preform RotateAround on a null ILocation!");
			if (origin == null)
				throw new ArgumentNullException("Cannot preform RotateAround on a null origin ILocation!");

			var cosTheta = Math.Cos(rotationAngle);
			var sinTheta = Math.Sin(rotationAngle);

			var dx = modifiedLocation.X - origin.X;
			var dy = modifiedLocation.Y - origin.Y;

			if (dx == null || dy == null)
			{
				throw new InvalidOperationException("Could not calculate a delta.");
			}

			// from https://en.wikipedia.org/wiki/Rotation_matrix#In_two_dimensions
			var px = cosTheta * dx - sinTheta * dy;
			// X is written before py is computed, but py uses the saved dx and dy, so the new X
			// does not affect it.
			modifiedLocation.X = px + origin.X;

			var py = sinTheta * dx + cosTheta * dy;
			modifiedLocation.Y = py + origin.Y;

			return true;
		}

		public static bool InRect(this ILocation testLocation, double left, double top, double right, double bottom)
		{
			if (testLocation == null)
				throw new ArgumentNullException("Cannot preform InRect on a null ILocation!");

			// Y is taken to grow upward, so top must be at least bottom. Equal edges are accepted.
			if (left > right)
				throw new ArgumentException("Left/Right backwards");
			if (top < bottom)
				throw new ArgumentException("Top/Bottom backwars");

			// Edges count as inside. A point with no X or no Y is never inside.
			return (testLocation.X != null && testLocation.Y != null)
				&& testLocation.X >= left
				&& testLocation.X <= right
				&& testLocation.Y <= top
				&& testLocation.Y >= bottom;
		}

		public static bool LocationValid2D(this ILocation loc)
		{
			if (loc == null)
			{
				throw new ArgumentNullException(nameof(loc));
			}
			return loc.X.HasValue && loc.Y.HasValue;
		}

		public static bool LocationValid3D(this ILocation loc)
		{
			if (loc == null)
			{
				throw new ArgumentNullException(nameof(loc));
			}
			return LocationValid2D(loc) && loc.Z.HasValue;
		}

		/// <summary>
		/// True for a point with X and Y present and Z absent.
		/// </summary>
		public static bool LocationValid2DOnly(this ILocation loc)
		{
			if (loc == null)
			{
				throw new ArgumentNullException(nameof(loc));
			}
			return LocationValid2D(loc) && !loc.Z.HasValue;
		}

		public static bool LocationValidVertical(this ILocation loc)
		{
			if (loc == null)
			{
				throw new ArgumentNullException(nameof(loc));
			}

			return loc.Z.HasValue;
		}

		/// <summary>
		/// Checks each axis on its own against its tolerance, so the horizontal test is a square
		/// rather than a circle. With tolerance 0.01, dx 0.005 and dy 0.02 fail. A null tolerance
		/// skips that axis entirely.
		/// </summary>
		public static bool Compare(this ILocation loc1, ILocation loc2, double? horizontalTolerance, double? verticalTolerance)
		{
			if (loc1 == null)
				throw new ArgumentNullException("Cannot preform Compare on a null ILocation!");
			if (loc2 == null)
				throw new ArgumentNullException("Cannot preform Compare on a null ILocation!");

			double? dx = loc1.X - loc2.X;
			double? dy = loc1.Y - loc2.Y;
			double? dz = loc1.Z - loc2.Z;

			if (horizontalTolerance != null)
			{
				if (dx != null)
				{
					if (Math.Abs(dx.Value) > horizontalTolerance)
						return false;
				}
				else
				{
					// The delta is null here, so at least one side lacks X. The points match on
					// this axis only if both lack it.
					if (loc1.X != null || loc2.X != null)
						return false;
				}
				if (dy != null)
				{
					if (Math.Abs(dy.Value) > horizontalTolerance)
						return false;
				}
				else
				{
					if (loc1.Y != null || loc2.Y != null)
						return false;
				}
			}

			if (verticalTolerance != null)
			{
				if (dz != null)
				{
					if (Math.Abs(dz.Value) > verticalTolerance)
						return false;
				}
				else
				{
					if (loc1.Z != null || loc2.Z != null)
						return false;
				}
			}

			return true;
		}
	}
}
