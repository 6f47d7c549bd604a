/*
 * Converts horizontal distances in metres into angular offsets in radians on a sphere of fixed
 * radius.
 */
using System;

namespace Tormero.Core
{
    public static class GeodeticMath
	{
		public static readonly double EarthRadius = 6378000.0;

		/// <summary>
		/// Angle equals arc length divided by radius. For example, 6378 m at height 0 gives 6378 /
		/// 6378000 = 0.001 rad.
		/// </summary>
		public static double DeltaLatitudeFromMeters(double horizontalDistance, double ellipsoidHeight)
		{
			return horizontalDistance / (EarthRadius + ellipsoidHeight);
		}
		/// <summary>
		/// Parallels shrink by cos(latitude), so the same distance spans more longitude away from
		/// the equator. At latitude π/3 (cos 0.5), 6378 m gives 0.002 rad.
		/// </summary>
		public static double DeltaLongitudeFromMeters(double horizontalDistance, double latitude, double ellipsoidHeight)
		{
			// Near a pole the cosine is almost zero, so this returns a full turn, 2π, and any
			// longitude difference falls within it.
			if (Math.Abs(Math.Cos(latitude)) < 1e-11)
				return 2 * Math.PI;

			return horizontalDistance / ((EarthRadius+ellipsoidHeight) * Math.Cos(latitude));
		}
	}
}
