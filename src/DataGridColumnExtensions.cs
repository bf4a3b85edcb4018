/*
 * Stores per-column metadata on DataGridColumn objects as attached properties and resolves a
 * usable name or data path for a column. Most properties only hold a value for other code to read;
 * HeaderText is the only one with a change callback, which copies the text into the column's
 * Header. ColumnName and PropertyName each try a chain of sources in a fixed order, and both fall
 * back on ClipboardPropertyPath. Some Get/Set accessors are extension methods and others are plain
 * statics, so a few getters can be called as obj.GetX() while their setters must be called as
 * DataGridColumnExtensions.SetX(obj, value).
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Galbemex.UI.WPF.Scripting;
using System.Xml.Linq;
using Galbemex.UI.WPF.Properties;


namespace Galbemex.UI.WPF
{
	public static class DataGridColumnExtensions
	{
		/// <summary>
		/// Registered with no callback, so setting it changes nothing by itself. ColumnName() reads
		/// it first, so setting it overrides every other source for that method.
		/// </summary>
		public static readonly DependencyProperty ColumnNameProperty = DependencyProperty.RegisterAttached("ColumnName",typeof(string),typeof(DataGridColumnExtensions),new FrameworkPropertyMetadata((PropertyChangedCallback)null));

		public static string GetColumnName(DependencyObject obj)
		{
			return ((string)(obj.GetValue(ColumnNameProperty)));
		}

		public static void SetColumnName(DependencyObject obj, string value)
		{
			obj.SetValue(ColumnNameProperty, value);
		}

		/// <summary>
		/// Defines an alternative header text for a DataGridColumn.
		/// This text will be displayed instead of the Header property
		/// of the column.
		/// </summary>
		public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.RegisterAttached("HeaderText",typeof(string),typeof(DataGridColumnExtensions),new FrameworkPropertyMetadata(new PropertyChangedCallback(DataGridColumnExtensions.OnHeaderTextChanged)));

		/// <summary>
		/// Runs only when HeaderText actually changes, so a Header assigned directly afterwards
		/// stays until HeaderText gets a different value. A null HeaderText clears Header to null.
		/// Targets that are not DataGridColumn keep the value but are otherwise ignored.
		/// </summary>
		private static void OnHeaderTextChanged(DependencyObject d,DependencyPropertyChangedEventArgs e)
		{
			string headerText = ((string)(e.NewValue));
			DataGridColumn column = (d as DataGridColumn);
			if ((column != null))
			{
				column.Header = headerText;
			}
		}

		public static string GetHeaderText(DependencyObject target)
		{
			return ((string)(target.GetValue(HeaderTextProperty)));
		}

		public static void SetHeaderText(DependencyObject target,string value)
		{
			target.SetValue(HeaderTextProperty,value);
		}

		/// <summary>
		/// Specifies whether a DataGridColumn can be filtered and
		/// by which mechanism the filtering should be done.
		/// </summary>
		public static DependencyProperty FilterTypeProperty = DependencyProperty.RegisterAttached("FilterType",typeof(FilterType),typeof(DataGridColumnExtensions));

		/// <summary>
		/// FilterTypeProperty has no metadata default, so an unset column returns
		/// default(FilterType), the enum's zero value.
		/// </summary>
		public static FilterType GetFilterType(DependencyObject target)
		{
			return ((FilterType)(target.GetValue(FilterTypeProperty)));
		}

		public static void SetFilterType(DependencyObject target,FilterType value)
		{
			target.SetValue(FilterTypeProperty,value);
		}

		/// <summary>
		/// The ControlTemplate for the HeaderFilterBox
		/// </summary>
		public static readonly DependencyProperty FilterBoxControlTemplateProperty = DependencyProperty.RegisterAttached("FilterBoxControlTemplate",typeof(System.Windows.Controls.ControlTemplate),typeof(DataGridColumnExtensions));

		public static System.Windows.Controls.ControlTemplate GetFilterBoxControlTemplate(DependencyObject target)
		{
			return ((System.Windows.Controls.ControlTemplate)(target.GetValue(DataGridColumnExtensions.FilterBoxControlTemplateProperty)));
		}

		public static void SetFilterBoxControlTemplate(DependencyObject target,System.Windows.Controls.ControlTemplate value)
		{
			target.SetValue(DataGridColumnExtensions.FilterBoxControlTemplateProperty,value);
		}

		/// <summary>
		/// ItemProperty is the first source PropertyName() checks, so setting it overrides the
		/// binding path for that method.
		/// </summary>
		public static readonly DependencyProperty ItemPropertyProperty = DependencyProperty.RegisterAttached("ItemProperty",typeof(string),typeof(DataGridColumnExtensions));

		public static string GetItemProperty(DependencyObject obj)
		{
			return ((string)(obj.GetValue(ItemPropertyProperty)));
		}

		public static void SetItemProperty(DependencyObject obj,string value)
		{
			obj.SetValue(ItemPropertyProperty,value);
		}

		/// <summary>
		///Finds the column name from the ColumnName Attached Property or Column.SortMemberPath, if none are set tries to get out the path from the binding 
		/// </summary>
		public static string ColumnName(this DataGridColumn column)
		{
			// Sources are tried in order: attached ColumnName, SortMemberPath, the Binding path,
			// then the clipboard binding path. An empty string counts as unset at each step.
			// Example: SortMemberPath "Amount" with a binding path "Price" returns "Amount".
			string result = DataGridColumnExtensions.GetColumnName(column);

			if (string.IsNullOrEmpty(result))
			{
				result = column.SortMemberPath;
			}

			if (string.IsNullOrEmpty(result) && (column is DataGridBoundColumn))
			{
				DataGridBoundColumn boundColumn = (DataGridBoundColumn)column;
				// Only a plain Binding has a readable Path. A MultiBinding or PriorityBinding
				// skips this step.
				if (boundColumn.Binding is Binding)
				{
					// A Binding with no Path yields null here, so the clipboard step still runs.
					result = ((Binding)boundColumn.Binding).Path?.Path;
				}
			}

			if (string.IsNullOrEmpty(result))
			{
				// ClipboardPropertyPath returns string.Empty when it finds nothing, so the method
				// can end with an empty string.
				result = column.ClipboardPropertyPath();
			}

			return (result);
		}

		/// <summary>
		///(PropertyName) Finds the path of the data property that this column is bound to 
		/// </summary>
		public static string PropertyName(this DataGridColumn column)
		{
			// Uses a different order than ColumnName(): ItemProperty, the Binding path, the
			// clipboard path, and SortMemberPath last. For the column with SortMemberPath "Amount"
			// and binding path "Price", this returns "Price" while ColumnName() returns "Amount".
			string result = DataGridColumnExtensions.GetItemProperty(column);

			if (string.IsNullOrEmpty(result))
			{
				DataGridBoundColumn boundColumn = column as DataGridBoundColumn;
				if ((boundColumn != null) && (boundColumn.Binding is Binding))
				{
					result = ((Binding)boundColumn.Binding).Path?.Path;
				}
			}

			if (string.IsNullOrEmpty(result))
			{
				result = column.ClipboardPropertyPath();
			}

			if (string.IsNullOrEmpty(result))
			{
				result = column.SortMemberPath;
			}

			return (result);
		}

		public static string ClipboardPropertyPath(this DataGridColumn column)
		{
			// Only a plain Binding is read. Any other BindingBase, or no clipboard binding at all,
			// gives string.Empty.
			BindingBase bindingBase = column.ClipboardContentBinding;
			if ((bindingBase != null) && (bindingBase is Binding))
			{
				return ((Binding)bindingBase).Path.Path;
			}

			return (string.Empty);
		}

		/// <summary>
		/// DependencyProperty for usage for the VolumeDataGrid asigning
		/// IndexValues to rows with source IndexValue = KeyIndexValue
		/// </summary>
		public static readonly DependencyProperty KeyIndexProperty = DependencyProperty.RegisterAttached("KeyIndex",typeof(int),typeof(DataGridColumnExtensions),new UIPropertyMetadata(-1));

		/// <summary>
		/// KeyIndex defaults to -1 through its UIPropertyMetadata, so -1 means no key index was
		/// assigned.
		/// </summary>
		public static int GetKeyIndex(this DependencyObject obj)
		{
			return ((int)(obj.GetValue(KeyIndexProperty)));
		}

		public static void SetKeyIndex(DependencyObject obj,int value)
		{
			obj.SetValue(KeyIndexProperty,value);
		}

		/// <summary>
		/// Columns that never set ValuesFilterType report StringValuesFilterType.Contains.
		/// </summary>
		public static readonly DependencyProperty ValuesFilterTypeProperty = DependencyProperty.RegisterAttached("ValuesFilterType",typeof(StringValuesFilterType),typeof(DataGridColumnExtensions),new UIPropertyMetadata(StringValuesFilterType.Contains));

		public static StringValuesFilterType GetValuesFilterType(this DependencyObject obj)
		{
			return ((StringValuesFilterType)(obj.GetValue(ValuesFilterTypeProperty)));
		}

		public static void SetValuesFilterType(DependencyObject obj,StringValuesFilterType value)
		{
			obj.SetValue(ValuesFilterTypeProperty,value);
		}

		/// <summary>
		/// This property is owned by this class and registered without the Inherits flag. It is
		/// therefore separate from FrameworkElement.DataContext and does not flow down the element
		/// tree.
		/// </summary>
		public static readonly DependencyProperty DataContextProperty = DependencyProperty.RegisterAttached("DataContext",typeof(object),typeof(DataGridColumnExtensions));

		public static object GetDataContext(DependencyObject obj)
		{
			return (obj.GetValue(DataContextProperty));
		}

		public static void SetDataContext(this DependencyObject obj,object value)
		{
			obj.SetValue(DataContextProperty,value);
		}

		/// <summary>
		/// No metadata is given, so an unset column reports false.
		/// </summary>
		public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.RegisterAttached("IsSelected",typeof(bool),typeof(DataGridColumnExtensions));

		public static bool GetIsSelected(DependencyObject obj)
		{
			return ((bool)(obj.GetValue(IsSelectedProperty)));
		}

		public static void SetIsSelected(DependencyObject obj,bool value)
		{
			obj.SetValue(IsSelectedProperty,value);
		}

		/// <summary>
		/// Unset columns report false, as with IsSelected.
		/// </summary>
		public static readonly DependencyProperty IsExcludedProperty = DependencyProperty.RegisterAttached("IsExcluded",typeof(bool),typeof(DataGridColumnExtensions));

		public static bool GetIsExcluded(this DependencyObject obj)
		{
			return ((bool)(obj.GetValue(IsExcludedProperty)));
		}

		public static void SetIsExcluded(this DependencyObject obj,bool value)
		{
			obj.SetValue(IsExcludedProperty,value);
		}

		/// <summary>
		/// With no metadata default, an unset LayoutWidth reads as 0.0, which is distinct from any
		/// width actually stored.
		/// </summary>
		public static readonly DependencyProperty LayoutWidthProperty = DependencyProperty.RegisterAttached("LayoutWidth",typeof(double),typeof(DataGridColumnExtensions));

		public static double GetLayoutWidth(DependencyObject obj)
		{
			return ((double)(obj.GetValue(LayoutWidthProperty)));
		}

		public static void SetLayoutWidth(this DependencyObject obj,double value)
		{
			obj.SetValue(LayoutWidthProperty,value);
		}

		/// <summary>
		/// Unset columns report HorizontalAlignment.Stretch.
		/// </summary>
		public static readonly DependencyProperty HeaderAlignmentProperty = DependencyProperty.RegisterAttached("HeaderAlignment",typeof(HorizontalAlignment),typeof(DataGridColumnExtensions),new UIPropertyMetadata(HorizontalAlignment.Stretch));

		public static HorizontalAlignment GetHeaderAlignment(DependencyObject obj)
		{
			return ((HorizontalAlignment)(obj.GetValue(HeaderAlignmentProperty)));
		}

		public static void SetHeaderAlignment(DependencyObject obj,HorizontalAlignment value)
		{
			obj.SetValue(HeaderAlignmentProperty,value);
		}

		/// <summary>
		/// Holds a string with no default, so an unset column returns null.
		/// </summary>
		public static readonly DependencyProperty AmountPropertyProperty = DependencyProperty.RegisterAttached("AmountProperty",typeof(string),typeof(DataGridColumnExtensions));

		public static string GetAmountProperty(DependencyObject obj)
		{
			return ((string)(obj.GetValue(AmountPropertyProperty)));
		}

		public static void SetAmountProperty(DependencyObject obj,string value)
		{
			obj.SetValue(AmountPropertyProperty,value);
		}

		/// <summary>
		/// Same as AmountProperty: a plain string value that is null until set.
		/// </summary>
		public static readonly DependencyProperty AdditionalFilterPropertyProperty = DependencyProperty.RegisterAttached("AdditionalFilterProperty",typeof(string),typeof(DataGridColumnExtensions));

		public static string GetAdditionalFilterProperty(DependencyObject obj)
		{
			return ((string)(obj.GetValue(AdditionalFilterPropertyProperty)));
		}

		public static void SetAdditionalFilterProperty(DependencyObject obj,string value)
		{
			obj.SetValue(AdditionalFilterPropertyProperty,value);
		}

		/// <summary>
		/// GetValue returns the same XElement instance that was stored. Edits made through the
		/// getter therefore change the element every other reader sees, without raising a property
		/// change.
		/// </summary>
		public static readonly DependencyProperty ExtendedLayoutInfoProperty = DependencyProperty.RegisterAttached("ExtendedLayoutInfo",typeof(XElement),typeof(DataGridColumnExtensions));

		public static XElement GetExtendedLayoutInfo(this DependencyObject obj)
		{
			return ((XElement)(obj.GetValue(ExtendedLayoutInfoProperty)));
		}

		public static void SetExtendedLayoutInfo(this DependencyObject obj,XElement value)
		{
			obj.SetValue(ExtendedLayoutInfoProperty,value);
		}

		/// <summary>
		/// Defaults to false through its metadata. The getter and setter are both extension
		/// methods.
		/// </summary>
		public static readonly DependencyProperty IsGroupedByProperty = DependencyProperty.RegisterAttached("IsGroupedBy",typeof(bool),typeof(DataGridColumnExtensions),new PropertyMetadata(false));

		public static bool GetIsGroupedBy(this DependencyObject element)
		{
			return ((bool)(element.GetValue(IsGroupedByProperty)));
		}

		public static void SetIsGroupedBy(this DependencyObject element,bool value)
		{
			element.SetValue(IsGroupedByProperty,value);
		}

		/// <summary>
		/// Unset columns report Visibility.Collapsed.
		/// </summary>
		public static readonly DependencyProperty GroupingButtonVisibilityProperty = DependencyProperty.RegisterAttached("GroupingButtonVisibility",typeof(Visibility),typeof(DataGridColumnExtensions),new PropertyMetadata(Visibility.Collapsed));

		public static Visibility GetGroupingButtonVisibility(DependencyObject obj)
		{
			return ((Visibility)(obj.GetValue(GroupingButtonVisibilityProperty)));
		}

		public static void SetGroupingButtonVisibility(DependencyObject obj,Visibility value)
		{
			obj.SetValue(GroupingButtonVisibilityProperty,value);
		}

		/// <summary>
		/// No metadata default, so an unset column returns default(GroupStatisticOption), the
		/// enum's zero value.
		/// </summary>
		public static readonly DependencyProperty GroupStatisticsProperty = DependencyProperty.RegisterAttached("GroupStatistics",typeof(GroupStatisticOption),typeof(DataGridColumnExtensions));

		public static GroupStatisticOption GetGroupStatistics(this DependencyObject obj)
		{
			return ((GroupStatisticOption)(obj.GetValue(GroupStatisticsProperty)));
		}

		public static void SetGroupStatistics(DependencyObject obj,GroupStatisticOption value)
		{
			obj.SetValue(GroupStatisticsProperty,value);
		}
	}
}
