/*
 * A WPF selector that pairs a typing area with a popup data grid of the items. In Single mode the
 * typing area is a text box; in Extended mode it is a rich text box of tokens. Typed text becomes
 * _searchText, and a search runs either at once or after a polling timer: it raises Search, then
 * runs SearchCommand or filters the collection view and preselects matching grid rows. Closing
 * with a commit copies the grid selection into SelectedItems and SelectedItem, then rebuilds the
 * shown text and the Text property. Setting Text works the other way, matching items from the
 * string. Bit flags such as UpdatingText and UpdatingSelection keep the two directions from
 * re-triggering each other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.CSharp.RuntimeBinder;
using Galbemex.UI.Data;
using Galbemex.UI.WPF.Extensions;
using Galbemex.UI.WPF.Localization;
using Galbemex.UI.WPF.Scripting;
using Galbemex.UI.WPF.Utils;

namespace Galbemex.UI.WPF
{
	/// <summary>
	/// Columns is the content property, so column elements written inside the control in XAML are
	/// added to Columns, which is later copied into the popup grid.
	/// </summary>
	[ContentProperty("Columns")]
	[DefaultProperty("Columns")]
	[TemplatePart(Name = PopupTemplateName, Type = typeof (Popup))]
	public class ComboGrid : Selector, IKeypadAware
	{
		#region Constructors

		/// <summary>
		/// Command bindings are per instance, so Edit/New post commands and
		/// DataGrid.SelectAllCommand raised inside the popup bubble up and are handled here. The
		/// timer gets no interval here; StartSearchTimer sets it just before starting.
		/// </summary>
		public ComboGrid()
		{
			CommandBindings.Add(new CommandBinding(EditPostCommand, EditPostCommandHandler));
			CommandBindings.Add(new CommandBinding(NewPostCommand, NewPostCommandHandler));
			CommandBindings.Add(new CommandBinding(DataGrid.SelectAllCommand, OnExecutedSelectAll, OnCanExecuteSelectAll));

			_searchTimer = new System.Timers.Timer();
			_searchTimer.Elapsed += _searchTimer_Elapsed;

			// Assigning through the dependency property runs SetSelectedItemsNew, which subscribes
			// to CollectionChanged on the new list and draws the initial text.
			SelectedItems = new ObservableCollection<object>();
		}

		static ComboGrid()
		{
			// Two-way by default so a bound view-model flag can open or close the drop-down. The
			// coercion step turns an early "open" into false until the control is loaded.
			IsDropDownOpenProperty = DependencyProperty.Register("IsDropDownOpen", typeof (bool), typeof (ComboGrid),
				new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
					OnIsDropDownOpenChanged, CoerceIsDropDownOpen));
			StaysOpenOnEditProperty = DependencyProperty.Register("StaysOpenOnEdit", typeof (bool), typeof (ComboGrid),
				new FrameworkPropertyMetadata(false));
			MaxDropDownHeightProperty = DependencyProperty.Register("MaxDropDownHeight", typeof (double),
				typeof (ComboGrid), new FrameworkPropertyMetadata(SystemParameters.PrimaryScreenHeight/3.0));
			MaxDropDownWidthProperty = DependencyProperty.Register("MaxDropDownWidth", typeof (double),
				typeof (ComboGrid), new FrameworkPropertyMetadata(double.NaN));
			MaxSelectionTokensCountProperty = DependencyProperty.Register("MaxSelectionTokensCount", typeof (int),
				typeof (ComboGrid));
			// AddOwner reuses TextBoxBase.IsReadOnlyProperty, so the property is shared with text
			// boxes and keeps their default value.
			IsReadOnlyProperty = TextBoxBase.IsReadOnlyProperty.AddOwner(typeof (ComboGrid));
			// Two-way and journaled. Every change goes through OnTextChanged, which turns the
			// string back into a selection through UpdateTextContainer.
			TextProperty = DependencyProperty.Register("Text", typeof (string), typeof (ComboGrid),
				new FrameworkPropertyMetadata(string.Empty,
					FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.Journal,
					OnTextChanged));
			WatermarkTextProperty = DependencyProperty.Register("WatermarkText", typeof (string), typeof (ComboGrid));
			// The callback moves the CollectionChanged subscription from the old list to the new
			// one and redraws the text from the new list.
			SelectedItemsProperty = DependencyProperty.Register("SelectedItems", typeof (IList), typeof (ComboGrid),
				new PropertyMetadata(null,
					(d, e) =>
						((ComboGrid) d).SetSelectedItemsNew(e.NewValue as IList, e.OldValue as INotifyCollectionChanged)));
			DefaultSortProperty = DependencyProperty.Register("DefaultSort", typeof (string), typeof (ComboGrid),
				new UIPropertyMetadata(OnDefaultSortChanged));
			EditTooltipTextProperty = DependencyProperty.Register("EditTooltipText", typeof (string), typeof (ComboGrid));
			NewTextProperty = DependencyProperty.Register("NewText", typeof (object), typeof (ComboGrid));
			NewTooltipTextProperty = DependencyProperty.Register("NewTooltipText", typeof (string), typeof (ComboGrid));
			SelectAllTextProperty = DependencyProperty.Register("SelectAllText", typeof (string), typeof (ComboGrid));
			OkTextProperty = DependencyProperty.Register("OkText", typeof (string), typeof (ComboGrid));
			StatusTextProperty = DependencyProperty.Register("StatusText", typeof (string), typeof (ComboGrid),
				new UIPropertyMetadata(null));
			AllTextProperty = DependencyProperty.Register("AllText", typeof (string), typeof (ComboGrid),
				new UIPropertyMetadata(OnAllTextChanged));
			SearchCommandProperty = DependencyProperty.Register("SearchCommand", typeof (ICommand), typeof (ComboGrid));
			ShowSearchRowProperty = DependencyProperty.Register("ShowSearchRow", typeof (bool), typeof (ComboGrid));
			// Read-only outside the class; only SetCollectionView and OnDropDownOpened assign it,
			// so the popup sees a new view when it opens or at once if it is already open.
			CollectionViewSourcePropertyKey = DependencyProperty.RegisterReadOnly("CollectionViewSource",
				typeof (ICollectionView), typeof (ComboGrid), new PropertyMetadata(null));
			CollectionViewSourceProperty = CollectionViewSourcePropertyKey.DependencyProperty;
			DataGridColumnsProperty = DependencyProperty.Register("DataGridColumns", typeof (ColumnsCollection),
				typeof (ComboGrid), new PropertyMetadata(OnDataGridColumnsChanged));
			// Borrows DataGrid's SelectionMode with Single as default. A change is forwarded to
			// the popup grid and drops the cached filter.
			SelectionModeProperty = DataGrid.SelectionModeProperty.AddOwner(typeof (ComboGrid),
				new PropertyMetadata(DataGridSelectionMode.Single, SelectionModeChanged));
			RestoreSelectionProperty = DependencyProperty.Register("RestoreSelection", typeof (bool), typeof (ComboGrid));
			// The callback copies the value into _searchDelay because the timer callback runs off
			// the UI thread, and dependency properties cannot be read there.
			SearchDelayProperty = DependencyProperty.Register("SearchDelay", typeof (int), typeof (ComboGrid),
				new PropertyMetadata(SearchDelayChanged));
			IsNewCommandEnabledProperty = DependencyProperty.Register("IsNewCommandEnabled", typeof (bool), typeof (ComboGrid),
				new UIPropertyMetadata(false));
			TokenTemplateProperty = DependencyProperty.Register("TokenTemplate", typeof (DataTemplate), typeof (ComboGrid));
			DisplayStringFormatProperty = DependencyProperty.Register("DisplayStringFormat", typeof (string), typeof (ComboGrid),
				new FrameworkPropertyMetadata(OnDisplayStringFormatChanged));
			RowActionTemplateProperty = DependencyProperty.Register("RowActionTemplate", typeof (DataTemplate), typeof (ComboGrid));
			KeepSearchTextProperty = DependencyProperty.Register("KeepSearchText", typeof (bool), typeof (ComboGrid),
				new PropertyMetadata(OnKeepSearchTextChanged));
			KeepStoredTextProperty = DependencyProperty.Register("KeepStoredText", typeof (bool), typeof (ComboGrid));
			DropDownPlacementProperty = DependencyProperty.Register("DropDownPlacement", typeof (PlacementMode),
				typeof (ComboGrid), new UIPropertyMetadata(PlacementMode.Bottom));
			DropDownVerticalOffsetProperty = DependencyProperty.Register("DropDownVerticalOffset", typeof (double),
				typeof (ComboGrid), new UIPropertyMetadata(0.0));
			DropDownHorizontalOffsetProperty = DependencyProperty.Register("DropDownHorizontalOffset", typeof (double),
				typeof (ComboGrid), new UIPropertyMetadata(0.0));
			UseLiteralSearchProperty = DependencyProperty.Register("UseLiteralSearch", typeof (bool), typeof (ComboGrid));
			StatusTemplateProperty = DependencyProperty.Register("StatusTemplate", typeof (DataTemplate), typeof (ComboGrid));
			DataGridStyleProperty = DependencyProperty.Register("DataGridStyle", typeof (Style), typeof (ComboGrid));
			TextBoxStyleProperty = DependencyProperty.Register("TextBoxStyle", typeof (Style), typeof (ComboGrid));
			RichTextBoxStyleProperty = DependencyProperty.Register("RichTextBoxStyle", typeof (Style), typeof (ComboGrid));
			AddNewSelectionProperty = DependencyProperty.Register("AddNewSelection", typeof (bool), typeof (ComboGrid));

			SearchEvent = EventManager.RegisterRoutedEvent("Search", RoutingStrategy.Bubble,
				typeof (RoutedEventHandler), typeof (ComboGrid));
			EditEvent = EventManager.RegisterRoutedEvent("Edit", RoutingStrategy.Bubble, typeof (ItemActionEventHandler),
				typeof (ComboGrid));
			NewEvent = EventManager.RegisterRoutedEvent("New", RoutingStrategy.Bubble, typeof (RoutedEventHandler),
				typeof (ComboGrid));
			ContainerTextChangedEvent = EventManager.RegisterRoutedEvent("ContainerTextChanged", RoutingStrategy.Bubble,
				typeof (TextChangedEventHandler), typeof (ComboGrid));

			EditPostCommand = new RoutedCommand();
			NewPostCommand = new RoutedCommand();

			// Tab cycles inside the control's own parts. Control+Tab and arrow keys are not used
			// for navigation, so the editor's key handlers can use the arrows themselves.
			KeyboardNavigation.TabNavigationProperty.OverrideMetadata(typeof (ComboGrid),
				new FrameworkPropertyMetadata(KeyboardNavigationMode.Local));
			KeyboardNavigation.ControlTabNavigationProperty.OverrideMetadata(typeof (ComboGrid),
				new FrameworkPropertyMetadata(KeyboardNavigationMode.None));
			KeyboardNavigation.DirectionalNavigationProperty.OverrideMetadata(typeof (ComboGrid),
				new FrameworkPropertyMetadata(KeyboardNavigationMode.None));
			// SelectedValue is coerced through CoerceValueCallback, which also finds and selects
			// the item that has that value.
			SelectedValueProperty.OverrideMetadata(typeof (ComboGrid),
				new FrameworkPropertyMetadata(null, CoerceValueCallback));
			DefaultStyleKeyProperty.OverrideMetadata(typeof (ComboGrid), new FrameworkPropertyMetadata(typeof (ComboGrid)));
			// The built-in TextSearch typing selection is turned off; this control does its own
			// search through the filter and the grid.
			IsTextSearchEnabledProperty.OverrideMetadata(typeof (ComboGrid), new FrameworkPropertyMetadata(false));
		}

		/// <summary>
		/// Unless an internal selection update is running, this looks the value up among the items.
		/// FindAndSelectItem returns UnsetValue only when there is no collection view yet;
		/// returning UnsetValue from a coercion keeps the previous value. A value with no matching
		/// item (null result) is still accepted.
		/// </summary>
		private static object CoerceValueCallback(DependencyObject dependencyObject, object baseValue)
		{
			var comboGrid = (ComboGrid) dependencyObject;
			if (!comboGrid.UpdatingSelection && comboGrid.FindAndSelectItem(baseValue) == DependencyProperty.UnsetValue)
			{
				baseValue = DependencyProperty.UnsetValue;
			}
			return baseValue;
		}

		#endregion

		#region Public properties()

		#region IsDropDownOpen DependencyProperty

		public static readonly DependencyProperty IsDropDownOpenProperty;

		[Bindable(true), Category("Appearance"), Browsable(false)]
		public bool IsDropDownOpen
		{
			get { return (bool) GetValue(IsDropDownOpenProperty); }
			set { SetValue(IsDropDownOpenProperty, value); }
		}

		/// <summary>
		/// An open request before the control is loaded is coerced to false and an OpenOnLoad
		/// handler is registered. The stored base value stays true, so re-coercing later opens the
		/// drop-down.
		/// </summary>
		private static object CoerceIsDropDownOpen(DependencyObject d, object value)
		{
			if ((bool) value)
			{
				var comboGrid = (ComboGrid) d;
				if (!comboGrid.IsLoaded)
				{
					comboGrid.RegisterToOpenOnLoad();
					return false;
				}
			}

			return value;
		}

		private void RegisterToOpenOnLoad()
		{
			Loaded += OpenOnLoad;
		}

		/// <summary>
		/// Posted at Input priority so the re-coercion runs after loading has finished. IsLoaded is
		/// then true, so the base value true passes CoerceIsDropDownOpen.
		/// </summary>
		private void OpenOnLoad(object sender, RoutedEventArgs e)
		{
			Loaded -= OpenOnLoad;
			Dispatcher.BeginInvoke(DispatcherPriority.Input, new DispatcherOperationCallback(param =>
			{
				CoerceValue(IsDropDownOpenProperty);
				return null;
			}), null);
		}

		/// <summary>
		/// Opening captures the mouse for the whole subtree, so clicks outside still reach
		/// OnMouseDown and OnLostMouseCapture, which close the popup. Closing moves focus back to
		/// the control if it was inside, releases the capture, and then lets OnDropDownClosed
		/// commit.
		/// </summary>
		private static void OnIsDropDownOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var comboGrid = (ComboGrid) d;
			if ((bool) e.NewValue)
			{
				Mouse.Capture(comboGrid, CaptureMode.SubTree);
				comboGrid.OnDropDownOpened(EventArgs.Empty);
			}
			else
			{
				if (comboGrid.IsKeyboardFocusWithin)
				{
					// Focusing the control itself is redirected by OnPreviewGotKeyboardFocus to
					// the editor for the current mode.
					comboGrid.Focus();
				}
				if (Mouse.Captured == comboGrid)
				{
					Mouse.Capture(null);
				}

				comboGrid.OnDropDownClosed(EventArgs.Empty);
			}
		}

		#endregion

		#region StaysOpenOnEdit DependencyProperty

		public static readonly DependencyProperty StaysOpenOnEditProperty;

		public bool StaysOpenOnEdit
		{
			get { return (bool) GetValue(StaysOpenOnEditProperty); }
			set { SetValue(StaysOpenOnEditProperty, value); }
		}

		#endregion

		#region MaxDropDownHeight DependencyProperty

		public static readonly DependencyProperty MaxDropDownHeightProperty;

		[Bindable(true), Category("Layout"), TypeConverter(typeof (LengthConverter))]
		public double MaxDropDownHeight
		{
			get { return (double) GetValue(MaxDropDownHeightProperty); }
			set { SetValue(MaxDropDownHeightProperty, value); }
		}

		#endregion

		#region MaxDropDownWidth DependencyProperty

		public static readonly DependencyProperty MaxDropDownWidthProperty;

		[Bindable(true), Category("Layout"), TypeConverter(typeof (LengthConverter))]
		public double MaxDropDownWidth
		{
			get { return (double) GetValue(MaxDropDownWidthProperty); }
			set { SetValue(MaxDropDownWidthProperty, value); }
		}

		#endregion

		#region MaxSelectionTokensCount DependencyProperty

		public static readonly DependencyProperty MaxSelectionTokensCountProperty;

		public int MaxSelectionTokensCount
		{
			get { return (int) GetValue(MaxSelectionTokensCountProperty); }
			set { SetValue(MaxSelectionTokensCountProperty, value); }
		}

		#endregion

		#region IsReadOnly DependencyProperty

		public static readonly DependencyProperty IsReadOnlyProperty;

		public bool IsReadOnly
		{
			get { return (bool) GetValue(IsReadOnlyProperty); }
			set { SetValue(IsReadOnlyProperty, value); }
		}

		#endregion

		#region Text DependencyProperty

		public static readonly DependencyProperty TextProperty;

		public string Text
		{
			get { return (string) GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		/// <summary>
		/// Switches between null and empty are ignored; for example, a change from null to ""
		/// returns at once. A change from "A" to "" reaches UpdateTextContainer and clears the
		/// selection.
		/// </summary>
		private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var comboGrid = (ComboGrid) d;
			var newValue = (string) e.NewValue;
			var oldValue = (string) e.OldValue;
			if (string.IsNullOrEmpty(newValue) && string.IsNullOrEmpty(oldValue))
			{
				return;
			}

			comboGrid.UpdateTextContainer(newValue);
		}

		#endregion

		#region WatermarkText DependencyProperty

		public static readonly DependencyProperty WatermarkTextProperty;

		public string WatermarkText
		{
			get { return (string) GetValue(WatermarkTextProperty); }
			set { SetValue(WatermarkTextProperty, value); }
		}

		#endregion

		#region SelectedItems DependencyProperty

		public static readonly DependencyProperty SelectedItemsProperty;

		[Bindable(true)]
		public IList SelectedItems
		{
			get { return (IList) GetValue(SelectedItemsProperty); }
			set { SetValue(SelectedItemsProperty, value); }
		}

		#endregion

		#region DefaultSort DependencyProperty

		public static DependencyProperty DefaultSortProperty;

		private static void OnDefaultSortChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((ComboGrid) d).ApplyDefaultSort();
		}

		public string DefaultSort
		{
			get { return (string) GetValue(DefaultSortProperty); }
			set { SetValue(DefaultSortProperty, value); }
		}

		#endregion

		#region EditTooltipText DependencyProperty

		public static DependencyProperty EditTooltipTextProperty;

		public string EditTooltipText
		{
			get { return (string) GetValue(EditTooltipTextProperty); }
			set { SetValue(EditTooltipTextProperty, value); }
		}

		#endregion

		#region NewText DependencyProperty

		public static DependencyProperty NewTextProperty;

		public object NewText
		{
			get { return GetValue(NewTextProperty); }
			set { SetValue(NewTextProperty, value); }
		}

		#endregion

		#region NewTooltipText DependencyProperty

		public static DependencyProperty NewTooltipTextProperty;

		public string NewTooltipText
		{
			get { return (string) GetValue(NewTooltipTextProperty); }
			set { SetValue(NewTooltipTextProperty, value); }
		}

		#endregion

		#region SelectAllText DependencyProperty

		public static readonly DependencyProperty SelectAllTextProperty;

		public string SelectAllText
		{
			get { return (string) GetValue(SelectAllTextProperty); }
			set { SetValue(SelectAllTextProperty, value); }
		}

		#endregion

		#region OkText DependencyProperty

		public static readonly DependencyProperty OkTextProperty;

		public string OkText
		{
			get { return (string) GetValue(OkTextProperty); }
			set { SetValue(OkTextProperty, value); }
		}

		#endregion

		#region StatusText DependencyProperty

		public static readonly DependencyProperty StatusTextProperty;

		public string StatusText
		{
			get { return (string) GetValue(StatusTextProperty); }
			set { SetValue(StatusTextProperty, value); }
		}

		#endregion

		#region AllText DependencyProperty

		public static readonly DependencyProperty AllTextProperty;

		public string AllText
		{
			get { return (string) GetValue(AllTextProperty); }
			set { SetValue(AllTextProperty, value); }
		}

		/// <summary>
		/// The filter is rebuilt because CreateExpressionFilter registers AllText as an always-true
		/// term in Extended mode.
		/// </summary>
		private static void OnAllTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((ComboGrid) d).TryCreateFilter();
		}

		#endregion

		#region HasText Property

		/// <summary>
		/// Checks only the editor that matches the mode. The text box is empty when its Text is
		/// empty; the token box is empty when the caret's paragraph has no inlines. It is false
		/// when the editor for the current mode was not found in the template.
		/// </summary>
		public bool HasText
		{
			get
			{
				if (SelectionMode == DataGridSelectionMode.Single && _editTextBox != null)
				{
					return !IsEditorEmpty(_editTextBox);
				}

				return SelectionMode == DataGridSelectionMode.Extended && _tokensContainer != null &&
				       !IsEditorEmpty(_tokensContainer);
			}
		}

		#endregion

		#region SearchCommand DependencyProperty

		public static DependencyProperty SearchCommandProperty;

		public ICommand SearchCommand
		{
			get { return (ICommand) GetValue(SearchCommandProperty); }
			set { SetValue(SearchCommandProperty, value); }
		}

		#endregion

		#region ShowSearchRow DependencyProperty

		public static readonly DependencyProperty ShowSearchRowProperty;

		public bool ShowSearchRow
		{
			get { return (bool) GetValue(ShowSearchRowProperty); }
			set { SetValue(ShowSearchRowProperty, value); }
		}

		#endregion

		#region CollectionViewSource DependencyProperty

		public static readonly DependencyPropertyKey CollectionViewSourcePropertyKey;
		public static readonly DependencyProperty CollectionViewSourceProperty;

		public ICollectionView CollectionViewSource
		{
			get { return (ICollectionView) GetValue(CollectionViewSourceProperty); }
			private set { SetValue(CollectionViewSourcePropertyKey, value); }
		}

		#endregion

		#region Collections

		private ObservableCollection<DataGridTextColumn> _columns;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public ObservableCollection<DataGridTextColumn> Columns
		{
			get
			{
				// Created on first access. SetColumns later replaces the collection with the text
				// columns it receives.
				if (_columns == null)
				{
					_columns = new ObservableCollection<DataGridTextColumn>();
				}
				return _columns;
			}
		}

		#endregion

		#region DataGridColumns DependencyProperty

		public static readonly DependencyProperty DataGridColumnsProperty;

		public ColumnsCollection DataGridColumns
		{
			get { return (ColumnsCollection) GetValue(DataGridColumnsProperty); }
			set { SetValue(DataGridColumnsProperty, value); }
		}

		/// <summary>
		/// Each bound column in the new collection is copied into an ExtendedTextColumn that keeps
		/// only its Binding and Header. Columns that are not DataGridBoundColumn are left out.
		/// </summary>
		private static void OnDataGridColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var comboGrid = (ComboGrid) d;
			var copiedColumns = ((ColumnsCollection) e.NewValue).OfType<DataGridBoundColumn>()
				.Select(c => new ExtendedTextColumn {Binding = c.Binding, Header = c.Header});
			var columns = copiedColumns.Cast<DataGridColumn>().ToList();

			comboGrid.SetColumns(columns);
		}

		#endregion

		#region SelectionMode DependencyProperty

		public static readonly DependencyProperty SelectionModeProperty;

		public DataGridSelectionMode SelectionMode
		{
			get { return (DataGridSelectionMode) GetValue(SelectionModeProperty); }
			set { SetValue(SelectionModeProperty, value); }
		}

		/// <summary>
		/// Does nothing until the template has supplied the grid. Nulling _filterExpression forces
		/// a rebuild, because the filter's AllText term depends on the mode.
		/// </summary>
		private static void SelectionModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var comboGrid = d as ComboGrid;
			if (comboGrid == null || comboGrid._popupDataGrid == null)
			{
				return;
			}
			comboGrid._popupDataGrid.SelectionMode = (DataGridSelectionMode) e.NewValue;
			comboGrid._filterExpression = null;
		}

		#endregion

		#region RestoreSelection DependencyProperty

		public static readonly DependencyProperty RestoreSelectionProperty;

		public bool RestoreSelection
		{
			get { return (bool) GetValue(RestoreSelectionProperty); }
			set { SetValue(RestoreSelectionProperty, value); }
		}

		#endregion

		#region SearchDelay DependencyProperty

		public static readonly DependencyProperty SearchDelayProperty;

		private static void SearchDelayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var comboGrid = d as ComboGrid;
			comboGrid._searchDelay = (int) e.NewValue;
		}

		public int SearchDelay
		{
			get { return (int) GetValue(SearchDelayProperty); }
			set { SetValue(SearchDelayProperty, value); }
		}

		#endregion

		#region IsNewCommandEnabled DependencyProperty

		public static readonly DependencyProperty IsNewCommandEnabledProperty;

		public bool IsNewCommandEnabled
		{
			get { return (bool) GetValue(IsNewCommandEnabledProperty); }
			set { SetValue(IsNewCommandEnabledProperty, value); }
		}

		#endregion

		#region TokenTemplate DependencyProperty

		public static readonly DependencyProperty TokenTemplateProperty;

		public DataTemplate TokenTemplate
		{
			get { return (DataTemplate) GetValue(TokenTemplateProperty); }
			set { SetValue(TokenTemplateProperty, value); }
		}

		#endregion

		#region DisplayStringFormat DependencyProperty

		public static readonly DependencyProperty DisplayStringFormatProperty;

		public string DisplayStringFormat
		{
			get { return (string) GetValue(DisplayStringFormatProperty); }
			set { SetValue(DisplayStringFormatProperty, value); }
		}

		/// <summary>
		/// Turns named placeholders into positional ones. For example, "{Code} - {Name}" becomes
		/// format "{0} - {1}" with property names ["Code","Name"], and GetText later fills the
		/// slots by reading those properties from each item. Placeholders with extra parts, such as
		/// "{Name,10}", do not match and stay unchanged.
		/// </summary>
		private static void OnDisplayStringFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var newValue = (string) e.NewValue;
			var comboGrid = (ComboGrid) d;

			if (!string.IsNullOrEmpty(newValue))
			{
				var matches = Regex.Matches(newValue, @"({\w*})");
				var matchIndex = 0;

				// make indices linear
				var formatText = Regex.Replace(newValue, @"({\w*})", m => "{" + (matchIndex++).ToString() + "}");

				var propNames = new string[matches.Count];
				for (var i = 0; i <= matches.Count - 1; i++)
				{
					// Strips the surrounding braces: "{Code}" gives "Code".
					var propName = matches[i].Value.Substring(1, matches[i].Length - 2);
					propNames[i] = propName;
				}

				comboGrid.SetDisplayFormat(formatText, propNames);
			}
			else
			{
				// An empty format makes GetText fall back to the text that TextSearch would use
				// for the item.
				comboGrid.SetDisplayFormat(string.Empty, null);
			}
		}

		#endregion

		#region RowActionTemplate DependencyProperty

		public static readonly DependencyProperty RowActionTemplateProperty;

		public DataTemplate RowActionTemplate
		{
			get { return (DataTemplate) GetValue(RowActionTemplateProperty); }
			set { SetValue(RowActionTemplateProperty, value); }
		}

		#endregion

		#region KeepSearchText DependencyProperty

		public static readonly DependencyProperty KeepSearchTextProperty;

		public bool KeepSearchText
		{
			get { return (bool) GetValue(KeepSearchTextProperty); }
			set { SetValue(KeepSearchTextProperty, value); }
		}

		/// <summary>
		/// Redraws from the current Text so the new setting takes effect. This is skipped under
		/// KeepStoredText, which forces KeepSearchText inside UpdateTextContainer anyway.
		/// </summary>
		private static void OnKeepSearchTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var comboGrid = (ComboGrid) d;

			if (!string.IsNullOrEmpty(comboGrid.Text) && !comboGrid.KeepStoredText)
			{
				comboGrid.UpdateTextContainer(comboGrid.Text);
			}
		}

		#endregion

		#region KeepStoredText DependencyProperty

		public static readonly DependencyProperty KeepStoredTextProperty;

		public bool KeepStoredText
		{
			get { return (bool) GetValue(KeepStoredTextProperty); }
			set { SetValue(KeepStoredTextProperty, value); }
		}

		#endregion

		#region DropDownPlacement DependencyProperty

		public static readonly DependencyProperty DropDownPlacementProperty;

		public PlacementMode DropDownPlacement
		{
			get { return (PlacementMode) GetValue(DropDownPlacementProperty); }
			set { SetValue(DropDownPlacementProperty, value); }
		}

		#endregion

		#region DropDownVerticalOffset DependencyProperty

		public static readonly DependencyProperty DropDownVerticalOffsetProperty;

		public double DropDownVerticalOffset
		{
			get { return (double) GetValue(DropDownVerticalOffsetProperty); }
			set { SetValue(DropDownVerticalOffsetProperty, value); }
		}

		#endregion

		#region DropDownHorizontalOffset DependencyProperty

		public static readonly DependencyProperty DropDownHorizontalOffsetProperty;

		public double DropDownHorizontalOffset
		{
			get { return (double) GetValue(DropDownHorizontalOffsetProperty); }
			set { SetValue(DropDownHorizontalOffsetProperty, value); }
		}

		#endregion

		#region UseLiteralSearch DependencyProperty

		public static readonly DependencyProperty UseLiteralSearchProperty;

		public bool UseLiteralSearch
		{
			get { return (bool) GetValue(UseLiteralSearchProperty); }
			set { SetValue(UseLiteralSearchProperty, value); }
		}

		#endregion

		#region StatusTemplate DependencyProperty

		public static readonly DependencyProperty StatusTemplateProperty;

		public DataTemplate StatusTemplate
		{
			get { return (DataTemplate) GetValue(StatusTemplateProperty); }
			set { SetValue(StatusTemplateProperty, value); }
		}

		#endregion

		#region DataGridStyle DependencyProperty

		public static readonly DependencyProperty DataGridStyleProperty;

		public Style DataGridStyle
		{
			get { return (Style) GetValue(DataGridStyleProperty); }
			set { SetValue(DataGridStyleProperty, value); }
		}

		#endregion

		#region TextBoxStyle DependencyProperty

		public static readonly DependencyProperty TextBoxStyleProperty;

		public Style TextBoxStyle
		{
			get { return (Style) GetValue(TextBoxStyleProperty); }
			set { SetValue(TextBoxStyleProperty, value); }
		}

		#endregion

		#region RichTextBoxStyle DependencyProperty

		public static readonly DependencyProperty RichTextBoxStyleProperty;

		public Style RichTextBoxStyle
		{
			get { return (Style) GetValue(RichTextBoxStyleProperty); }
			set { SetValue(RichTextBoxStyleProperty, value); }
		}

		#endregion

		#region AddNewSelection DependencyProperty

		public static readonly DependencyProperty AddNewSelectionProperty;

		public bool AddNewSelection
		{
			get { return (bool) GetValue(AddNewSelectionProperty); }
			set { SetValue(AddNewSelectionProperty, value); }
		}

		#endregion

		#region Events

		#region Search Event

		public static readonly RoutedEvent SearchEvent;

		public event RoutedEventHandler Search
		{
			add { AddHandler(SearchEvent, value); }
			remove { RemoveHandler(SearchEvent, value); }
		}

		#endregion

		#region Edit Event

		public static readonly RoutedEvent EditEvent;

		public event ItemActionEventHandler Edit
		{
			add { AddHandler(EditEvent, value); }
			remove { RemoveHandler(EditEvent, value); }
		}

		#endregion

		#region New Event

		public static readonly RoutedEvent NewEvent;

		public event RoutedEventHandler New
		{
			add { AddHandler(NewEvent, value); }
			remove { RemoveHandler(NewEvent, value); }
		}

		#endregion

		#region ContainerTextChanged Event
		public static readonly RoutedEvent ContainerTextChangedEvent;

		public event TextChangedEventHandler ContainerTextChanged
		{
			add { AddHandler(ContainerTextChangedEvent, value); }
			remove { RemoveHandler(ContainerTextChangedEvent, value); }
		}

		#endregion


		#endregion

		#endregion

		#region Commands

		public static RoutedCommand EditPostCommand;
		public static RoutedCommand NewPostCommand;

		/// <summary>
		/// Edits the command parameter, or the current SelectedItem when there is none.
		/// ShouldReleaseFocus keeps UpdateInternalState from pulling focus back to the editor while
		/// an edit form takes over; OnDropDownOpened clears it again.
		/// </summary>
		private void EditPostCommandHandler(object sender, ExecutedRoutedEventArgs e)
		{
			var item = e.Parameter;
			if (item == null)
			{
				item = SelectedItem;
			}
			RaiseEditEvent(item);
			ShouldReleaseFocus = true;
		}

		private void NewPostCommandHandler(object sender, ExecutedRoutedEventArgs e)
		{
			RaiseNewEvent();
			ShouldReleaseFocus = true;
		}

		/// <summary>
		/// Answers only once the grid exists, and allows SelectAll only in Extended mode with an
		/// enabled grid. Otherwise the query is left unhandled for ancestors.
		/// </summary>
		private void OnCanExecuteSelectAll(object sender, CanExecuteRoutedEventArgs e)
		{
			if (_popupDataGrid != null)
			{
				e.CanExecute = _popupDataGrid.SelectionMode == DataGridSelectionMode.Extended && _popupDataGrid.IsEnabled;
				e.Handled = true;
			}
		}

		private void OnExecutedSelectAll(object sender, ExecutedRoutedEventArgs e)
		{
			SelectAll();
			if (_popupDataGrid != null)
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Uses cell selection when the grid's selection unit is Cell and row selection otherwise.
		/// </summary>
		private void SelectAll()
		{
			if (_popupDataGrid != null)
			{
				if (_popupDataGrid.SelectionUnit == DataGridSelectionUnit.Cell)
				{
					_popupDataGrid.SelectAllCells();
					return;
				}
				_popupDataGrid.SelectAll();
			}
		}

		/// <summary>
		/// Replaces the grid's columns when the template is applied, rebuilds the expression filter
		/// when the item type is known, then keeps only the text columns in Columns. Non-text
		/// columns are shown in the grid but are not used for search or key properties.
		/// </summary>
		public void SetColumns(List<DataGridColumn> columns)
		{
			if (_popupDataGrid != null)
			{
				_popupDataGrid.Columns.Clear();
				foreach (var column in columns)
				{
					_popupDataGrid.Columns.Add(column);
				}
			}

			if (_itemType != null)
			{
				CreateExpressionFilter(_itemType);
			}

			_columns = new ObservableCollection<DataGridTextColumn>(columns.OfType<DataGridTextColumn>());
		}

		#endregion

		#region Protected Properties

		protected DataGrid PopupDataGrid
		{
			get { return _popupDataGrid; }
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Each template part is looked up only while its field is still null, so re-applying the
		/// template neither replaces parts nor doubles their handlers. After the parts are wired,
		/// the initial text comes from a bound non-empty Text if there is one, otherwise from
		/// SelectedItems.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			if (_popupDataGrid == null)
			{
				_popupDataGrid = Template.FindName(PopupDataGridTemplateName, this) as ExtendedDataGrid;
				if (_popupDataGrid != null)
				{
					_popupDataGrid.SelectionMode = SelectionMode;
					// SetDataGridColumns also sets _columnsSet, so OnDropDownOpened does not add
					// the columns a second time.
					SetDataGridColumns();
					TryCreateFilter();
					_popupDataGrid.MouseUp += popupDataGrid_MouseUp;
					_popupDataGrid.SelectionChanged += popupDataGrid_SelectionChanged;
					_popupDataGrid.PreviewKeyDown += PopupDataGridPreviewKeyDown;
					_popupDataGrid.MouseDoubleClick += popupDataGrid_MouseDoubleClick;
					_popupDataGrid.Loaded += popupDataGrid_Loaded;
					_popupDataGrid.Unloaded += popupDataGrid_Unloaded;

					// put the same groupstyles that the combo has in the popup datagrid
					_popupDataGrid.GroupStyle.Clear();
					foreach (var groupStyle in GroupStyle)
					{
						_popupDataGrid.GroupStyle.Add(groupStyle);
					}
				}
			}

			if (_editTextBox == null)
			{
				_editTextBox = Template.FindName(EditTextBoxTemplateName, this) as TextBox;
				if (_editTextBox != null)
				{
					_editTextBox.GotKeyboardFocus += EditorGotFocus;
					_editTextBox.TextChanged += editableText_TextChanged;
					_editTextBox.KeyDown += EditorKeyDown;
					_editTextBox.PreviewKeyDown += PreviewEditorKeyDown;
					_editTextBox.PreviewMouseDown += EditorPreviewMouseDown;
				}
			}

			if (_tokensContainer == null)
			{
				_tokensContainer = Template.FindName("PART_Tokens", this) as RichTextBox;
				if (_tokensContainer != null)
				{
					_tokensContainer.GotKeyboardFocus += EditorGotFocus;
					_tokensContainer.TextChanged += TokensTextChanged;
					_tokensContainer.KeyDown += EditorKeyDown;
					_tokensContainer.PreviewKeyDown += PreviewEditorKeyDown;
					_tokensContainer.PreviewMouseDown += EditorPreviewMouseDown;
					// Copy writes token values as plain text; paste is limited to Unicode text so
					// the token box never takes rich content.
					DataObject.AddCopyingHandler(_tokensContainer, OnTokensCopying);
					DataObject.AddPastingHandler(_tokensContainer, OnTokensPasting);
				}
			}

			if (_readOnlyTextBlock == null)
			{
				_readOnlyTextBlock = Template.FindName("PART_ReadOnlyText", this) as TextBlock;
			}

			// A bound, non-empty Text wins over SelectedItems at startup, because Text is what the
			// view model restores.
			if (!String.IsNullOrEmpty(Text) && IsPropertyBound(TextProperty))
			{
				UpdateTextContainer(Text);
			}
			else
			{
				UpdateText(SelectedItems);
			}

			var okButton = Template.FindName(OkButtonTemplateName, this) as Button;
			if (okButton != null)
			{
				// The OK button commits like Enter: UpdateEnabled tells the close path to copy the
				// grid selection into SelectedItems.
				okButton.Click += OnOkBtnClick;
			}
		}

		/// <summary>
		/// Builds clipboard text from the tokens that lie fully inside the selection. Each token is
		/// written as its item's SelectedValuePath value; for example, two tokens whose items have
		/// values 3 and 7 give "3,7". Any non-blank plain text in the selection is added after
		/// another comma. A range token's DataContext is the interval list rather than an item, and
		/// each item of that list is written.
		/// </summary>
		private void OnTokensCopying(object sender, DataObjectCopyingEventArgs e)
		{
			var copyStart = _tokensContainer.Selection.Start;
			var copyEnd = _tokensContainer.Selection.End;
			var idList = copyStart.Paragraph.Inlines
				.Where(x => x.ContentStart.CompareTo(copyStart) >= 0 && !(x.ContentEnd.CompareTo(copyEnd) > 0))
				.OfType<InlineUIContainer>()
				.SelectMany(c => c.DataContext as List<object> ?? new List<object> { c.DataContext })
				.Select(item => GetText(item, StringFormat, new[] {SelectedValuePath})).ToList();

			var text = string.Join(",", idList);
			if (!String.IsNullOrEmpty(_tokensContainer.Selection.Text) && !String.IsNullOrWhiteSpace(_tokensContainer.Selection.Text))
			{
				if (string.IsNullOrEmpty(text))
				{
					text = _tokensContainer.Selection.Text;
				}
				else
				{
					text = string.Join(",", new[] {text, _tokensContainer.Selection.Text});
				}
			}

			e.DataObject.SetData(DataFormats.Text, text);
			e.DataObject.SetData(DataFormats.UnicodeText, text);
		}

		private void OnTokensPasting(object sender, DataObjectPastingEventArgs e)
		{
			// Forcing Unicode text means pasted content arrives as plain characters, which
			// TokensTextChanged then treats as search text.
			e.FormatToApply = DataFormats.UnicodeText;
		}

		/// <summary>
		/// Adds every entry of Columns to the grid without clearing it first; _columnsSet is what
		/// keeps this from running twice.
		/// </summary>
		private void SetDataGridColumns()
		{
			for (var i = 0; i < Columns.Count; i++)
			{
				var c = Columns[i];
				c.SetDataContext(_popupDataGrid.DataContext);
				_popupDataGrid.Columns.Add(c);
			}

			_columnsSet = true;
		}

		private void OnOkBtnClick(object s, RoutedEventArgs e)
		{
			UpdateEnabled = true;
			IsDropDownOpen = false;
		}

		/// <summary>
		/// When the ItemsSource reference changes, this builds the view that is filtered and
		/// searched. An ICollectionView is used as is, a factory makes its own view, an IList is
		/// wrapped in NewListCollectionView, and anything else goes through a CollectionViewSource.
		/// Unless the source is already a view, this view is separate from Items, so its filter
		/// does not change Items.Count, which the All checks compare against.
		/// </summary>
		protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
		{
			var itemsSource = ItemsSource;
			if (itemsSource != _currentItemsSource)
			{
				_currentItemsSource = itemsSource;
				ICollectionView value = null;
				if (itemsSource is ICollectionView)
				{
					value = (ICollectionView) itemsSource;
				}
				else if (itemsSource != null && itemsSource is ICollectionViewFactory)
				{
					value = (itemsSource as ICollectionViewFactory).CreateView();
				}
				else if (itemsSource is IList)
				{
					value = new NewListCollectionView(itemsSource as IList);
				}
				else
				{
					value = new CollectionViewSource {Source = itemsSource}.View;
				}
				SetCollectionView(value);

				// Update Source only if SelectedValue restored
				var binding = BindingOperations.GetBindingExpression(this, SelectedValueProperty);
				if (CollectionView != null && binding != null)
				{
					if (binding.ParentBinding.Mode != BindingMode.OneWay && binding.ParentBinding.Mode != BindingMode.OneTime)
					{
						// SelectedValue is re-coerced against the new items. For example, if the
						// value was 5 and no new item has 5, coercion gives null; value1 differs
						// from value2 and value2 is null, so null is written back and pushed to
						// the binding source.
						var value1 = SelectedValue;
						CoerceValue(SelectedValueProperty);
						var value2 = SelectedValue;
						if (value1 != value2 && value2 == null)
						{
							SetCurrentValue(SelectedValueProperty, SelectedValue);
							binding.UpdateSource();
						}
					}
				}
			}

			// _itemsChanging tells OnSelectionChanged that the selector is dropping items, so it
			// keeps only the removed item for a later restore.
			_itemsChanging = true;
			try
			{
				base.OnItemsChanged(e);
			}
			finally
			{
				_itemsChanging = false;
			}
		}

		/// <summary>
		/// Gives up when nothing was cached or when DataContext changed since caching, since the
		/// cached keys belong to another context. In Single mode the key is the cached
		/// SelectedValue, unless there are several key properties or no cached value; then the keys
		/// are read from the cached item. For example, keys ["Id"] and value 12 give {12}; keys
		/// ["Code","Year"] give {item.Code, item.Year}.
		/// </summary>
		private void TryRestoreSelection()
		{
			if (_cachedSelection == null && _cachedSelectedValue == null)
			{
				return;
			}

			if (DataContext != _cachedDataContext)
			{
				return;
			}

			if (_keyPropertiesGetters == null)
			{
				CreateKeyPropertyGetters();
			}

			if (SelectionMode == DataGridSelectionMode.Single)
			{
				var keyValues = new[] {_cachedSelectedValue};
				if (_cachedSelection != null)
				{
					if (_keyPropertiesGetters.Length > 1 || _cachedSelectedValue == null)
					{
						keyValues = _keyPropertiesGetters.Select(f => f(_cachedSelection)).ToArray();
					}
				}
				TryRestoreSingleSelection(keyValues);
				return;
			}

			TryRestoreMultipleSelection(_keyPropertiesGetters);
		}

		/// <summary>
		/// Takes each current selected item's key values before clearing, then walks the new view
		/// in order. Each match is added and its key is removed so it cannot match twice. For
		/// example, old keys [1],[4] against new items with Id 1, 2, 4 select items 1 and 4; a key
		/// with no counterpart is dropped.
		/// </summary>
		private void TryRestoreMultipleSelection(Func<object, object>[] keyPropertyGetters)
		{
			if (SelectedItems == null || SelectedItems.Count == 0)
			{
				return;
			}

			var selectionKeys = SelectedItems.Cast<object>()
				.Select(item => (keyPropertyGetters.Select(f => f(item))).ToArray()).ToList();

			// UpdatingSelection stops SelectedItems_CollectionChanged from redrawing on every Add.
			// UpdateInternalState with UpdateEnabled false then redraws once from SelectedItems
			// without reading the grid.
			UpdatingSelection = true;
			try
			{
				SelectedItems.Clear();

				foreach (var item in CollectionView)
				{
					var foundAt = IndexOfMatchingItem(selectionKeys, item);
					if (foundAt > -1)
					{
						SelectedItems.Add(item);
						selectionKeys.RemoveAt(foundAt);
					}
				}

				//Set also single selectedItem
				if (SelectedItems.Count > 0)
				{
					SelectedItem = SelectedItems[0];
					UpdateEnabled = false;
					UpdateInternalState();
				}
			}
			finally
			{
				UpdatingSelection = false;
			}
		}

		/// <summary>
		/// Linear scan that returns the first key matching the item, or -1.
		/// </summary>
		private int IndexOfMatchingItem(List<object[]> selectionKeys, object item)
		{
			for (var i = 0; i < selectionKeys.Count; i++)
			{
				var key = selectionKeys[i];
				if (CheckMatch(key, item))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Fast path: when the view is a list and an index was cached, the item at that index is
		/// checked first. Otherwise the first matching item is applied later at DataBind priority,
		/// and only if nothing was selected in the meantime; the SelectedValue binding is then
		/// pushed to its source.
		/// </summary>
		private void TryRestoreSingleSelection(object[] keyValues)
		{
			var list = CollectionView as IList;
			if (list != null && _cachedSelectionIndex > -1 && _cachedSelectionIndex < list.Count)
			{
				if (CheckMatch(keyValues, list[_cachedSelectionIndex]))
				{
					SelectedIndex = _cachedSelectionIndex;
					return;
				}
			}
			foreach (var item in CollectionView)
			{
				if (CheckMatch(keyValues, item))
				{
					Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action<object>(v =>
					{
						if (SelectedItem == null)
						{
							SelectedItems.Clear();
							SelectedItem = v;
							var binding = BindingOperations.GetBindingExpression(this, SelectedValueProperty);
							if (binding != null)
							{
								binding.UpdateSource();
							}
							UpdateEnabled = false;
							UpdateInternalState();
						}
					}), item);
					break;
				}
			}
		}

		/// <summary>
		/// Reads the item's key values with the compiled getters and compares them by position
		/// using Equals; a null value matches only null. For example, {5,"A"} against an item
		/// giving {5,"A"} is true, and {5,null} against {5,"A"} is false. keyValues needs at least
		/// as many entries as there are getters; there is no match when the getters are missing or
		/// the item is null.
		/// </summary>
		private bool CheckMatch(object[] keyValues, object item)
		{
			if (_keyPropertiesGetters != null && item != null)
			{
				var values = _keyPropertiesGetters.Select(f => f(item)).ToArray();
				for (var i = 0; i < values.Length; i++)
				{
					var value = values[i];
					if (value != null)
					{
						if (!value.Equals(keyValues[i]))
						{
							return false;
						}
					}
					else if (keyValues[i] != null)
					{
						return false;
					}
				}

				return true;
			}
			return false;
		}

		/// <summary>
		/// Compiles one getter per key property that returns the value as object. The view's
		/// ItemProperties, when available, are passed to the parser along with the item type.
		/// </summary>
		private void CreateKeyPropertyGetters()
		{
			EnsureItemType();
			if (_itemType == null)
				return;

			_keyPropertiesGetters = new Func<object, object>[_keyProperties.Length];

			var itemProperties = CollectionView as IItemProperties;
			ReadOnlyCollection<ItemPropertyInfo> infos = null;
			if (itemProperties != null)
			{
				infos = itemProperties.ItemProperties;
			}

			var index = 0;
			foreach (var keyProperty in _keyProperties)
			{
				var keyExp = DynamicExpressionHelper.ParsePropertyGet(_itemType, typeof (object), keyProperty, infos);
				_keyPropertiesGetters[index] = keyExp.Compile() as Func<object, object>;
				index++;
			}
		}

		/// <summary>
		/// Order matters: drop the cached sort comparer, rebuild the filter for the new item type,
		/// restore the selection, then redraw. The edit box is emptied under UpdatingText so
		/// clearing it does not start a search.
		/// </summary>
		protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
		{
			base.OnItemsSourceChanged(oldValue, newValue);

			ApplyDefaultSort();
			TryCreateFilter();

			if (RestoreSelection && CollectionView != null)
			{
				TryRestoreSelection();
			}

			if (SelectedItems == null)
			{
				return;
			}

			if (!String.IsNullOrEmpty(Text) && IsPropertyBound(TextProperty))
			{
				UpdateTextContainer(Text);
			}
			else
			{
				if (_editTextBox != null)
				{
					UpdatingText = true;
					try
					{
						_editTextBox.Text = string.Empty;
					}
					finally
					{
						UpdatingText = false;
					}
				}

				UpdateText(SelectedItems);
			}
		}

		private bool IsPropertyBound(DependencyProperty property)
		{
			var binding = BindingOperations.GetBindingExpression(this, property);
			return binding != null;
		}

		/// <summary>
		/// While RestoreSelection is on and items are being replaced, only the item being removed
		/// is kept; the cached value, index and DataContext keep their earlier contents. Outside
		/// such changes the whole current selection is stored. Selection changes made by the
		/// control itself stop here. In Single mode with the popup closed they are mirrored into
		/// SelectedItems; while the popup is open, the commit waits for it to close.
		/// </summary>
		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			base.OnSelectionChanged(e);

			if (RestoreSelection)
			{
				if (ItemsSource == null || _itemsChanging)
				{
					if (e.RemovedItems != null && e.RemovedItems.Count > 0)
					{
						_cachedSelection = e.RemovedItems[0];
					}
				}
				else
				{
					StoreSelection();
				}
			}

			if (UpdatingSelection || UpdatingTextProperty)
			{
				return;
			}

			if (!IsDropDownOpen && SelectionMode == DataGridSelectionMode.Single)
			{
				UpdateSelectedItems(SelectedItems, e.RemovedItems, e.AddedItems);
				UpdateText(SelectedItems);
			}
		}

		/// <summary>
		/// These four fields are what TryRestoreSelection uses. DataContext is stored so a restore
		/// into a different context can be refused.
		/// </summary>
		private void StoreSelection()
		{
			_cachedSelection = SelectedItem;
			_cachedSelectedValue = SelectedValue;
			_cachedSelectionIndex = SelectedIndex;
			_cachedDataContext = DataContext;
		}

		/// <summary>
		/// Handling the event keeps focus from ever resting on the control itself. After
		/// Shift+Enter or Shift+Tab in the editor, IsNavigatingBackward sends focus on to the
		/// previous element; the move is posted because a focus change is still in progress.
		/// Otherwise the editor for the current mode gets focus.
		/// </summary>
		protected override void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnPreviewGotKeyboardFocus(e);

			if (e.NewFocus == this)
			{
				e.Handled = true;

				// got focus; forward to the inner textbox
				var backward = IsNavigatingBackward;
				IsNavigatingBackward = false;
				if (IsKeyboardFocusWithin & backward)
				{
					Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous))));
				}
				else
				{
					FocusEditor();
				}
			}
		}

		protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnLostKeyboardFocus(e);

			// The popup closes only when focus has left the control and all of its parts, not when
			// it moves between them.
			if (!IsKeyboardFocusWithin)
			{
				Close();
			}
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			// While the control holds subtree capture, a click outside its elements arrives with
			// the control itself as the source, so that case closes the popup.
			base.OnMouseDown(e);
			if (e.OriginalSource == this && Mouse.Captured == this)
			{
				Close();
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);

			if (Mouse.Captured == this)
			{
				// Capture is released over the keypad so its buttons can be clicked; KeyPadLeft
				// takes the capture back when the pointer leaves.
				MouseOverKeypad = IsMouseOverKeypad(e);
				if (MouseOverKeypad)
				{
					ReleaseMouseCapture();
				}
			}
		}

		/// <summary>
		/// Hit test in the keypad's coordinates: inside means 0 ≤ X &lt; ActualWidth and 0 ≤ Y &lt;
		/// ActualHeight. For a 200×100 keypad, (50,20) is inside and (200,20) is not.
		/// </summary>
		private bool IsMouseOverKeypad(MouseEventArgs e)
		{
			var isMouseOverKeypad = false;
			if (_keypad != null)
			{
				var position = e.MouseDevice.GetPosition(_keypad);
				isMouseOverKeypad = _keypad.ActualWidth > position.X && _keypad.ActualHeight > position.Y &&
				       position.X >= 0 && position.Y >= 0;
			}
			return isMouseOverKeypad;
		}

		/// <summary>
		/// Acts only when the capture really left this control. If the control lost it, the popup
		/// stays open for the keypad case and closes when no element, or an element outside this
		/// ComboGrid, took the capture. If a child lost it, for example after dragging the grid's
		/// scroll bar, an open popup takes the subtree capture back when nothing else holds it; a
		/// child from elsewhere closes the popup.
		/// </summary>
		protected override void OnLostMouseCapture(MouseEventArgs e)
		{
			if (Mouse.Captured != this)
			{
				if (e.OriginalSource == this)
				{
					if (MouseOverKeypad)
					{
						return;
					}

					if (Mouse.Captured == null || (Mouse.Captured as UIElement).FindVisualParent<ComboGrid>(true) != this)
					{
						Close();
					}
				}
				else
				{
					if ((e.OriginalSource as UIElement).FindVisualParent<ComboGrid>(true) == this)
					{
						if (IsDropDownOpen && Mouse.Captured == null)
						{
							Mouse.Capture(this, CaptureMode.SubTree);
							e.Handled = true;
						}
					}
					else
					{
						Close();
					}
				}
			}
		}

		/// <summary>
		/// Exposes the current view to the popup and adds the columns if that has not happened yet.
		/// UpdateEnabled is set to false so that closing without an explicit commit (Escape,
		/// outside click, focus loss) leaves SelectedItems unchanged. The current selection is then
		/// copied into the grid, scrolled into view, and focus returns to the editor so typing
		/// continues.
		/// </summary>
		protected virtual void OnDropDownOpened(EventArgs e)
		{
			if (CollectionViewSource != CollectionView)
			{
				CollectionViewSource = CollectionView;
			}

			if (!_columnsSet)
			{
				SetDataGridColumns();
			}

			UpdateEnabled = false;
			ShouldReleaseFocus = false;
			UpdateGridSelection();
			ShowFirstElement(false);
			FocusEditor();
		}

		private void popupDataGrid_Loaded(object sender, RoutedEventArgs e)
		{
			AdjustColumnsWidth();
		}

		/// <summary>
		/// Resets a lone column to Auto so the next load's AdjustColumnsWidth measures its natural
		/// width before stretching it.
		/// </summary>
		private void popupDataGrid_Unloaded(object sender, RoutedEventArgs e)
		{
			if (Columns.Count == 1)
			{
				_popupDataGrid.Columns[0].Width = DataGridLength.Auto;
			}
		}

		/// <summary>
		/// With a single column and no horizontal scrolling, the column is widened to fill the
		/// viewer's content width minus the row header. For example, content 300, row header 20 and
		/// a 150-wide column give a width of 280. Nothing happens when no scroll viewer is found or
		/// the visible columns have no width.
		/// </summary>
		private void AdjustColumnsWidth()
		{
			var totalWidth = _popupDataGrid.Columns.ToList().Where(c => c.Visibility == Visibility.Visible)
				.Sum(column => column.ActualWidth);

			var scrollViewer = _popupDataGrid.GetVisualChild<ScrollViewer>();
			if (scrollViewer == null || Math.Abs(totalWidth - 0) < double.Epsilon)
			{
				return;
			}

			if (Columns.Count == 1 && Math.Abs(scrollViewer.ScrollableWidth - 0) < double.Epsilon)
			{
				var column = _popupDataGrid.Columns[0];
				var actualWidth = (scrollViewer.Content as FrameworkElement).ActualWidth - _popupDataGrid.RowHeaderActualWidth;
				if (column.ActualWidth < actualWidth)
				{
					column.Width = new DataGridLength(actualWidth);
					_popupDataGrid.UpdateLayout();
				}
			}
		}

		/// <summary>
		/// Copies the control's selection into the grid. In Extended mode, a selection whose count
		/// equals Items.Count uses SelectAll instead of adding each item; for example, 10 items
		/// with 10 selected take the SelectAll path. Smaller selections are added inside a
		/// Begin/EndUpdateSelection batch.
		/// </summary>
		protected virtual void UpdateGridSelection()
		{
			if (SelectionMode == DataGridSelectionMode.Single)
			{
				_popupDataGrid.SelectedItem = SelectedItem;
				return;
			}

			var selection = SelectedItems;
			var list = _popupDataGrid.SelectedItems;

			// mitigate WPF slowdown when too many selected items are there
			var previousVisibility = _popupDataGrid.Visibility;
			_popupDataGrid.Visibility = Visibility.Hidden;
			list.Clear();
			_popupDataGrid.Visibility = previousVisibility;
			if (selection != null)
			{
				if ((Items?.Count ?? 0) == selection.Count)
				{
					_popupDataGrid.SelectAll();
				}
				else
				{
					_popupDataGrid.BeginUpdateSelection();
					try
					{
						foreach (var item in selection)
						{
							list.Add(item);
						}
					}
					finally
					{
						_popupDataGrid.EndUpdateSelection();
					}
				}
			}
		}

		protected virtual void OnDropDownClosed(EventArgs e)
		{
			if (Mouse.Captured == this)
			{
				Mouse.Capture(null);
			}

			UpdateInternalState();
		}

		/// <summary>
		/// The central commit step. With UpdateEnabled, the grid selection is copied into
		/// SelectedItems. The text is redrawn and written to Text except when this is not a commit,
		/// the mode is Extended, KeepSearchText is on and nothing is being searched; then the
		/// tokens stay as they are. The filter is cleared at Background priority, and focus returns
		/// to the editor unless an edit/new command released it.
		/// </summary>
		protected virtual void UpdateInternalState()
		{
			if (UpdateEnabled)
			{
				UpdateSelectedItems();
			}

			if (!(!UpdateEnabled
			    &&
			    SelectionMode == DataGridSelectionMode.Extended && KeepSearchText && string.IsNullOrEmpty(_searchText)))
			{
				UpdateText(SelectedItems);
				UpdateTextProperty();
			}

			Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ClearFilter));

			if (!ShouldReleaseFocus && IsKeyboardFocusWithin)
			{
				FocusEditor();
			}

			SelectionFromGrid = false;
		}

		private void ClearFilter()
		{
			ClearFilter(false);
		}

		/// <summary>
		/// Clears _searchText first, then removes filters only when there was search text or
		/// forceClear is set. A virtualized collection has its expression filter cleared; other
		/// views lose both their predicate and, for NewListCollectionView, the text filter.
		/// </summary>
		private void ClearFilter(bool forceClear)
		{
			var filterChanged = !string.IsNullOrEmpty(_searchText) | forceClear;
			_searchText = string.Empty;
			if (CollectionView != null && filterChanged)
			{
				var vCollection = CollectionView as IVirtualizedCollection;
				if (vCollection != null)
				{
					if (vCollection.Filter != null)
					{
						vCollection.Filter = null;
					}
				}
				else
				{
					if (CollectionView.Filter != null)
					{
						CollectionView.Filter = null;
					}
					if (CollectionView is NewListCollectionView)
					{
						((NewListCollectionView) CollectionView).FilterByText(null, _propertyGetters);
					}
				}
			}
		}

		/// <summary>
		/// Enter on a cell commits and closes. Enter on a column header is swallowed without
		/// closing. Up from a cell closes the popup when the next focus target is not a cell, not
		/// inside the focused cell and not inside a DataGrid, which is the case when leaving the
		/// grid upwards. That path does not set UpdateEnabled, so it does not commit.
		/// </summary>
		private void PopupDataGridPreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				DependencyObject source = (DependencyObject) e.OriginalSource;

				if (source is ButtonBase)
				{
					// Ignore enter key on buttons to not close datagrid when pushing is clicked
					return;
				}

				// Walks up the visual tree to the enclosing cell or header; null means the key
				// came from elsewhere in the popup.
				while (source != null && !(source is DataGridCell) && !(source is DataGridColumnHeader))
				{
					source = VisualTreeHelper.GetParent(source);
				}

				if (source == null)
				{
					return;
				}
				if (source is DataGridCell)
				{
					SelectionFromGrid = true;
					UpdateEnabled = true;
					IsDropDownOpen = false;
				}
				e.Handled = true;
			}
			if (e.Key == Key.Up)
			{
				var focusedCell = Keyboard.FocusedElement as DataGridCell;
				if (focusedCell != null)
				{
					var nextFocus = focusedCell.PredictFocus(FocusNavigationDirection.Up);
					var newFocusIsCell = nextFocus is DataGridCell;
					var movingAtRowHeader = (nextFocus as UIElement).FindVisualParent<DataGridCell>(cell => cell == focusedCell, null) == null;
					var inGrid = (nextFocus as UIElement).FindVisualParent<DataGrid>(true) != null;
					if (!newFocusIsCell && movingAtRowHeader && !inGrid)
					{
						IsDropDownOpen = false;
						e.Handled = true;
					}
				}
			}
		}

		/// <summary>
		/// Counts as a user pick only while the grid has keyboard focus; selections set from the
		/// editor's arrow keys or a search do not. UpdateSelectedItems and the multi-text drawing
		/// read SelectionFromGrid.
		/// </summary>
		private void popupDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!DesignerProperties.GetIsInDesignMode(this) && _popupDataGrid != null && _popupDataGrid.IsKeyboardFocusWithin)
			{
				SelectionFromGrid = true;
			}
		}

		/// <summary>
		/// In Single mode one click on a cell commits and closes. In Extended mode a click only
		/// changes the grid selection; a double-click (below) commits.
		/// </summary>
		private void popupDataGrid_MouseUp(object sender, MouseButtonEventArgs e)
		{
			DependencyObject source = (DependencyObject) e.OriginalSource;
			while (source != null && !(source is DataGridCell) && !(source is DataGridColumnHeader))
			{
				source = VisualTreeHelper.GetParent(source);
			}

			if (source == null)
			{
				return;
			}
			if (source is DataGridCell)
			{
				SelectionFromGrid = true;
				if (SelectionMode == DataGridSelectionMode.Single)
				{
					UpdateEnabled = true;
					IsDropDownOpen = false;
				}
			}
		}

		private void popupDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			DependencyObject source = (DependencyObject) e.OriginalSource;
			while (source != null && !(source is DataGridCell) && !(source is DataGridColumnHeader))
			{
				source = VisualTreeHelper.GetParent(source);
			}

			if (source == null)
			{
				return;
			}
			if (source is DataGridCell)
			{
				SelectionFromGrid = true;
				if (SelectionMode == DataGridSelectionMode.Extended)
				{
					UpdateEnabled = true;
					IsDropDownOpen = false;
				}
			}
		}

		/// <summary>
		/// Both editors route here, but it always reads and selects _editTextBox. The text at focus
		/// time is passed along, and the posted selection runs only if the text has not changed
		/// since, so text already typed is not selected over.
		/// </summary>
		private void EditorGotFocus(object sender, RoutedEventArgs e)
		{
			Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action<string>(SelectEditorText), _editTextBox.Text);
		}

		private void SelectEditorText(string previousText)
		{
			if (_editTextBox.Text == previousText)
			{
				_editTextBox.BeginChange();
				_editTextBox.SelectAll();
				_editTextBox.ScrollToHome();
				_editTextBox.EndChange();
			}
		}

		private void EditorPreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// A triple-click selects the whole text box content.
			if (e.ClickCount == 3)
			{
				_editTextBox.SelectAll();
			}
		}

		/// <summary>
		/// Enter and Tab share this path after the overridable hook has had a chance to handle the
		/// key. With Shift, focus goes back through OnPreviewGotKeyboardFocus. With search text
		/// while closed, a pending delayed search runs at once, matching items go straight into
		/// SelectedItems, and the result is committed. If the popup is open, a lone row is picked
		/// by default, the selection is committed and the popup closes. Enter is consumed; Tab is
		/// consumed and focus moves on later.
		/// </summary>
		private void EditorKeyDown(object sender, KeyEventArgs e)
		{
			OnEditorKeyDown(e);

			if (e.Handled)
			{
				return;
			}

			if (e.Key == Key.Return || e.Key == Key.Return || e.Key == Key.Tab)
			{
				if ((e.KeyboardDevice.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
				{
					IsNavigatingBackward = true;
					Focus();
					return;
				}

				if (!string.IsNullOrEmpty(_searchText))
				{
					if (!IsDropDownOpen)
					{
						ClearGridSelection();
					}
					// IsSearching means the timer was started but the search has not run yet, so
					// Enter must not wait for the timer.
					var searchWasPending = IsSearching;
					IsSearching = false;
					if (searchWasPending)
					{
						PerformSearch(_searchText, true);
					}

					if (!IsDropDownOpen)
					{
						_matchingFunc = BuildMatchingFunc(_searchText);
						UpdateSelectedItems(_matchingFunc);
						// UpdateEnabled becomes true only when a lone grid row was picked by
						// default; UpdateInternalState then takes that grid row instead of the
						// matches.
						UpdateEnabled = CheckDefaultMultipleSelection();
						UpdateInternalState();
					}
				}

				var isEnterKey = e.Key == Key.Return || e.Key == Key.Return;
				if (IsDropDownOpen)
				{
					CheckDefaultMultipleSelection();
					e.Handled = isEnterKey;
					UpdateEnabled = true;
					IsDropDownOpen = false;
				}

				if (!isEnterKey)
				{
					e.Handled = true;
					Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => _editTextBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next))));
				}
			}
		}

		/// <summary>
		/// Extended mode only: when the filtered grid shows exactly one row and nothing is
		/// selected, that row is selected. For example, typing narrows the list to one row and
		/// Enter picks it. The return value says whether it did.
		/// </summary>
		private bool CheckDefaultMultipleSelection()
		{
			if (SelectionMode == DataGridSelectionMode.Extended && _popupDataGrid != null &&
			    _popupDataGrid.SelectedItems.Count == 0 && _popupDataGrid.Items.Count == 1)
			{
				// default select when only one element
				_popupDataGrid.SelectedItems.Add(_popupDataGrid.Items[0]);
				return true;
			}
			return false;
		}

		protected virtual void OnEditorKeyDown(KeyEventArgs keyEventArgs)
		{
		}

		/// <summary>
		/// Key.System is mapped to SystemKey so Alt+Down also opens the list. When the list is
		/// open, Up and Down move the grid selection while focus stays in the editor. Escape closes
		/// without committing. Ctrl+Home and Ctrl+End jump to the first and last row, and Ctrl+E
		/// raises Edit for the grid's current row.
		/// </summary>
		private void PreviewEditorKeyDown(object sender, KeyEventArgs e)
		{
			var handled = false;
			var key = e.Key;
			if (key == Key.System)
			{
				key = e.SystemKey;
			}

			var controlDown = (e.KeyboardDevice.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
			switch (key)
			{
				case Key.Down:
					if (!IsDropDownOpen)
					{
						KeyboardToggleDropDown(!IsDropDownOpen, true);
					}
					else
					{
						MoveSelection(1);
						handled = true;
					}
					break;
				case Key.Up:
					if (IsDropDownOpen)
					{
						MoveSelection(-1);
						handled = true;
					}
					break;
				case Key.Escape:
					if (IsDropDownOpen)
					{
						KeyboardToggleDropDown(false, false);
						handled = true;
					}
					break;

				case Key.Home:
					if (controlDown && IsDropDownOpen && _popupDataGrid.Items.Count > 0)
					{
						ShowItemInGrid(_popupDataGrid.Items[0], false);
						handled = true;
					}

					break;
				case Key.End:
					if (controlDown && IsDropDownOpen && _popupDataGrid.Items.Count > 0)
					{
						var totalItems = _popupDataGrid.Items.Count;
						ShowItemInGrid(_popupDataGrid.Items[totalItems - 1], false);
						handled = true;
					}

					break;
				case Key.E: // Ctrl + E
					if (controlDown && IsDropDownOpen)
					{
						RaiseEditEvent(_popupDataGrid.SelectedItem);
						handled = true;
					}
					break;
			}

			if (handled)
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Moves from the grid's SelectedItem by delta and ignores moves past either end. For
		/// example, with 5 rows and row 4 selected, +1 gives 5 and nothing happens. With no
		/// selection it shows the first element. In Extended mode the target row is selected and
		/// its cell gets keyboard focus.
		/// </summary>
		private void MoveSelection(int delta)
		{
			var extendSelection = SelectionMode == DataGridSelectionMode.Extended;
			var selectedItem = _popupDataGrid.SelectedItem;
			if (selectedItem != null)
			{
				var index = _popupDataGrid.Items.IndexOf(selectedItem);
				var totalItems = _popupDataGrid.Items.Count;
				index += delta;
				if (index >= 0 && index < totalItems)
				{
					ShowItemInGrid(_popupDataGrid.Items[index], extendSelection);
				}
			}
			else
			{
				ShowFirstElement(extendSelection);
			}
		}

		/// <summary>
		/// UpdateEnabled is set only around the property change, so the close path reached through
		/// OnIsDropDownOpenChanged sees the commit flag; it is reset afterwards even if the change
		/// throws. When opening, OnDropDownOpened sets it to false anyway.
		/// </summary>
		private void KeyboardToggleDropDown(bool openDropDown, bool commitSelection)
		{
			UpdateEnabled = commitSelection;
			try
			{
				SetCurrentValue(IsDropDownOpenProperty, openDropDown);
			}
			finally
			{
				UpdateEnabled = false;
			}
		}

		private bool IsEditorEmpty(object sender)
		{
			if (sender is TextBox)
			{
				return string.IsNullOrEmpty((sender as TextBox).Text);
			}
			if (sender is RichTextBox)
			{
				var para = (sender as RichTextBox).CaretPosition.Paragraph;
				return para == null || para.Inlines.Count == 0;
			}
			return true;
		}

		/// <summary>
		/// ContainerTextChanged is raised for every change, including changes made by the control
		/// itself, which then stop here. Text typed by the user becomes _searchText; emptying the
		/// box clears the whole selection, and anything else starts a search.
		/// </summary>
		private void editableText_TextChanged(object sender, TextChangedEventArgs e)
		{
			RaiseContainerTextChanged(e);
			if (UpdatingText)
			{
				return;
			}

			_searchText = _editTextBox.Text;

			if (string.IsNullOrEmpty(_searchText))
			{
				ClearSelection();
				return;
			}

			StartSearchTimer();
		}

		private void RaiseNewEvent()
		{
			var newEventArgs = new RoutedEventArgs(NewEvent);
			RaiseEvent(newEventArgs);
		}

		private void RaiseEditEvent(object item)
		{
			var editEventArgs = new ItemActionEventArgs(EditEvent, item);
			RaiseEvent(editEventArgs);
		}

		/// <summary>
		/// Passes the original undo action and change list on under this control's
		/// ContainerTextChanged routed event.
		/// </summary>
		private void RaiseContainerTextChanged(TextChangedEventArgs args)
		{
			var containerTextChangedEventArgs =
				new TextChangedEventArgs(ContainerTextChangedEvent, args.UndoAction, args.Changes);
			RaiseEvent(containerTextChangedEventArgs);
		}

		/// <summary>
		/// The search text is the run before the caret, trimmed, which is what was typed after the
		/// last token. When characters were removed, for example a token deleted with Backspace,
		/// SelectedItems is rebuilt from the tokens that remain; range tokens are expanded from
		/// their interval list. For example, tokens A, B-D and E stand for 5 items; deleting E
		/// leaves 4 and SelectedItems becomes A, B, C, D. Only _selectionText and Text are rebuilt,
		/// so the paragraph being edited is not redrawn.
		/// </summary>
		private void TokensTextChanged(object sender, TextChangedEventArgs e)
		{
			RaiseContainerTextChanged(e);
			if (UpdatingText)
			{
				return;
			}

			var para = _tokensContainer.CaretPosition.Paragraph;
			_searchText = _tokensContainer.CaretPosition.GetTextInRun(LogicalDirection.Backward).Trim();
			var change = e.Changes.FirstOrDefault();

			// when deleting tokens with backspace from inline container
			// the underlying paragraph is replaced and selection updated reversely
			if (change != null && change.RemovedLength > 0)
			{
				UpdatingSelection = true;
				try
				{
					var containers = new List<object>();
					if (para != null)
					{
						foreach (var item in para.Inlines)
						{
							var container = item as InlineUIContainer;
							if (container != null)
							{
								var tag = item.DataContext;
								var rangeItems = tag as List<object>;
								if (rangeItems != null)
								{
									// upon deleting range of tokens they are put in a list
									// and then u need to add their content to container
									// and then remove list from selected items
									rangeItems.ForEach(containers.Add);
								}
								else
								{
									containers.Add(tag);
								}
							}
						}
					}

					// With no tokens and no typed text left, the selection is cleared; the return
					// still runs the finally block.
					if (containers.Count == 0 && string.IsNullOrEmpty(_searchText))
					{
						ClearSelection();
						return;
					}

					if (containers.Count != SelectedItems.Count)
					{
						SelectedItems.Clear();
						UpdateSelectedItems(SelectedItems, null, containers);
						UpdateMultipleSelectionText(SelectedItems);
						UpdateTextProperty();
					}
				}
				finally
				{
					UpdatingSelection = false;
				}
			}

			if (!string.IsNullOrEmpty(_searchText))
			{
				StartSearchTimer();
				return;
			}

			ClearFilter();
		}

		/// <summary>
		/// Resets everything: SelectedItem, SelectedItems, the pending search flag, the filter
		/// (forced) and the grid selection. The stored text falls back to the watermark, or empty,
		/// and is written to Text.
		/// </summary>
		private void ClearSelection()
		{
			SelectedItem = null;
			SelectedItems.Clear();
			IsSearching = false;
			ClearFilter(true);
			if (_popupDataGrid != null)
			{
				ClearGridSelection();
			}

			_selectionText = WatermarkText ?? string.Empty;
			UpdateTextProperty();
		}

		/// <summary>
		/// Debounces by polling. With SearchDelay &gt; 0, the first keystroke starts a 100 ms
		/// repeating timer and every keystroke records its time. For example, with a delay of 300
		/// and keys at 0 and 150 ms, the tick at 400 sees 250 ms and waits, and the tick at 500
		/// sees 350 ms and searches. A delay of zero or less searches at once.
		/// </summary>
		protected virtual void StartSearchTimer()
		{
			if (SearchDelay > 0)
			{
				if (!_searchTimer.Enabled)
				{
					IsSearching = true;
					_searchTimer.Interval = 100;
					_searchTimer.Enabled = true;
					_searchTimer.Start();
				}
				_timeSinceType = DateTime.Now;
			}
			else
			{
				RaiseSearchEvent();
			}
		}

		/// <summary>
		/// System.Timers.Timer raises Elapsed on a worker thread, so only the cached _searchDelay
		/// is read here and the rest goes to the dispatcher. Several ticks may queue before Stop
		/// runs; PerformSearch clears IsSearching, so the later ones do nothing.
		/// </summary>
		private void _searchTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if ((DateTime.Now - _timeSinceType).TotalMilliseconds > _searchDelay)
			{
				Dispatcher.BeginInvoke(new Action(() =>
				{
					_searchTimer.Stop();
					if (IsSearching)
					{
						RaiseSearchEvent();
					}
				}));
			}
		}

		/// <summary>
		/// Opens the drop-down and searches under UpdatingText, so text changes caused by opening
		/// and preselecting do not overwrite the typed text or start another search.
		/// </summary>
		private void RaiseSearchEvent()
		{
			UpdatingText = true;
			try
			{
				IsDropDownOpen = true;
				PerformSearch(_searchText, true);
			}
			finally
			{
				UpdatingText = false;
			}
		}

		/// <summary>
		/// Clears the pending flag and raises the bubbling Search event first. When SearchCommand
		/// is set, it receives the text and no local filtering or preselection happens. Otherwise
		/// the filter is built from the filterable columns' property names and filter types, then
		/// applied, and matching rows are preselected if requested.
		/// </summary>
		protected virtual void PerformSearch(string searchText, bool selectMatching = true)
		{
			IsSearching = false;
			var eventArgs = new RoutedEventArgs(SearchEvent);
			RaiseEvent(eventArgs);

			if (SearchCommand != null)
			{
				SearchCommand.Execute(searchText);
				return;
			}

			if (CollectionView != null)
			{
				if (_keyProperties == null || _keyProperties.Length == 0)
				{
					// if searching column properties had got no KeyIndex and SelectedValuePath is set then create filter from that
					if (!String.IsNullOrEmpty(SelectedValuePath))
					{
						TryCreateFilter();
					}
				}

				var columns = _columns.ToList();
				var properties =
					columns.Where(c => c.GetValuesFilterType() != StringValuesFilterType.None).Select(c => c.PropertyName()).ToArray();
				var columnFilterType = columns.Where(c => c.GetValuesFilterType() != StringValuesFilterType.None).Select(c => c.GetValuesFilterType()).ToArray();

				// Literal search quotes every word and joins them with commas; for example, "red
				// car" becomes "\"red\",\"car\"".
				if (UseLiteralSearch)
				{
					var literals = searchText
						.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
						.Select(s => "\"" + s + "\"");

					searchText = string.Join(",", literals);
				}

				ApplyFilteringCondition(searchText, columnFilterType, properties);

				if (selectMatching)
				{
					_matchingFunc = BuildMatchingFunc(searchText);
					SelectMatchingItems(_matchingFunc);
				}
			}
		}

		/// <summary>
		/// Three paths. A virtualized collection gets the filter as a lambda expression, rewritten
		/// by LinqSearchMethodsVisitor before it is assigned. NewListCollectionView in Single mode
		/// filters by text through the column property getters. Any other view gets a compiled
		/// predicate as its Filter. With no filter expression (item type unknown) nothing is
		/// filtered.
		/// </summary>
		private void ApplyFilteringCondition(string searchText, StringValuesFilterType[] stringFilterType, string[] properties)
		{
			var vCollection = CollectionView as IVirtualizedCollection;
			EnsureFilter();
			if (_filterExpression == null)
			{
				return;
			}
			if (vCollection != null)
			{
				var exp = _filterExpression.BuildLambda(searchText, properties, stringFilterType);
				var visitor = new LinqSearchMethodsVisitor();
				var modifiedExpression = visitor.Visit(exp) as LambdaExpression;
				vCollection.Filter = modifiedExpression;
				return;
			}

			if (CollectionView is NewListCollectionView && SelectionMode == DataGridSelectionMode.Single)
			{
				((NewListCollectionView) CollectionView).FilterByText(searchText, _propertyGetters);
				return;
			}
			_filterFunc = (Func<object, bool>) _filterExpression.BuildFilterCondition(searchText, properties, stringFilterType);

			if (_filterFunc != null)
			{
				CollectionView.Filter = new Predicate<object>(_filterFunc.Invoke);
			}
		}

		/// <summary>
		/// In Single mode, text containing "-" is quoted so it stays one value, matching how
		/// ShowInterval writes ranges. For example, "A-1" becomes "\"A-1\"". While the popup is
		/// open, Single mode returns null, which callers treat as "take the first item of the
		/// already filtered view". Extended mode passes the text through unchanged, so ranges and
		/// commas keep their meaning.
		/// </summary>
		protected virtual Func<object, bool> BuildMatchingFunc(string searchText)
		{
			// Without a filter expression (no item type yet) there are no items to match.
			if (_filterExpression == null)
			{
				return null;
			}
			if (SelectionMode == DataGridSelectionMode.Single)
			{
				searchText = QuoteIfSpecialChar(searchText);
				var filterWithFunc = IsDropDownOpen == false;
				if (filterWithFunc)
				{
					return (Func<object, bool>) _filterExpression.BuildMatch(searchText);
				}
				return null;
			}

			return (Func<object, bool>) _filterExpression.BuildMatch(searchText);
		}

		/// <summary>
		/// Changes only the grid selection. In Single mode it picks the first match, or the first
		/// item when matchingFunc is null. In Extended mode it adds every match in one batch, and a
		/// null function selects nothing.
		/// </summary>
		protected void SelectMatchingItems(Func<object, bool> matchingFunc)
		{
			if (_popupDataGrid == null || CollectionView == null)
			{
				return;
			}
			ClearGridSelection();

			if (SelectionMode == DataGridSelectionMode.Single)
			{
				foreach (var item in CollectionView)
				{
					if (matchingFunc == null || matchingFunc(item))
					{
						_popupDataGrid.SelectedItem = item;
						break;
					}
				}
			}
			else
			{
				if (matchingFunc == null)
				{
					return;
				}

				_popupDataGrid.BeginUpdateSelection();
				try
				{
					foreach (var item in CollectionView)
					{
						if (matchingFunc(item))
						{
							_popupDataGrid.SelectedItems.Add(item);
						}
					}
				}
				finally
				{
					_popupDataGrid.EndUpdateSelection();
				}
			}
		}

		/// <summary>
		/// Called from SelectedValue coercion. It returns UnsetValue when there is no view, and
		/// null when no item matches or no value getter can be built. In Single mode with a view,
		/// SelectedItems is replaced by the found item (or emptied), guarded by UpdatingSelection.
		/// The text is then redrawn, except under KeepSearchText with no match, where the typed
		/// text stays.
		/// </summary>
		private object FindAndSelectItem(object selectedValue)
		{
			object foundItem = null;
			EnsureSelectedValueFunc();
			if (_selectedValueFunc != null)
			{
				foundItem = FindSelectedItem(_selectedValueFunc, selectedValue);

				if (SelectionMode == DataGridSelectionMode.Single && foundItem != DependencyProperty.UnsetValue)
				{
					UpdatingSelection = true;
					try
					{
						SelectedItems.Clear();
						if (foundItem != null)
						{
							SelectedItems.Add(foundItem);
						}
						SelectedItem = foundItem;
					}
					finally
					{
						UpdatingSelection = false;
					}

					if (!KeepSearchText || SelectedItem != null)
					{
						UpdateText(SelectedItems);
					}
				}
			}
			return foundItem;
		}

		/// <summary>
		/// Lookup without side effects. It returns null when SelectedValuePath or ItemsSource is
		/// missing, and UnsetValue when there is no view.
		/// </summary>
		public object FindSelectedItem(object selectedValue)
		{
			object matchedItem = null;
			EnsureSelectedValueFunc();
			if (_selectedValueFunc != null)
			{
				matchedItem = FindSelectedItem(_selectedValueFunc, selectedValue);
			}
			return matchedItem;
		}

		/// <summary>
		/// Returns the first item whose SelectedValuePath value equals selectedValue. Strings are
		/// compared ignoring case, so "abc" matches "ABC"; other values use Equals; a null value
		/// matches items whose value is null. When the SelectedValue binding has a converter, each
		/// item value goes through Convert first, with the item property's type as target. It
		/// returns null when nothing matches and UnsetValue when there is no view.
		/// </summary>
		private object FindSelectedItem(Func<object, object> selectedValueFunc, object selectedValue)
		{
			if (CollectionView != null)
			{
				var binding = BindingOperations.GetBinding(this, SelectedValueProperty);
				IValueConverter converter = null;
				if (binding != null)
				{
					converter = binding.Converter;
				}

				Func<object, bool> compareFunc = v => v == null;
				if (selectedValue != null)
				{
					var stringValue = selectedValue as string;
					if (stringValue != null)
					{
						compareFunc = v => string.Compare(stringValue, (string) v, true) == 0;
					}
					else
					{
						compareFunc = selectedValue.Equals;
					}
				}

				foreach (var item in CollectionView)
				{
					if (item != null)
					{
						var value = selectedValueFunc(item);
						if (value != null && converter != null)
						{
							value = converter.Convert(value, _selectedValueType, binding.ConverterParameter,
								System.Threading.Thread.CurrentThread.CurrentCulture);
						}

						if (compareFunc(value))
						{
							return item;
						}
					}
				}
				return null;
			}
			return DependencyProperty.UnsetValue;
		}

		/// <summary>
		/// The compiled getter is cached for one SelectedValuePath and rebuilt when the path
		/// changes. Its property type is kept in _selectedValueType as the converter's target type.
		/// Nothing is built without ItemsSource, a path or an item type.
		/// </summary>
		private void EnsureSelectedValueFunc()
		{
			if (ItemsSource == null || string.IsNullOrEmpty(SelectedValuePath))
			{
				return;
			}
			if (_selectedValueFunc != null && _selectedValuePath == SelectedValuePath)
			{
				return;
			}

			TrySetItemType();

			var itemProperties = CollectionView as IItemProperties;
			ReadOnlyCollection<ItemPropertyInfo> infos = null;
			if (itemProperties != null)
			{
				infos = itemProperties.ItemProperties;
			}

			if (_itemType != null)
			{
				_selectedValuePath = SelectedValuePath;

				var itemExpression = System.Linq.Expressions.Expression.Parameter(_itemType);
				System.Linq.Expressions.Expression targetExpression = ExpressionParser.GenerateProperty(itemExpression, _selectedValuePath, infos, false);

				if (targetExpression != null)
				{
					var valueExpression = DynamicExpressionHelper.BuildPropertyGet(_itemType,
						typeof (object), itemExpression,
						targetExpression);
					_selectedValueType = targetExpression.Type;
					_selectedValueFunc = valueExpression.Compile() as Func<object, object>;
				}
			}
		}

		private void ClearGridSelection()
		{
			if (_popupDataGrid == null)
			{
				return;
			}
			if (SelectionMode == DataGridSelectionMode.Single)
			{
				_popupDataGrid.SelectedItem = null;
			}
			else
			{
				_popupDataGrid.SelectedItems.Clear();
			}
		}

		/// <summary>
		/// Posted at Input priority so the grid has produced its rows after opening. It prefers the
		/// first of the grid's selected items, then its SelectedItem, then the first row.
		/// SelectionFromGrid is reset because selecting here can raise the grid's SelectionChanged
		/// while the grid has focus.
		/// </summary>
		private void ShowFirstElement(bool shouldFocus)
		{
			Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
			{
				if (_popupDataGrid.Items.Count == 0)
				{
					return;
				}
				var item = _popupDataGrid.SelectedItem ?? _popupDataGrid.Items[0];
				if (_popupDataGrid.SelectedItems.Count > 0)
				{
					item = _popupDataGrid.SelectedItems[0];
				}
				ShowItemInGrid(item, shouldFocus);
				SelectionFromGrid = false;
			}));
		}

		/// <summary>
		/// In Extended mode without focus the row is only scrolled into view, so the
		/// multi-selection is kept. Keyboard focus moves only when a cell was found for the item.
		/// </summary>
		protected void ShowItemInGrid(object item, bool shouldFocus)
		{
			if (SelectionMode == DataGridSelectionMode.Single || shouldFocus)
			{
				_popupDataGrid.SelectedItem = item;
			}
			var cell = _popupDataGrid.GetCell(item, 0);
			_popupDataGrid.ScrollIntoView(item);
			if (cell != null && shouldFocus)
			{
				Keyboard.Focus(cell);
			}
		}

		protected object GetGridSelectedItem()
		{
			if (_popupDataGrid == null)
			{
				return null;
			}
			return _popupDataGrid.SelectedItem;
		}

		private void SetSelectedItemsNew(IList newSelectedItems, INotifyCollectionChanged oldCollection)
		{
			RemoveSelectedItemsChangedHandler(oldCollection);
			AddSelectedItemsChangedHandler(newSelectedItems as INotifyCollectionChanged);
			UpdateText(newSelectedItems);
		}

		private void AddSelectedItemsChangedHandler(INotifyCollectionChanged collection)
		{
			if (collection != null)
			{
				collection.CollectionChanged += SelectedItems_CollectionChanged;
			}
		}

		private void RemoveSelectedItemsChangedHandler(INotifyCollectionChanged collection)
		{
			if (collection != null)
			{
				collection.CollectionChanged -= SelectedItems_CollectionChanged;
			}
		}

		/// <summary>
		/// Outside changes to the list redraw the text. Changes made under UpdatingSelection are
		/// skipped because their callers redraw once at the end.
		/// </summary>
		private void SelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (UpdatingSelection)
			{
				return;
			}
			UpdateText(SelectedItems);
		}

		/// <summary>
		/// Copies the grid selection into SelectedItems, guarded by UpdatingSelection. In Extended
		/// mode with AddNewSelection, grid items are appended without duplicates; for example,
		/// {A,B} plus grid {B,C} gives {A,B,C}. Without AddNewSelection the list is replaced.
		/// SelectedItem always takes the grid's SelectedItem.
		/// </summary>
		private void UpdateSelectedItems()
		{
			if (_popupDataGrid != null)
			{
				var selection = SelectedItems;
				UpdatingSelection = true;
				try
				{
					if (SelectionMode == DataGridSelectionMode.Single)
					{
						selection.Clear();
						// Add nothing if backspace clear text
						// Clear but always Add on selectedItem
						var shouldAddItem = _popupDataGrid.SelectedItem != null;
						if (KeepStoredText && !SelectionFromGrid && string.IsNullOrEmpty(_searchText))
						{
							shouldAddItem = false;
						}

						if (shouldAddItem)
						{
							selection.Add(_popupDataGrid.SelectedItem);
						}
					}
					else
					{
						if (!AddNewSelection)
						{
							selection.Clear();
						}
						var list = _popupDataGrid.SelectedItems;
						var hash = new HashSet<object>(selection.Cast<object>());
						foreach (var el in list)
						{
							if (!hash.Contains(el))
							{
								selection.Add(el);
							}
						}
					}
					SelectedItem = _popupDataGrid.SelectedItem;
				}
				finally
				{
					UpdatingSelection = false;
				}
			}
		}

		/// <summary>
		/// Empties both selections without triggering a text redraw from the collection handler.
		/// </summary>
		private void ClearSelectedItems()
		{
			UpdatingSelection = true;
			try
			{
				SelectedItems.Clear();
				SelectedItem = null;
			}
			finally
			{
				UpdatingSelection = false;
			}
		}

		/// <summary>
		/// Selects straight from the view, without the grid. A null function means "match all":
		/// Single mode takes the first item and Extended mode takes every item, which is how
		/// AllText selects everything. In Single mode with no match, SelectedItem is set to null.
		/// </summary>
		private void UpdateSelectedItems(Func<object, bool> matchingFunc)
		{
			if (CollectionView != null)
			{
				UpdatingSelection = true;
				try
				{
					SelectedItems.Clear();
					if (SelectionMode == DataGridSelectionMode.Single)
					{
						var found = false;
						foreach (var item in CollectionView)
						{
							if (matchingFunc == null || matchingFunc(item))
							{
								SelectedItems.Add(item);
								SelectedItem = item;
								found = true;
								break;
							}
						}
						if (!found)
						{
							SelectedItem = null;
						}
					}
					else
					{
						foreach (var item in CollectionView)
						{
							if (matchingFunc == null || matchingFunc(item))
							{
								SelectedItems.Add(item);
							}
						}

						if (SelectedItems.Count > 0)
						{
							SelectedItem = SelectedItems[0];
						}
					}
				}
				finally
				{
					UpdatingSelection = false;
				}
			}
		}

		private void HandleSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (UpdatingSelection)
			{
				return;
			}
			UpdateSelectedItems(SelectedItems, e.RemovedItems, e.AddedItems);
		}

		/// <summary>
		/// Applies a removed/added diff to the list: removals first, and additions only when not
		/// already present, so no duplicates appear. A null list is ignored.
		/// </summary>
		private void UpdateSelectedItems(IList selection, IList removedItems, IList addedItems)
		{
			if (selection == null)
			{
				return;
			}

			if (removedItems != null)
			{
				foreach (var item in removedItems)
				{
					if (selection.Contains(item))
					{
						selection.Remove(item);
					}
				}
			}

			if (addedItems != null)
			{
				foreach (var item in addedItems)
				{
					if (!selection.Contains(item))
					{
						selection.Add(item);
					}
				}
			}
		}

		/// <summary>
		/// Sets UpdatingText while drawing, so the editor's TextChanged handlers treat the change
		/// as the control's own and start no search.
		/// </summary>
		private void UpdateText(IList selectedItems)
		{
			if (!UpdatingText)
			{
				UpdatingText = true;
				try
				{
					if (SelectionMode == DataGridSelectionMode.Single)
					{
						UpdateSingleText(selectedItems);
					}
					else
					{
						UpdateMultipleText(selectedItems);
					}
				}
				finally
				{
					UpdatingText = false;
				}
			}
		}

		/// <summary>
		/// Writes _selectionText into Text with SetCurrentValue, so a binding on Text stays in
		/// place. The guard makes OnTextChanged and OnSelectionChanged ignore this write. Nothing
		/// is written when both values are empty, or when the template has no edit text box.
		/// </summary>
		private void UpdateTextProperty()
		{
			if (_editTextBox == null)
			{
				return;
			}

			if (!UpdatingTextProperty)
			{
				UpdatingTextProperty = true;

				try
				{
					if (!String.IsNullOrEmpty(Text) || !String.IsNullOrEmpty(_selectionText))
					{
						SetCurrentValue(TextProperty, _selectionText);
					}
				}
				finally
				{
					UpdatingTextProperty = false;
				}
			}
		}

		/// <summary>
		/// Keeps two strings: _displayText is shown using DisplayStringFormat, and _selectionText
		/// is stored in Text using SelectedValuePath. For example, the format "{Code} {Name}" with
		/// path "Id" on an item with Id 7, Code "X" and Name "Y" shows "X Y" and stores "7". A null
		/// list shows Text unchanged. With zero or several items the watermark is used, unless
		/// KeepSearchText or KeepStoredText keeps the current text.
		/// </summary>
		private void UpdateSingleText(IList selectedItems)
		{
			if (_editTextBox == null && _readOnlyTextBlock == null)
			{
				return;
			}

			if (selectedItems == null)
			{
				if (_editTextBox != null)
				{
					_editTextBox.Text = Text;
					return;
				}
				_readOnlyTextBlock.Text = Text;
				return;
			}
			_selectionText = WatermarkText ?? string.Empty;
			_displayText = _selectionText;

			if (selectedItems.Count == 1)
			{
				// one item is selected programmatically
				var item = selectedItems[0];
				_displayText = GetText(item);
				_selectionText = GetText(item, StringFormat, SelectedValuePath);
			}
			else if (KeepSearchText)
			{
				if (_editTextBox != null)
				{
					_selectionText = _editTextBox.Text;
				}
				if (_readOnlyTextBlock != null)
				{
					_selectionText = Text;
				}

				_displayText = _selectionText;
			}
			else if (KeepStoredText)
			{
				// Under KeepStoredText, the editor text is kept only when it still equals Text,
				// meaning nothing was typed since it was stored.
				if (_editTextBox != null && _editTextBox.Text == Text)
				{
					_selectionText = _editTextBox.Text;
					_displayText = _selectionText;
				}
				if (_readOnlyTextBlock != null)
				{
					_selectionText = Text;
					_displayText = _selectionText;
				}
			}

			if (_editTextBox != null)
			{
				_editTextBox.Text = _displayText;
				return;
			}

			if (_readOnlyTextBlock != null)
			{
				_readOnlyTextBlock.Text = _displayText;
			}
		}

		/// <summary>
		/// Redraws the token paragraph. When every item is selected, one "All" token is shown.
		/// Typed text without "*" is kept as a single token when KeepSearchText is on, with "::"
		/// shown as "-". Otherwise each item gets a token, and consecutive items are merged into
		/// ranges when DefaultSort is set. For example, with sorted items 1..10 and selection 2, 3,
		/// 4, 7, the tokens are "2-4" and "7" and the stored text is "2-4,7".
		/// </summary>
		private void UpdateMultipleText(IList selectedItems)
		{
			if (_tokensContainer == null || selectedItems == null)
			{
				return;
			}

			var para = _tokensContainer.CaretPosition.Paragraph;
			if (para == null)
			{
				return;
			}

			var totalItemCount = Items?.Count ?? 0;

			if (selectedItems.Count != 0 && selectedItems.Count == totalItemCount && HasItems)
			{
				_selectionText = !string.IsNullOrEmpty(AllText) ? AllText : "All";
				_displayText = LocalizedText.Get(TextId.All);
				var container = CreateInlineContainer(_displayText);
				para.Inlines.Clear();
				para.Inlines.Add(container);
				return;
			}

			// restore full search text when focus is changed to editor
			if (KeepSearchText && !SelectionFromGrid && !string.IsNullOrEmpty(_searchText) && !_searchText.Contains("*"))
			{
				var displayString = _searchText.Replace("::", "-");
				var container = CreateInlineContainer(displayString);
				para.Inlines.Clear();
				para.Inlines.Add(container);
				_selectionText = displayString;
				return;
			}

			_selectionText = string.Empty;
			_displayText = string.Empty;
			para.Inlines.Clear();

			// Above the limit, one count token is shown and para is set to null, so the interval
			// pass below only builds the strings and adds no tokens.
			if (selectedItems.Count > MaxSelectionTokensCount && MaxSelectionTokensCount > 0)
			{
				var displayString = string.Format(LocalizedText.Get(TextId.XItemsSelected), selectedItems.Count);
				var container = CreateInlineContainer(displayString);
				para.Inlines.Add(container);
				para = null;
			}

			var selectedList = new List<object>(selectedItems.Cast<object>());
			var itemList = Items.Cast<object>().ToList();

			// Both lists are sorted with the same comparer, so positions in itemList show which
			// selected items are neighbours. The comparer is cached until ApplyDefaultSort clears
			// it.
			if (!string.IsNullOrEmpty(DefaultSort) && _itemType != null)
			{
				if (_defaultSortComparer == null)
				{
					_defaultSortComparer = ExpressionComparer.Generate(_itemType, DefaultSort);
				}
				selectedList.Sort(_defaultSortComparer);
				itemList.Sort(_defaultSortComparer);
			}
			var previousIndex = -1;
			var interval = new List<object>();
			foreach (var item in selectedList)
			{
				var index = FindIndex(item, itemList);
				if (IsIntervalStart(index, previousIndex))
				{
					ShowInterval(para, interval);
					interval = new List<object>();
				}
				previousIndex = index;
				interval.Add(item);
			}
			if (interval.Count > 0)
			{
				// When the search ended with "*" and the last range reaches the last item, its end
				// is shown as "*". For example, "5*" over items 5..10 of 10 gives "5-*".
				var useAll = !string.IsNullOrEmpty(_searchText) && _searchText.EndsWith("*") && previousIndex == totalItemCount - 1;
				ShowInterval(para, interval, useAll);
			}
		}

		/// <summary>
		/// IndexOf uses Equals; -1 for an item missing from the list makes IsIntervalStart begin a
		/// new range.
		/// </summary>
		private int FindIndex(object item, List<object> sortedItems)
		{
			if (sortedItems != null)
			{
				return sortedItems.IndexOf(item);
			}
			return -1;
		}

		/// <summary>
		/// Adds "," to the stored text and ", " to the shown text before every range after the
		/// first. A range token's DataContext is the whole interval list, so TokensTextChanged and
		/// copying can get its items back. A single token's DataContext is the item. Stored values
		/// that contain "-" are quoted.
		/// </summary>
		private void ShowInterval(Paragraph paragraph, List<object> interval,
			bool useAllForIntervalEnd = false)
		{
			if (!string.IsNullOrEmpty(_selectionText))
			{
				_selectionText += ",";
				_displayText += ", ";
			}

			if (interval.Count > 1)
			{
				var start = GetText(interval.First());
				var end = GetText(interval.Last());
				if (useAllForIntervalEnd)
				{
					end = "*";
				}
				var container = start + "-" + end;

				if (paragraph != null)
				{
					var inlineContainer = CreateInlineContainer(container);
					inlineContainer.DataContext = interval;
					paragraph.Inlines.Add(inlineContainer);
				}
				_displayText += container;

				start = GetText(interval.First(), StringFormat, SelectedValuePath);
				end = GetText(interval.Last(), StringFormat, SelectedValuePath);
				if (useAllForIntervalEnd)
				{
					end = "*";
				}
				container = QuoteIfSpecialChar(start) + "-" + QuoteIfSpecialChar(end);
				_selectionText += container;
			}
			else if (interval.Count == 1)
			{
				if (paragraph != null)
				{
					var inlineContainer = CreateTokenContainer(interval[0]);
					paragraph.Inlines.Add(inlineContainer);
				}
				_displayText += GetText(interval[0]);

				var value = GetText(interval[0], StringFormat, SelectedValuePath);
				_selectionText += QuoteIfSpecialChar(value);
			}
		}

		/// <summary>
		/// Wraps values containing "-" in double quotes so they cannot be read as a range; for
		/// example, "A-1" becomes "\"A-1\"" and "A1" is unchanged.
		/// </summary>
		private string QuoteIfSpecialChar(string text)
		{
			if (!string.IsNullOrEmpty(text))
			{
				if (text.Contains("-"))
				{
					return "\"" + text + "\"";
				}
			}
			return text;
		}

		// only updates _selectionText property
		private void UpdateMultipleSelectionText(IList selectedItems)
		{
			if (selectedItems == null)
			{
				return;
			}

			// Follows the same all-items, kept-search-text and range steps as UpdateMultipleText,
			// but builds no tokens. It is used while the user is editing the token paragraph.
			var totalItemCount = Items?.Count ?? 0;

			if (selectedItems.Count != 0 && selectedItems.Count == totalItemCount && HasItems)
			{
				_selectionText = !string.IsNullOrEmpty(AllText) ? AllText : "All";
				return;
			}

			// restore full search text when focus is changed to editor
			if (KeepSearchText && !SelectionFromGrid && !string.IsNullOrEmpty(_searchText))
			{
				var displayString = _searchText.Replace("::", "-");
				_selectionText = displayString;
				return;
			}

			_selectionText = string.Empty;

			var selectedList = new List<object>(selectedItems.Cast<object>());
			var itemList = Items.Cast<object>().ToList();

			if (!string.IsNullOrEmpty(DefaultSort) && _itemType != null)
			{
				if (_defaultSortComparer == null)
				{
					_defaultSortComparer = ExpressionComparer.Generate(_itemType, DefaultSort);
				}
				selectedList.Sort(_defaultSortComparer);
				itemList.Sort(_defaultSortComparer);
			}
			var previousIndex = -1;
			var interval = new List<object>();
			foreach (var item in selectedList)
			{
				var index = FindIndex(item, itemList);
				if (IsIntervalStart(index, previousIndex))
				{
					UpdateSelectionText(interval);
					interval = new List<object>();
				}
				previousIndex = index;
				interval.Add(item);
			}
			if (interval.Count > 0)
			{
				var useAll = !string.IsNullOrEmpty(_searchText) && _searchText.EndsWith("*") && previousIndex == totalItemCount - 1;
				UpdateSelectionText(interval, useAll);
			}
		}

		private void UpdateSelectionText(List<object> interval,
			bool useAllForIntervalEnd = false)
		{
			if (!string.IsNullOrEmpty(_selectionText))
			{
				_selectionText += ",";
			}

			if (interval.Count > 1)
			{
				var start = GetText(interval.First(), StringFormat, SelectedValuePath);
				var end = GetText(interval.Last(), StringFormat, SelectedValuePath);
				if (useAllForIntervalEnd)
				{
					end = "*";
				}
				var container = QuoteIfSpecialChar(start) + "-" + QuoteIfSpecialChar(end);

				_selectionText += container;
			}
			else if (interval.Count == 1)
			{
				_selectionText += QuoteIfSpecialChar(GetText(interval[0], StringFormat, SelectedValuePath));
			}
		}

		/// <summary>
		/// A new range starts for the first item, for an item not found, when DefaultSort is not
		/// set, or when the position is not the previous one plus one. For example, previous 3 and
		/// index 4 continue the range; index 6 starts a new one.
		/// </summary>
		private bool IsIntervalStart(int index, int previousIndex)
		{
			if (previousIndex < 0 || index < 0 || String.IsNullOrEmpty(DefaultSort))
			{
				return true;
			}
			return index != previousIndex + 1;
		}

		/// <summary>
		/// Turns a Text value back into a selection. It returns while any of the control's own
		/// updates is running, so writes made by UpdateTextProperty do not loop back here.
		/// KeepStoredText switches KeepSearchText on for this call only; the finally block switches
		/// it back. AllText in Extended mode selects everything, empty or watermark text clears the
		/// selection, and anything else selects the matching items.
		/// </summary>
		protected void UpdateTextContainer(string newValue)
		{
			if (UpdatingText || UpdatingSelection || UpdatingTextProperty)
			{
				return;
			}

			var keepSearchText = KeepSearchText;
			try
			{
				if (KeepStoredText)
				{
					SetCurrentValue(KeepSearchTextProperty, true);
				}

				if (_filterExpression == null)
				{
					TryCreateFilter();
				}

				if (_filterExpression != null)
				{
					_searchText = newValue;
					if (newValue == AllText && SelectionMode == DataGridSelectionMode.Extended)
					{
						UpdateSelectedItems(null);
					}
					else if (!string.IsNullOrEmpty(newValue) && newValue != WatermarkText)
					{
						var matchingFunc = BuildMatchingFunc(newValue);
						UpdateSelectedItems(matchingFunc);
					}
					else
					{
						ClearSelectedItems();
					}
				}

				var useTextProperty = false;
				if (KeepSearchText)
				{
					// The raw string is shown instead of item text when the kept text matched no
					// single item, or always in Extended mode. For example, KeepSearchText in
					// Single mode with Text "abc" matching nothing shows "abc" in the editor.
					if ((SelectionMode == DataGridSelectionMode.Single && SelectedItem == null) ||
					    SelectionMode == DataGridSelectionMode.Extended)
					{
						useTextProperty = true;
					}
				}

				if (!useTextProperty)
				{
					if (SelectedItems != null)
					{
						UpdateText(SelectedItems);
					}
				}
				else
				{
					if (_editTextBox != null)
					{
						// UpdatingText is set without a local reset because the finally block
						// clears it, together with _searchText.
						UpdatingText = true;
						_editTextBox.Text = newValue;
					}

					if (_readOnlyTextBlock != null)
					{
						_readOnlyTextBlock.Text = newValue;
					}

					if (_tokensContainer != null)
					{
						var para = _tokensContainer.CaretPosition.Paragraph;
						if (para != null)
						{
							para.Inlines.Clear();
							if (!string.IsNullOrEmpty(newValue))
							{
								newValue = newValue.Replace("::", "-");
							}

							if (SelectedItems.Count > MaxSelectionTokensCount && MaxSelectionTokensCount > 0 && !KeepSearchText)
							{
								newValue = string.Format(LocalizedText.Get(TextId.XItemsSelected), SelectedItems.Count);
							}
							// Shows one localized "All" token when the text is AllText or when the
							// selection count equals Items.Count.
							if (newValue == AllText || (SelectedItems.Count == Items.Count))
							{
								newValue = LocalizedText.Get(TextId.All);
							}
							var container = CreateInlineContainer(newValue);
							para.Inlines.Add(container);
						}
					}
				}
			}
			finally
			{
				_searchText = string.Empty;
				UpdatingText = false;
				if (KeepStoredText)
				{
					SetCurrentValue(KeepSearchTextProperty, keepSearchText);
				}
			}
		}

		/// <summary>
		/// The token keeps its item as DataContext so copying and Backspace handling can find the
		/// item behind it.
		/// </summary>
		private InlineUIContainer CreateTokenContainer(object item)
		{
			var text = GetText(item);
			var container = CreateInlineContainer(text);
			container.DataContext = item;
			return container;
		}

		/// <summary>
		/// Each token is a ContentPresenter using TokenTemplate, aligned to the text bottom so it
		/// lines up with typed text in the same paragraph.
		/// </summary>
		private InlineUIContainer CreateInlineContainer(string text)
		{
			var container = new InlineUIContainer(new ContentPresenter {Content = text, ContentTemplate = TokenTemplate})
			{
				BaselineAlignment = BaselineAlignment.TextBottom
			};
			return container;
		}

		private void SetDisplayFormat(string format, string[] propertyNames)
		{
			_displayStringFormat = format;
			_propertyNames = propertyNames;
		}

		private string GetText(object item)
		{
			return GetText(item, _displayStringFormat, _propertyNames);
		}

		/// <summary>
		/// With a format, each named property is read (a normal property first, then a dynamic
		/// member) and passed to string.Format. For example, StringFormat "{0}" with
		/// SelectedValuePath gives the item's value as text. Without a format, a non-public static
		/// TextSearch method is called by reflection, giving the same text the built-in TextSearch
		/// uses for the item. A null item gives an empty string.
		/// </summary>
		private string GetText(object item, string stringFormat, params string[] propertyNames)
		{
			if (item != null)
			{
				if (!string.IsNullOrEmpty(stringFormat))
				{
					var args = new object[0];
					if (propertyNames != null)
					{
						args = new object[propertyNames.Length];
						for (var i = 0; i < args.Length; i++)
						{
							var value = GetPropValue(item, propertyNames[i]);
							args[i] = value;
						}
					}
					return string.Format(stringFormat, args);
				}

				return (string) typeof (TextSearch)
					.GetMethod("GetPrimaryTextFromItem", BindingFlags.NonPublic | BindingFlags.Static)
					.Invoke(null, new object[] { this, item });
			}
			return string.Empty;
		}

		private object GetPropValue(object item, string propertyName)
		{
			object value;
			if (!TryGetStaticPropertyValue(propertyName, item, out value))
			{
				TryGetDynamicPropertyValue(propertyName, item, out value);
			}
			return value;
		}

		/// <summary>
		/// Reads a public property by name via reflection and returns it as a string. A missing
		/// property or a null value reports failure, so GetPropValue tries the dynamic lookup next.
		/// </summary>
		private bool TryGetStaticPropertyValue(string propertyName, object item, out object value)
		{
			var prop = item.GetType().GetProperty(propertyName);
			if (prop != null && prop.GetValue(item, null) != null)
			{
				value = prop.GetValue(item, null).ToString();
				return true;
			}
			value = string.Empty;
			return false;
		}

		/// <summary>
		/// Only DynamicObject instances get the runtime-binder lookup; for other types the value is
		/// null, which string.Format prints as empty.
		/// </summary>
		private bool TryGetDynamicPropertyValue(string propertyName, object item, out object value)
		{
			if (item is DynamicObject)
			{
				return TryGetDynamicMember(propertyName, item, out value);
			}
			value = null;
			return false;
		}

		/// <summary>
		/// Any binder failure, for example a member the object does not have, is caught and gives
		/// null.
		/// </summary>
		private static bool TryGetDynamicMember(string memberName, object obj, out object value)
		{
			try
			{
				value = GetDynamicMember(memberName, obj);
				return true;
			}
			catch (Exception)
			{
				value = null;
				return false;
			}
		}

		/// <summary>
		/// Builds a C# runtime-binder call site that reads the member, the same as accessing it on
		/// a dynamic variable. A new call site is created on every call. An empty name gives an
		/// empty string.
		/// </summary>
		private static object GetDynamicMember(string memberName, object obj)
		{
			if (!string.IsNullOrEmpty(memberName))
			{
				var callSite = CallSite<Func<CallSite, object, object>>.Create(
					Microsoft.CSharp.RuntimeBinder.Binder.GetMember(CSharpBinderFlags.None, memberName, obj.GetType(),
						new[] {CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)}));
				return callSite.Target(callSite, obj);
			}
			return string.Empty;
		}

		/// <summary>
		/// SetCurrentValue closes the popup without replacing a binding on IsDropDownOpen.
		/// </summary>
		private void Close()
		{
			if (IsDropDownOpen)
			{
				SetCurrentValue(IsDropDownOpenProperty, false);
			}
		}

		/// <summary>
		/// In Extended mode the caret goes to the end of the token document, so typing continues
		/// after the last token.
		/// </summary>
		private void FocusEditor()
		{
			if (SelectionMode == DataGridSelectionMode.Single && _editTextBox != null)
			{
				_editTextBox.Focus();
			}

			if (SelectionMode == DataGridSelectionMode.Extended && _tokensContainer != null)
			{
				_tokensContainer.Focus();
				_tokensContainer.CaretPosition = _tokensContainer.CaretPosition.DocumentEnd;
			}
		}

		/// <summary>
		/// Builds the filter and the column getters only when they are missing.
		/// SelectionModeChanged nulls the filter to force a rebuild.
		/// </summary>
		private void EnsureFilter()
		{
			if (_filterExpression == null)
			{
				TryCreateFilter();
			}
			if (_propertyGetters == null || _propertyGetters.Length == 0)
			{
				CreatePropertyGetters();
			}
		}

		/// <summary>
		/// Builds one string getter for each column's property name; names that cannot be parsed
		/// are dropped, so positions in _propertyGetters may not line up with Columns.
		/// </summary>
		private void CreatePropertyGetters()
		{
			if (_itemType != null)
			{
				var propertyNames = Columns.ToList().Select(c => c.PropertyName()).ToArray();
				_propertyGetters = propertyNames.Select(prop => DynamicExpressionHelper.ParsePropertyGet(_itemType, typeof (string),
					prop, null))
					.Where(pe => pe != null)
					.Select(pe => DynamicExpressionHelper
						.BuildDelegate<Func<object, string>>(pe))
					.Cast<Func<object, string>>().ToArray();
			}
		}

		/// <summary>
		/// Finds the item type first: from a virtualized source collection's ItemType, otherwise
		/// from the view, with a representative item type as fallback when the declared type is
		/// abstract. The expression filter is built only once a type is known.
		/// </summary>
		private void TryCreateFilter()
		{
			if (CollectionView == null)
			{
				return;
			}
			// creating filter for virtualized collection
			var vCollection = CollectionView.SourceCollection as IVirtualizedCollection;
			if (vCollection != null)
			{
				_itemType = vCollection.ItemType;
			}
			else
			{
				_itemType = CollectionView.GetItemType(true);
				if (_itemType != null && _itemType.IsAbstract)
				{
					_itemType = CollectionView.GetRepresentativeItemType();
				}
			}
			if (_itemType != null)
			{
				CreateExpressionFilter(_itemType);
			}
		}

		/// <summary>
		/// Key properties are the columns with a key index of 0 or more, ordered by that index. For
		/// example, Code (index 1), Year (index 0) and Name (index -1) give ["Year","Code"].
		/// Without such columns SelectedValuePath is used. In Extended mode AllText is registered
		/// as a constant-true term, so typing it matches every item. OnFilterCreated lets
		/// subclasses extend the new filter.
		/// </summary>
		private void CreateExpressionFilter(Type itemType)
		{
			_filterExpression = new SimpleExpressionFilter(itemType);
			var columns = Columns.ToList();
			_keyProperties =
				columns.Where(c => c.GetKeyIndex() > -1).OrderBy(c => c.GetKeyIndex()).Select(c => c.PropertyName()).ToArray();
			if (_keyProperties == null || _keyProperties.Length == 0)
			{
				if (!string.IsNullOrEmpty(SelectedValuePath))
				{
					_keyProperties = new[] {SelectedValuePath};
				}
			}

			_filterExpression.SetKeyProperties(_keyProperties);
			if (!String.IsNullOrEmpty(AllText) && SelectionMode == DataGridSelectionMode.Extended)
			{
				_filterExpression.Externals.Add(AllText, System.Linq.Expressions.Expression.Constant(true));
			}

			OnFilterCreated(_filterExpression);
		}

		private void EnsureItemType()
		{
			if (_itemType == null)
			{
				TrySetItemType();
			}
		}

		private void TrySetItemType()
		{
			if (CollectionView != null)
			{
				var t = CollectionView.GetItemType(true);
				if (CollectionView is IVirtualizedCollection)
				{
					var collectionItemType = (CollectionView as IVirtualizedCollection).ItemType;

					// dynamic proxy generated type inherits from CollectionItem so GetItemType returns System.Object
					if (t == typeof (Object))
					{
						t = collectionItemType;
					}
				}

				_itemType = t;
			}
		}

		protected virtual void OnFilterCreated(SimpleExpressionFilter filterExpression)
		{
		}

		/// <summary>
		/// The popup gets the new view at once only while open; otherwise OnDropDownOpened passes
		/// it on at the next opening.
		/// </summary>
		private void SetCollectionView(ICollectionView value)
		{
			CollectionView = value;
			if (IsDropDownOpen)
			{
				CollectionViewSource = value;
			}
		}

		/// <summary>
		/// Only drops the cached comparer; the next multi-text update builds a new one from the
		/// current DefaultSort and item type.
		/// </summary>
		private void ApplyDefaultSort()
		{
			_defaultSortComparer = null;
		}

		#endregion

		#region Data

		/// <summary>
		/// Each flag property below uses a different power-of-two mask (1 to 256) as its
		/// BitVector32 index; a new flag needs the next unused power of two, 512.
		/// </summary>
		private BitVector32 _flags;

		private bool UpdatingText
		{
			get { return _flags[1]; }
			set { _flags[1] = value; }
		}

		private bool UpdatingSelection
		{
			get { return _flags[2]; }
			set { _flags[2] = value; }
		}

		/// <summary>
		/// Searching state waiting for timer to expire, so not to search within this time.
		/// </summary>
		private bool IsSearching
		{
			get { return _flags[4]; }
			set { _flags[4] = value; }
		}

		private bool ShouldReleaseFocus
		{
			get { return _flags[8]; }
			set { _flags[8] = value; }
		}

		private bool UpdatingTextProperty
		{
			get { return _flags[16]; }
			set { _flags[16] = value; }
		}

		private bool IsNavigatingBackward
		{
			get { return _flags[32]; }
			set { _flags[32] = value; }
		}

		/// <summary>
		/// True when the next UpdateInternalState should copy the grid selection into
		/// SelectedItems, meaning the close is a commit. OnDropDownOpened resets it and
		/// KeyboardToggleDropDown sets it only around a close.
		/// </summary>
		protected bool UpdateEnabled
		{
			get { return _flags[64]; }
			set { _flags[64] = value; }
		}

		private bool MouseOverKeypad
		{
			get { return _flags[128]; }
			set { _flags[128] = value; }
		}

		/// <summary>
		/// True when the grid selection came from the user in the grid rather than from typing.
		/// UpdateInternalState and ShowFirstElement reset it.
		/// </summary>
		private bool SelectionFromGrid
		{
			get { return _flags[256]; }
			set { _flags[256] = value; }
		}


		/// <summary>
		/// A format with one slot, used with a single property name to turn that property's value
		/// into text.
		/// </summary>
		private const string StringFormat = "{0}";

		private const string PopupTemplateName = "PART_Popup";
		private const string PopupDataGridTemplateName = "PART_PopupDataGrid";
		private const string EditTextBoxTemplateName = "PART_EditTextBox";
		private const string OkButtonTemplateName = "PART_OKBtn";

		private ExtendedDataGrid _popupDataGrid;
		private TextBox _editTextBox;
		private RichTextBox _tokensContainer;
		private ICollectionView CollectionView;

		/// <summary>
		/// The text last typed. ClearFilter and UpdateTextContainer empty it, and several steps
		/// behave differently when it is empty.
		/// </summary>
		protected string _searchText;
		private System.Timers.Timer _searchTimer;
		private DateTime _timeSinceType;
		private int _searchDelay;

		private string _displayStringFormat;
		private string[] _propertyNames;

		private SimpleExpressionFilter _filterExpression;
		private Func<object, bool> _matchingFunc;
		private Type _itemType;
		private Func<object, bool> _filterFunc;
		/// <summary>
		/// The string written to Text, built from SelectedValuePath values; _displayText is what
		/// the editor shows.
		/// </summary>
		private string _selectionText;
		private string _displayText;
		private string[] _keyProperties;
		private FrameworkElement _keypad;
		private object _cachedSelection;
		/// <summary>
		/// The SelectedIndex at caching time, checked first by TryRestoreSingleSelection as a quick
		/// match.
		/// </summary>
		private int _cachedSelectionIndex;
		private Func<object, object>[] _keyPropertiesGetters;
		private Func<object, object> _selectedValueFunc;
		private string _selectedValuePath;

		private TextBlock _readOnlyTextBlock;

		private Comparison<object> _defaultSortComparer;
		private object _currentItemsSource;
		/// <summary>
		/// The DataContext at caching time; a restore is refused when the current DataContext is a
		/// different object.
		/// </summary>
		private object _cachedDataContext;
		private Type _selectedValueType;
		private bool _columnsSet;
		private Func<object, string>[] _propertyGetters;
		private object _cachedSelectedValue;

		/// <summary>
		/// Set only while base.OnItemsChanged runs, so OnSelectionChanged can tell selection loss
		/// caused by item changes apart from user changes.
		/// </summary>
		private bool _itemsChanging;

		#endregion

		#region IKeypadAware interface

		/// <summary>
		/// An on-screen keypad outside the control. Mouse capture is released while the pointer is
		/// over it, so the popup stays open while keys are clicked.
		/// </summary>
		public FrameworkElement Keypad
		{
			get { return _keypad; }
			set { _keypad = value; }
		}

		/// <summary>
		/// Takes back subtree capture when the pointer leaves the keypad with the popup still open,
		/// so outside clicks close it again.
		/// </summary>
		public void KeyPadLeft()
		{
			MouseOverKeypad = false;
			if (IsDropDownOpen)
			{
				if (Mouse.Captured != this)
				{
					Mouse.Capture(this, CaptureMode.SubTree);
				}
			}
		}

		#endregion
	}
}
