/*
 * Declares a rectangular region by nullable top, left, bottom and right edges, plus a validity
 * flag.
 */
namespace Tormero.Core
{
    public interface IExtents
    {
        #region Properties
        double? Top { get; set; }
        double? Left { get; set; }
        double? Bottom { get; set; }
        double? Right { get; set; }

        bool IsValid { get; }
        #endregion
    }
}
