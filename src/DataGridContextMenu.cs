using System.Windows.Controls;
using System.Windows;

namespace Galbemex.UI.WPF
{
	/// <summary>
	/// Represents a pop-up menu that appears in a datagrid context
	/// </summary>
	public class DataGridContextMenu : ContextMenu
	{
		#region Fields (1)

		private Panel _summationContainer;

		#endregion Fields

		#region Properties (1)

		internal decimal[] SelectedAmountValues { get; set; }

		#endregion Properties

		#region Methods (3)

		// Public Methods (1) 

		/// <summary>
		/// Builds the visual tree for the DataGridContextMenu
		/// when a new style of template is applied.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			_summationContainer = this.Template.FindName("PART_SummationContainer",
				this) as Panel;
		}

		// Protected Methods (2) 

		protected override void OnClosed(
			System.Windows.RoutedEventArgs e)
		{
			base.OnClosed(e);

			// Remove that selected amount values, so that the
			// DataGridSummationInfo controls know that they need
			// to recalculate the sum values.
			SelectedAmountValues = null;
		}

		protected override void OnOpened(
			System.Windows.RoutedEventArgs e)
		{
			base.OnOpened(e);

			if (SelectedAmountValues != null)
			{
				// Remove the selected amount values, so that the
				// DataGridSummationInfo controls know that they need
				// to recalculate the sum values.
				SelectedAmountValues = null;

				if (_summationContainer != null)
				{
					// Recalculate the sum of the newly selected amount values.
					foreach (object child in _summationContainer.Children)
					{
						if (child is DataGridSummationInfo)
						{
							(child as DataGridSummationInfo).RefreshSummationInfo();
						}
					}
				}
			}
		}

		#endregion Methods
	}
}
