/*
 * Pairs a display name with an arbitrary value, built on NotificationObject.
 */
namespace Galbemex.UI.WPF
{
    public class NameValue : NotificationObject
    {
        public object Value { get; set; }
        public string Name { get; set; }
    }
}
