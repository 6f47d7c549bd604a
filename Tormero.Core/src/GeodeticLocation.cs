/*
 * Stores a nullable latitude, longitude and height. The IGeodeticLocation extensions read latitude
 * and longitude as radians.
 */
namespace Tormero.Core
{
	public class GeodeticLocation : IGeodeticLocation
	{
		//MARK: IGeodeticLocation
		public double? Latitude { get; set; }
		public double? Longitude { get; set; }
		public double? Height { get; set; }

		public GeodeticLocation(double? latitude, double? longitude, double? height)
		{
			Latitude = latitude;
			Longitude = longitude;
			Height = height;
		}

		public GeodeticLocation()
		{
			Latitude = null;
			Longitude = null;
			Height = null;
		}

	}
}
