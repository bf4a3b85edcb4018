/*
 * Three modes with default values: Disabled (0), Bubble (1) and Handle (2).
 */
namespace Galbemex.UI.WPF.Utils
{
    public enum ErrorCollection
    {
        Disabled,
        Bubble,
        Handle
    }
}
