/*
 * Holds a mutable float X/Y pair, which DrawableLocation uses for device-space points that it
 * passes to the map.
 */
namespace Tormero.Core
{
	public class DrawPoint
	{
		//MARK: public members
		public float X;
		public float Y;

		public DrawPoint(float x, float y)
		{
			X = x;
			Y = y;
		}
	}
}
