/*
 * Names the two ways a curve can turn: to the right or to the left.
 */
namespace Tormero.Core
{
    public enum CurveDirection
    {
        Right,
        Left,
    }
}
