/*
 * Builds the English built-in text table, keyed by TextId constants. LocalizedText merges it in
 * for any language code not matched by another case, including "en", so this table is also the
 * fallback for every unknown language. A new dictionary is created on each call.
 */
using System.Collections.Generic;

namespace Galbemex.UI.WPF.Localization
{
    static class EnglishText
    {
        public static SortedDictionary<string, string> GetTranslations()
        {
            var translations = new SortedDictionary<string, string>();

            // Indexer assignment means a repeated key would silently overwrite an earlier line
            // instead of throwing.
            translations[TextId.Default] = "Default";
            translations[TextId.Yes] = "Yes";
            translations[TextId.No] = "No";
            translations[TextId.Save] = "Save";
            translations[TextId.Name] = "Name";
            translations[TextId.All] = "All";
            translations[TextId.DeleteQuestion] = "Do you want to delete?";

            //Filter
            translations[TextId.EqualsId] = "Equals";
            // Operator and date-range captions for filters. Other tables reuse the same ids, so a
            // new operator needs an entry in each of them.
            translations[TextId.LessThan] = "Less than";
            translations[TextId.GreaterThan] = "Greater than";
            translations[TextId.Before] = "Before";
            translations[TextId.After] = "After";
            translations[TextId.Between] = "Between";
            translations[TextId.BeginsWith] = "Begins with";
            translations[TextId.EndsWith] = "Ends with";
            translations[TextId.Contains] = "Contains";
            translations[TextId.CurrentMonth] = "Current month";
            translations[TextId.PreviousMonth] = "Previous month";
            translations[TextId.NextMonth] = "Next month";

            //Grid settings
            translations[TextId.GridSettings] = "Grid settings";
            // Captions for the grid settings menu. Showing and hiding the filter row have separate
            // ids.
            translations[TextId.ColumnLayouts] = "Column layouts";
            translations[TextId.AutoAdjustColumns] = "Auto adjust columns";
            translations[TextId.HideFilterRow] = "Hide filter row";
            translations[TextId.ShowFilterRow] = "Show filter row";

            //Layout
            translations[TextId.StandardLayout] = "Standard layout";
            // Layout management captions. LayoutAlreadyExists is a full sentence for a message
            // shown when a layout name collides.
            translations[TextId.UseDefaultLayout] = "Use as default layout";
            translations[TextId.DeleteLayout] = "Delete layout";
            translations[TextId.SaveCurentLayout] = "Save current layout";
            translations[TextId.LayoutAlreadyExists] = "A layout with this name already exists.";

            //Filter
            translations[TextId.ClearAllFilters] = "Clear all filters";
            // Saved-filter captions, kept separate from the operator captions above even though
            // both sets concern filtering.
            translations[TextId.SaveFilter] = "Save filter";
            translations[TextId.StandardFilter] = "Standard filter";
            translations[TextId.UseDefaultFilter] = "Use as default filter";
            translations[TextId.DeleteFilter] = "Delete filter";
            translations[TextId.SaveCurentFilter] = "Save current filter";
            translations[TextId.FilterAlreadyExists] = "A filter with this name already exists.";
            translations[TextId.AdvancedFilteringOptions] = "Advanced filtering options";
            translations[TextId.ClearFilter] = "Clear filter";
            translations[TextId.Filter] = "Filter";

            //Grid status bar
            translations[TextId.NoItemsMatchingFilter] = "No items matching your filter";
            // {0} and {1} are the shown and total item counts, filled in by a later formatting
            // step. The caller chooses the singular or plural id.
            translations[TextId.DisplaysXofXSingular] = "Displays {0} of totally {1} item";
            translations[TextId.DisplaysXofXPlural] = "Displays {0} of totally {1} items";
            translations[TextId.SelectedSingleItem] = "{0} selected row";
            translations[TextId.SelectedMultipleItems] = "{0} selected rows";
            translations[TextId.NoItemsExist] = "No items exist";

            //Common
            translations[TextId.NewFilter] = "New filter";
            // This table and the Norwegian and Swedish ones set ExpandAll and CollapseAll. The
            // Danish and Finnish tables do not.
            translations[TextId.NewLayout] = "New layout";
            translations[TextId.Values] = "Values";
            translations[TextId.ExpandAll] = "Expand all";
            translations[TextId.CollapseAll] = "Collapse all";

            // Group-statistics captions. The Danish and Finnish tables use these same English
            // words.
            translations[TextId.None] = "None";
            translations[TextId.Count] = "Count";
            translations[TextId.Sum] = "Sum";
            translations[TextId.Max] = "Max";
            translations[TextId.Min] = "Min";
            translations[TextId.GroupStatistics] = "Group statistics";
            translations[TextId.GroupByColumn] = "Group by this column";

            // Paste is not set here. Under English or any unmatched language, Paste resolves to
            // the id itself unless a loaded XML file provides a text for it.
            translations[TextId.Copy] = "Copy";
            translations[TextId.CopyWithHeader] = "Copy with header";
            translations[TextId.ExportToExcel] = "Export to Excel";
            translations[TextId.ExportToExcelWithHeader] = "Export to Excel with header";

            // Captions for the statistics over selected cells, with separate entries for all cells
            // and for amount cells.
            translations[TextId.NumberOfSelectedCells] = "Number of selected cells";
            translations[TextId.NumberOfSelectedAmountCells] = "Number of selected amount cells";
            translations[TextId.SummationsAmountCells] = "Summation for amount cells";
            translations[TextId.Total] = "Total";
            translations[TextId.Maximum] = "Maximum";
            translations[TextId.Minimum] = "Minimum";
            translations[TextId.Average] = "Average";

            // The trailing ellipsis is stored as part of the text.
            translations[TextId.New] = "New...";
            translations[TextId.NewTooltip] = "New tooltip...";

            // {0} receives the number of selected items.
            translations[TextId.XItemsSelected] = "{0} items selected";

            // SelectAll exists in this table and in the Norwegian and Swedish ones. It is absent
            // from the Danish and Finnish tables.
            translations[TextId.SelectAll] = "Select all";

            // Only the keys assigned above are returned. Other ids fall back through
            // LocalizedText.Get.
            return translations;
        }
    }
}
