/*
 * Five values: None, or scrolling Up, Down, Left or Right.
 */
namespace Galbemex.UI.WPF.Utils
{
    public enum ScrollDirection
    {
        None,
        Up,
        Down,
        Left,
        Right
    }
}
