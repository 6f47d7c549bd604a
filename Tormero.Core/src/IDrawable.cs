/*
 * Declares a drawable object: its bounding extents, a test against a region, drawing onto an IMap,
 * and selection.
 */
namespace Tormero.Core
{
    public interface IDrawable
    {
        #region Properties
        IExtents Extents { get; }
        #endregion


        #region Methods
        bool Intersects(IExtents testRegion);
        void Draw(IMap map);
        #endregion

        #region Selection
        bool Selected { get; set; }
        #endregion
    }
}
