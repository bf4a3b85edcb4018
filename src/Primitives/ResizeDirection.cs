namespace Galbemex.UI.WPF.Primitives
{
    public enum ResizeDirection
    {
        NorthEast,
        NorthWest,
        SouthEast,
        SouthWest
    }
}
