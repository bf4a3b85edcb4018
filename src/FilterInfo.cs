/*
 * A plain data holder for a filter expression, its property names and text filter types.
 */
using Galbemex.UI.WPF.Scripting;

namespace Galbemex.UI.WPF
{
    public class FilterInfo
    {
        public string FilterExpression { get; set; }
        public string[] Properties { get; set; }
        public StringValuesFilterType[] TextFilterTypes { get; set; }
    }
}
