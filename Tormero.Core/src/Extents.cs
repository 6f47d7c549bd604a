/*
 * Holds a rectangle as four nullable sides. The IExtents extensions treat Top as the larger Y
 * value and Bottom as the smaller one.
 */
namespace Tormero.Core
{
	public class Extents : IExtents
	{
		//MARK: public members		
		public Extents()
        {
			Top = null;
			Left = null;
			Bottom = null;
			Right = null;
        }

		/// <summary>
		/// Copies the four sides of rhs, so later changes to either rectangle do not affect the
		/// other.
		/// </summary>
		public Extents(IExtents rhs)
        {
			Top = rhs.Top;
			Left = rhs.Left;
			Bottom = rhs.Bottom;
			Right = rhs.Right;
        }

		/// <summary>
		/// Is false while any side is unset, and the Contains and Intersects extensions then reject
		/// the rectangle as a test argument.
		/// </summary>
		public bool IsValid
        {
            get
            {
				return Top.HasValue && Left.HasValue && Bottom.HasValue && Right.HasValue;
            }
        }

		public double? Top { get; set; }
		public double? Left { get; set; }
		public double? Bottom { get; set; }
		public double? Right { get; set; }
	}
}
