/*
 * A named survey point that carries grid X/Y/Z and geodetic latitude, longitude and height. It
 * also holds a document key, name, description and code.
 */
using System.Collections.Generic;

namespace Tormero.Core
{
	public class Point : IPoint, ILocation, IGeodeticLocation
	{

		public double? X { get; set; }

		public double? Y { get; set; }

		public double? Z { get; set; }

		public double? Latitude { get; set; }

		public double? Longitude { get; set; }

		public double? Height { get; set; }

		public string DocumentKey { get; set; }

		public string Name { get; set; }

		public string Description { get; set; }

		public string Code { get; set; }

		public Point()
		{
			// InitializeValues is virtual, so an override runs from this constructor before a
			// derived constructor's body.
			InitializeValues();
		}

		/// <summary>
		/// Copies the coordinates, document key, name and description from another point. It does
		/// not call InitializeValues.
		/// </summary>
		public Point(IPoint point)
		{
			X = point.X;
			Y = point.Y;
			Z = point.Z;
			Latitude = point.Latitude;
			Longitude = point.Longitude;
			Height = point.Height;
			DocumentKey = point.DocumentKey;
			Name = point.Name;
			Description = point.Description;
		}

		public Point(string docKey)
		{
			InitializeValues();
			// Replaces the empty key that InitializeValues just set.
			DocumentKey = docKey;
		}

		public virtual void InitializeValues()
		{
			DocumentKey = "";
		}

		/// <summary>
		/// Both display methods return new empty lists.
		/// </summary>
		public List<DisplayItem> ToDisplayItemList()
		{
			return new List<DisplayItem>();
		}

		public List<List<DisplayItem>> ToDisplayItemListCollection()
		{
			return new List<List<DisplayItem>>();
		}
	}

}
