/*
 * Provides checks, comparisons and degree conversion for IGeodeticLocation values whose latitude
 * and longitude are radians. Each method throws ArgumentNullException for a null location.
 * Compare2D and Compare3D check validity first, then convert a tolerance in metres into angular
 * limits through GeodeticMath. Equal2D and Equal3D instead use fixed angular and height
 * thresholds.
 */
using System;

namespace Tormero.Core
{
	public static class IGeodeticLocationExtensions
	{
		public static bool GeodeticValid2D(this IGeodeticLocation loc)
		{
			if (loc == null)
			{
				throw new ArgumentNullException("Cannot preform Valid2D on a null IGeodeticLocation!");
			}

			//Double check all values are not null
			if (loc.Latitude == null ||
			    loc.Longitude == null)
			{
				return false;
			}

			//Check that the lat and long is within the radian limits
			if (loc.Latitude <= Math.PI / 2 &&
			    loc.Latitude >= -Math.PI / 2 &&
			    loc.Longitude <= Math.PI &&
			    loc.Longitude >= -Math.PI)
			{
				return true;
			}

			return false;
		}
		public static bool GeodeticValid3D(this IGeodeticLocation loc)
		{
			if (loc == null)
			{
				throw new ArgumentNullException("Cannot preform Valid3D on a null IGeodeticLocation!");
			}

			// Adds one requirement to the 2D check: height must be set.
			if (GeodeticValid2D(loc))
				return loc.Height != null;

			return false;
		}
		public static bool Equal2D(this IGeodeticLocation loc1, IGeodeticLocation loc2)
		{
			if (loc1 == null)
			{
				throw new ArgumentNullException("Cannot preform Equal2D on a null IGeodeticLocation!");
			}

			if (loc2 == null)
			{
				throw new ArgumentNullException("Cannot preform Equal2D on a null IGeodeticLocation!");
			}

			// A null component on either location makes its delta null, and the location then
			// compares unequal.
			double? deltaLat = loc1.Latitude - loc2.Latitude;
			double? deltaLong = loc1.Longitude - loc2.Longitude;

			// The angular difference must be strictly below the fixed threshold on both axes.
			if (deltaLat != null && Math.Abs(deltaLat.Value) < 2.42e-11)
			{
				if (deltaLong != null && Math.Abs(deltaLong.Value) < 2.42e-11)
				{
					return true;
				}
			}
			return false;
		}
		public static bool Equal3D(this IGeodeticLocation loc1, IGeodeticLocation loc2)
		{
			if (loc1 == null)
			{
				throw new ArgumentNullException("Cannot preform Equal3D on a null IGeodeticLocation!");
			}

			if (loc2 == null)
			{
				throw new ArgumentNullException("Cannot preform Equal3D on a null IGeodeticLocation!");
			}

			double? deltaLat = loc1.Latitude - loc2.Latitude;
			double? deltaLong = loc1.Longitude - loc2.Longitude;
			double? deltaHeight = loc1.Height - loc2.Height;

			if (deltaLat != null && Math.Abs(deltaLat.Value) < 2.42e-11)
			{
				if (deltaLong != null && Math.Abs(deltaLong.Value) < 2.42e-11)
				{
					// Height must also differ by less than 1e-3, in whatever unit Height is
					// stored.
					if (deltaHeight != null && Math.Abs(deltaHeight.Value) < 1e-3)
					{
						return true;
					}
				}
			}

			return false;
		}
		public static bool Compare2D(this IGeodeticLocation loc1, IGeodeticLocation loc2, double horizontalTolerence)
		{
			if (loc1 == null)
			{
				throw new ArgumentNullException("Cannot preform Compare2D on a null IGeodeticLocation!");
			}

			if (loc2 == null)
			{
				throw new ArgumentNullException("Cannot preform Compare2D on a null IGeodeticLocation!");
			}

			if (!loc1.GeodeticValid2D() || !loc2.GeodeticValid2D())
			{
				return false;
			}

			double deltaLat = Math.Abs(loc1.Latitude.Value - loc2.Latitude.Value);
			double deltaLong = Math.Abs(loc1.Longitude.Value - loc2.Longitude.Value);
			// Uses height 0 for the sphere radius unless both heights are set and differ by more
			// than 0.1. In that case loc2's height is used.
			double height = 0;

			//Check if 3D, and compare as best as possible
			if (loc1.Height != null)
			{
				if (loc2.Height != null)
				{
					//Make sure the heights are different enough to warrent consideration
					if (Math.Abs(loc1.Height.Value - loc2.Height.Value) > 0.1)
					{
						height = loc2.Height.Value;
					}
				}
			}

			// A difference exactly equal to the limit still passes, because only a strictly
			// greater difference fails. With a 6378 m tolerance and height 0, the latitude limit
			// is 0.001 rad.
			if (deltaLat > GeodeticMath.DeltaLatitudeFromMeters(horizontalTolerence, height))
			{
				return false;
			}

			// Scales the longitude limit by loc2's latitude. At π/3, a 6378 m tolerance at height
			// 0 allows 0.002 rad.
			if (deltaLong > GeodeticMath.DeltaLongitudeFromMeters(horizontalTolerence, loc2.Latitude.Value, height))
			{
				return false;
			}
			return true;
		}
		public static bool Compare3D(this IGeodeticLocation loc1, IGeodeticLocation loc2, double horizontalTolerence, double verticalTolerence)
		{
			if (loc1 == null)
			{
				throw new ArgumentNullException("Cannot preform Compare3D on a null IGeodeticLocation!");
			}

			if (loc2 == null)
			{
				throw new ArgumentNullException("Cannot preform Compar32D on a null IGeodeticLocation!");
			}

			// Both locations need a height, so a 2D-only location always fails here.
			if (!loc1.GeodeticValid3D() || !loc2.GeodeticValid3D())
			{
				return false;
			}

			double deltaLat = Math.Abs(loc1.Latitude.Value - loc2.Latitude.Value);
			double deltaLong = Math.Abs(loc1.Longitude.Value - loc2.Longitude.Value);
			double deltaHeight = Math.Abs(loc1.Height.Value - loc2.Height.Value);

			// The sphere radius always takes loc2's height here, with no 0.1 threshold as in
			// Compare2D.
			if (deltaLat > GeodeticMath.DeltaLatitudeFromMeters(horizontalTolerence, loc2.Height.Value))
			{
				return false;
			}

			if (deltaLong > GeodeticMath.DeltaLongitudeFromMeters(horizontalTolerence, loc2.Latitude.Value, loc2.Height.Value))
			{
				return false;
			}

			// The vertical tolerance is inclusive, like the horizontal ones.
			if (deltaHeight > verticalTolerence)
			{
				return false;
			}

			return true;
		}
		public static double? LatitudeDecimal(this IGeodeticLocation loc)
		{
			if (loc == null)
			{
				throw new ArgumentNullException("Cannot preform LatitudeDecimal on a null IGeodeticLocation!");
			}

			// Multiplies radians by 180/π, so π/4 becomes 45. A null latitude returns null.
			double RAD_2_DECIMAL = 180.0 / Math.PI;

			double? lat = loc.Latitude;
			if (lat == null)
			{
				return null;
			}

			return RAD_2_DECIMAL * lat.Value;
		}
		public static double? LongitudeDecimal(this IGeodeticLocation loc)
		{
			if (loc == null)
			{
				throw new ArgumentNullException("Cannot preform LongitudeDecimal on a null IGeodeticLocation!");
			}

			// Uses the same radian-to-degree factor as LatitudeDecimal, so π becomes 180.
			double RAD_2_DECIMAL = 180.0 / Math.PI;

			double? lon = loc.Longitude;
			if (lon == null)
			{
				return null;
			}

			return RAD_2_DECIMAL * lon.Value;
		}
	}
}
