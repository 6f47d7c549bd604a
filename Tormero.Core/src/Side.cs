/*
 * Classifies position relative to a line; Unknown is zero, the enum's default value.
 */
namespace Tormero.Core
{
    public enum Side
    {
        Unknown = 0,
        OnLine = 1,
        Left = 2,
        Right = 3

    }
}
