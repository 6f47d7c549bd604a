/*
 * Display states: none, deleted, out of range or normal.
 */
namespace Tormero.Core
{
    public enum DisplayItemState
    {
        None,
        Deleted,
        OutOfRange,
        Normal
    }
}
