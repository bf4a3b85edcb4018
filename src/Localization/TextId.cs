/*
 * Defines the string keys under which the user-interface texts for grids, filters, column layouts,
 * tree views, multi-select combo boxes and group statistics are identified. Every key is a static
 * read-only string. Its value either comes from nameof, and so equals the field name, or is
 * written as a literal. TextStore.ReadLanguage keys its dictionary by the Id attribute of each
 * LanguageText element, and that comparison is case-sensitive. An Id in a translation document
 * therefore corresponds to one of these values only when every character matches.
 */
namespace Galbemex.UI.WPF.Localization
{
    /// <summary>
    /// The keys are static readonly rather than const, so they are not compile-time constants. They
    /// cannot appear in attribute arguments or switch case labels, and assemblies that read them
    /// pick up a changed value without being recompiled.
    /// </summary>
    public static class TextId
    {
        #region Temporärt

        /// <summary>
        /// Because nameof ties the key to the field name, renaming this field also changes the key
        /// string. A translation Id written for the old name then no longer corresponds to it.
        /// </summary>
        public static readonly string Default = nameof(Default);
        public static readonly string Yes = nameof(Yes);
        public static readonly string No = nameof(No);
        public static readonly string Save = nameof(Save);

        #endregion

        #region Gemensamt

        public static readonly string Name = nameof(Name);

        #endregion

        #region Filtering

        /// <summary>
        /// From here to BeginsWith the keys are written as literals, so renaming one of these
        /// fields leaves its key unchanged. Each literal currently equals its field name.
        /// </summary>
        public static readonly string All = "All";
        public static readonly string DeleteQuestion = "DeleteQuestion";

        /// <summary>
        /// The key is the full string EqualsId, including the Id suffix, so a translation entry for
        /// it must use that whole Id.
        /// </summary>
        public static readonly string EqualsId = "EqualsId";
        public static readonly string LessThan = "LessThan";
        public static readonly string GreaterThan = "GreaterThan";
        public static readonly string Before = "Before";
        public static readonly string After = "After";
        public static readonly string Between = "Between";
        public static readonly string BeginsWith = "BeginsWith";
        public static readonly string EndsWith = nameof(EndsWith);

        public static readonly string Contains = nameof(Contains);

        public static readonly string CurrentMonth = nameof(CurrentMonth);
        public static readonly string PreviousMonth = nameof(PreviousMonth);
        public static readonly string NextMonth = nameof(NextMonth);

        #endregion

        #region Header context meny, filtering

        public static readonly string GridSettings = nameof(GridSettings);

        #endregion

        #region Header context meny, layout

        public static readonly string ColumnLayouts = nameof(ColumnLayouts);
        public static readonly string AutoAdjustColumns = nameof(AutoAdjustColumns);
        public static readonly string HideFilterRow = nameof(HideFilterRow);
        public static readonly string ShowFilterRow = nameof(ShowFilterRow);

        public static readonly string StandardLayout = nameof(StandardLayout);
        public static readonly string UseDefaultLayout = nameof(UseDefaultLayout);
        public static readonly string DeleteLayout = nameof(DeleteLayout);
        public static readonly string SaveCurentLayout = nameof(SaveCurentLayout);
        public static readonly string LayoutAlreadyExists = nameof(LayoutAlreadyExists);

        #endregion

        #region Header context meny, filtering

        public static readonly string ClearAllFilters = nameof(ClearAllFilters);

        public static readonly string SaveFilter = nameof(SaveFilter);
        public static readonly string StandardFilter = nameof(StandardFilter);
        public static readonly string UseDefaultFilter = nameof(UseDefaultFilter);
        public static readonly string DeleteFilter = nameof(DeleteFilter);
        public static readonly string SaveCurentFilter = nameof(SaveCurentFilter);
        public static readonly string FilterAlreadyExists = nameof(FilterAlreadyExists);

        public static readonly string AdvancedFilteringOptions = nameof(AdvancedFilteringOptions);

        public static readonly string ClearFilter = nameof(ClearFilter);
        public static readonly string Filter = nameof(Filter);

        #endregion

        #region Grid

        public static readonly string NoItemsMatchingFilter = nameof(NoItemsMatchingFilter);

        /// <summary>
        /// Here the field name and the key differ in case: the field is spelled DisplaysXofX, but
        /// the key is DisplaysXOfX with a capital O. Because the comparison is case-sensitive, only
        /// the literal matters. The Singular and Plural keys are separate entries in a translation
        /// document.
        /// </summary>
        public static readonly string DisplaysXofXSingular = "DisplaysXOfXSingular";
        public static readonly string DisplaysXofXPlural = "DisplaysXOfXPlural";

        public static readonly string SelectedSingleItem = nameof(SelectedSingleItem);
        public static readonly string SelectedMultipleItems = nameof(SelectedMultipleItems);

        public static readonly string NoItemsExist = nameof(NoItemsExist);

        public static readonly string NewFilter = nameof(NewFilter);
        public static readonly string NewLayout = nameof(NewLayout);

        #endregion

        #region Tree view

        public static readonly string Values = nameof(Values);

        public static readonly string ExpandAll = nameof(ExpandAll);
        public static readonly string CollapseAll = nameof(CollapseAll);

        #endregion

        #region Context meny, Grid & TreeGrid

        public static readonly string Cut = nameof(Cut);
        public static readonly string Copy = nameof(Copy);
        public static readonly string Paste = nameof(Paste);
        public static readonly string CopyWithHeader = nameof(CopyWithHeader);
        public static readonly string ExportToExcel = nameof(ExportToExcel);
        public static readonly string ExportToExcelWithHeader = nameof(ExportToExcelWithHeader);

        /// <summary>
        /// These are three distinct keys: the two Amount keys are separate strings from the general
        /// count of selected cells.
        /// </summary>
        public static readonly string NumberOfSelectedCells = nameof(NumberOfSelectedCells);
        public static readonly string NumberOfSelectedAmountCells = nameof(NumberOfSelectedAmountCells);
        public static readonly string SummationsAmountCells = nameof(SummationsAmountCells);

        /// <summary>
        /// Total, Maximum, Minimum and Average are distinct from Sum, Max and Min under group
        /// statistics. The same wording in both places still takes two separate translation
        /// entries.
        /// </summary>
        public static readonly string Total = nameof(Total);
        public static readonly string Maximum = nameof(Maximum);
        public static readonly string Minimum = nameof(Minimum);
        public static readonly string Average = nameof(Average);

        public static readonly string New = nameof(New);
        public static readonly string NewTooltip = nameof(NewTooltip);
        #endregion

        #region MultiselectComboBox

        public static readonly string XItemsSelected = nameof(XItemsSelected);
        public static readonly string SelectAll = nameof(SelectAll);
        public static readonly string None = nameof(None);

        #endregion

        #region Group Statistics

        public static readonly string Count = nameof(Count);
        public static readonly string Sum = nameof(Sum);
        public static readonly string Max = nameof(Max);
        public static readonly string Min = nameof(Min);
        public static readonly string GroupStatistics = nameof(GroupStatistics);

        public static readonly string GroupByColumn = nameof(GroupByColumn);

        #endregion
    }
}
