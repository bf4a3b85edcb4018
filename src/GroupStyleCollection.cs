/*
 * Names a plain List of GroupStyle objects as its own type.
 */
using Galbemex.UI.WPF;

namespace Galbemex.UI.WPF
{
	public class GroupStyleCollection: System.Collections.Generic.List<System.Windows.Controls.GroupStyle>
	{
		public GroupStyleCollection() : base()
		{
		}
	}
}
