/*
 * Declares a position by nullable X, Y and Z coordinates.
 */
namespace Tormero.Core
{
    public interface ILocation
    {
        #region Properties
        double? X { get; set; }
        double? Y { get; set; }
        double? Z { get; set; }
        #endregion

    }
}
