/*
 * Declares the surface drawables render onto: pixel scale, map and current transformers, point,
 * path, label and text drawing, a commit step, and a viewport query for objects to draw.
 */
using System.Collections.Generic;

namespace Tormero.Core
{
    public interface IMap
    {
        #region Properties
        int PixelScale { get; }
        IDrawingTransformer MapTransformer { get; }
        IDrawingTransformer CurrentTransformer { get; }
        #endregion

        #region Drawing

        void Commit();
        void DrawPoint(IPoint point);
        void MoveTo(DrawPoint point);
        void LineTo(DrawPoint point);
        void DrawLabel(string text);
        void DrawText(string text);
        IEnumerable<IDrawable> ObjectsToDraw(IExtents viewport);
        #endregion
    }
}
