/*
 * Declares a two-way mapping between world coordinates and device drawing coordinates, with both
 * viewports, scale factors in each direction, and operations that adjust the mapping.
 */
namespace Tormero.Core
{
    public interface IDrawingTransformer
    {
        #region Properties

        double WorldToDeviceScale { get; }
        double DeviceToWorldScale { get; }
        IExtents WorldViewPort { get; }
        IExtents DeviceViewPort { get; }
        DrawPoint DeviceCenter { get; }
        #endregion

        #region Methods

        void Reset(IExtents deviceSpace, IExtents worldSpace);

        DrawPoint WorldToDevice(ILocation point);
        /// <summary>
        /// Overload with no return value that takes a caller-supplied DrawPoint alongside the world
        /// location.
        /// </summary>
        void WorldToDevice(ILocation point, DrawPoint device);
        IExtents WorldToDevice(IExtents world);

        ILocation DeviceToWorld(DrawPoint point);
        IExtents DeviceToWorld(IExtents device);

        void Scale(double scaleX, double scaleY);
        void Translate(double translateX, double translateY);
        void Rotate(double rotationAngle);
        void Zoom(double zoomFactor, DrawPoint deviceLocation);

        #endregion
    }
}
