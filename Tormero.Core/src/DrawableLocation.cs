/*
 * Wraps a nullable X/Y/Z world position and an optional text tag so that it can be selected,
 * hit-tested and drawn on an IMap.
 */
namespace Tormero.Core
{
	public class DrawableLocation : ILocation, IDrawable
	{
		//MARK: IDrawable
		public bool Selected { get; set; }

		//MARK: IRegionLimit
		public IExtents Extents
		{
			// Builds a zero-size box at the point. A null X or Y makes it invalid, and Contains
			// then rejects it.
			get
			{
				return new Extents()
					{
						Top = Y,
						Left = X,
						Bottom = Y,
						Right = X
					};
			}
		}
		/// <summary>
		/// Is true only when the point lies inside testRegion, edges included.
		/// </summary>
		public bool Intersects(IExtents testRegion)
		{
			return testRegion.Contains(Extents);
		}
		/// <summary>
		/// With size 3 at device point (10,10), this traces a stroke from the centre down to
		/// (10,13) and then the square with corners (7,7) and (13,13). After that it returns to the
		/// centre and draws Tag there when Tag is set.
		/// </summary>
		public void Draw(IMap map)
		{
			DrawPoint devPoint = map.MapTransformer.WorldToDevice(this);
			int size = map.PixelScale;

			map.MoveTo(devPoint);
			map.LineTo(new DrawPoint(devPoint.X, devPoint.Y+size));
			map.LineTo(new DrawPoint(devPoint.X-size, devPoint.Y+size));
			map.LineTo(new DrawPoint(devPoint.X-size, devPoint.Y-size));
			map.LineTo(new DrawPoint(devPoint.X+size, devPoint.Y -size));
			map.LineTo(new DrawPoint(devPoint.X+size, devPoint.Y+size));
			map.MoveTo(devPoint);

			if (Tag != null)
			{
				map.MoveTo(new DrawPoint(devPoint.X, devPoint.Y));
				map.DrawLabel(Tag);
			}
		}

		//MARK: Locaiton
		public double? X { get; set; }
		public double? Y { get; set; }
		public double? Z { get; set; }
		public string Tag { get; set; }

		//MARK: Constructors
		public DrawableLocation()
		{
			X = null;
			Y = null;
			Z = null;
		}
		/// <summary>
		/// Copies only the coordinates, so Tag and Selected keep their default values.
		/// </summary>
		public DrawableLocation(ILocation loc)
		{
			X = loc.X;
			Y = loc.Y;
			Z = loc.Z;
		}
	}
}
