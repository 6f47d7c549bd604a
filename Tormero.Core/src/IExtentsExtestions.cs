/*
 * Provides geometry on IExtents rectangles, with Y increasing toward Top and X increasing toward
 * Right. Width, Height and Area measure a rectangle; Contains, Intersects and HitTest test it
 * against boxes or points; Union and Inflate enlarge it in place. Every method throws
 * ArgumentNullException when the receiver is null.
 */
using System;

namespace Tormero.Core
{
	public static class IExtentsExtestions
	{
		public static double? Width(this IExtents me)
		{
			if (me == null)
			{
				throw new ArgumentNullException("me cannot be null");
			}

			// Lifted subtraction yields null when either side is null, before Abs is applied.
			return (me.Left - me.Right).Abs();
		}
		public static double? Height(this IExtents me)
		{
			if (me == null)
			{
				throw new ArgumentNullException("me cannot be null");
			}

			return (me.Top - me.Bottom).Abs();
		}
		public static double? Area(this IExtents me)
		{
			if (me == null)
			{
				throw new ArgumentNullException("me cannot be null");
			}

			// Area is null if either dimension is null.
			double? width = me.Width();
			double? height = me.Height();

			if (width == null || height == null)
			{
				return null;
			}

			return width * height;
		}
		/// <summary>
		/// Edges are inclusive. For example, a receiver (Top 10, Left 0, Bottom 0, Right 10)
		/// contains a test box (Top 5, Left 2, Bottom 3, Right 4). A null side on the receiver
		/// makes its lifted comparison false, so the result is false.
		/// </summary>
		public static bool Contains(this IExtents me, IExtents test)
		{
			if (me == null)
			{
				throw new ArgumentNullException("me cannot be null");
			}

			//Test for null
			if (test == null)
			{
				return false;
			}

			//Test for valid
			if (!test.IsValid)
			{
				return false;
			}

			//Check if each side is inside me
			if (test.Left >= me.Left)
			{
				if (test.Top <= me.Top)
				{
					if (test.Right <= me.Right)
					{
						if (test.Bottom >= me.Bottom)
						{
							return true;
						}
					}
				}
			}

			return false;
		}
		/// <summary>
		/// Unlike the IExtents overload, this one has no validity check, and the float arguments
		/// widen to double for the comparisons.
		/// </summary>
		public static bool Contains(this IExtents me, float top, float left, float bottom, float right)
		{
			if (me == null)
			{
				throw new ArgumentNullException("me cannot be null");
			}

			if (left >= me.Left)
			{
				if (top <= me.Top)
				{
					if (right <= me.Right)
					{
						if (bottom >= me.Bottom)
						{
							return true;
						}
					}
				}
			}

			return false;
		}
		/// <summary>
		/// Boxes that only touch at an edge count as intersecting, because every comparison is
		/// inclusive.
		/// </summary>
		public static bool Intersects(this IExtents me, IExtents test)
		{
			if (me == null)
			{
				throw new ArgumentNullException("me cannot be null");
			}

			//Test for null
			if (test == null)
			{
				return false;
			}

			//Test for valid
			if (!test.IsValid)
			{
				return false;
			}

			//Check that the boxes overlap on both axes
			if (me.Left <= test.Right)
			{
				if (me.Right >= test.Left)
				{
					if (me.Top >= test.Bottom)
					{
						if (me.Bottom <= test.Top)
						{
							return true;
						}
					}
				}
			}
			return false;
		}
		public static bool HitTest(this IExtents me, ILocation test)
		{
			if (me == null)
			{
				throw new ArgumentNullException("me cannot be null");
			}

			//Check for nulls
			if (test == null)
			{
				return false;
			}

			// A null X or Y on test makes these lifted comparisons false, so an unset location
			// never hits.
			if (test.Y <= me.Top)
			{
				if (test.Y >= me.Bottom)
				{
					if (test.X <= me.Right)
					{
						if (test.X >= me.Left)
						{
							return true;
						}
					}
				}
			}

			return false;
		}
		/// <summary>
		/// Grows the receiver in place so that it also covers a, taking the larger Top and Right
		/// and the smaller Left and Bottom.
		/// </summary>
		public static void Union(this IExtents me, IExtents a)
		{
			if (me == null)
			{
				throw new ArgumentNullException("me cannot be null");
			}

			if (a == null)
			{
				throw new ArgumentNullException("parameter a cannot be null");
			}

			me.Top = me.Top.Max(a.Top);
			me.Left = me.Left.Min(a.Left);
			me.Bottom = me.Bottom.Min(a.Bottom);
			me.Right = me.Right.Max(a.Right);
		}
		/// <summary>
		/// For example, Top 10 and Bottom 0 with growTopBottom 2 become 12 and -2. A null grow
		/// value leaves that axis unchanged, and an unset side stays null.
		/// </summary>
		public static void Inflate(this IExtents me, double? growTopBottom, double? growLeftRight)
		{
			if (me == null)
			{
				throw new ArgumentNullException("me cannot be null");
			}

			if (growTopBottom != null)
			{
				me.Top = me.Top + growTopBottom;
				me.Bottom = me.Bottom - growTopBottom;
			}

			if (growLeftRight != null)
			{
				me.Left = me.Left - growLeftRight;
				me.Right = me.Right + growLeftRight;
			}
		}
	}
}
