/*
 * Declares a position by nullable latitude, longitude and height values.
 */
namespace Tormero.Core
{
    public interface IGeodeticLocation
    {
        #region Properties
        double? Latitude { get; set; }
        double? Longitude { get; set; }
        double? Height { get; set; }
        #endregion
    }
}
