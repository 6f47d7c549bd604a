/*
 * A plain mutable point with nullable X, Y and Z. Its + and - operators work per axis, and an axis
 * missing on either side gives null for that axis.
 */
namespace Tormero.Core
{
	public class Location : ILocation
	{
		public double? X { get; set; }
		public double? Y { get; set; }
		public double? Z { get; set; }

		public static Location operator +(Location lhs, Location rhs)
		{
			return new Location(lhs.X + rhs.X, lhs.Y + rhs.Y, lhs.Z + rhs.Z);
		}
		public static Location operator -(Location lhs, Location rhs)
		{
			return new Location(lhs.X - rhs.X, lhs.Y - rhs.Y, lhs.Z - rhs.Z);
		}

		public Location(double? x, double? y, double? z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public Location(ILocation loc)
		{
			X = loc.X;
			Y = loc.Y;
			Z = loc.Z;
		}

		/// <summary>
		/// The default is the 2D origin, with Z absent.
		/// </summary>
		public Location()
		{
			X = 0.0;
			Y = 0.0;
			Z = null;
		}
	}
}
