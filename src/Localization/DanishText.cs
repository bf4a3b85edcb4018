/*
 * Builds the Danish built-in text table, keyed by TextId constants. LocalizedText merges it into
 * the current language when the language code is "da". Each call creates a new dictionary, so
 * changes a caller makes to the result do not reach later calls.
 */
using System.Collections.Generic;

namespace Galbemex.UI.WPF.Localization
{
    static class DanishText
    {
        public static SortedDictionary<string, string> GetTranslations()
        {
            var translations = new SortedDictionary<string, string>();

            // Indexer assignment is used, so if two TextId constants shared a value, the later
            // line would replace the earlier text instead of throwing as Add would.
            translations[TextId.Default] = "Standard";
            translations[TextId.Yes] = "Ja";
            translations[TextId.No] = "Nej";
            translations[TextId.Save] = "Gem";
            translations[TextId.Name] = "Navn";
            translations[TextId.All] = "Alle";
            translations[TextId.DeleteQuestion] = "Ønsker du at slette?";

            //Filter
            translations[TextId.EqualsId] = "Lig med";
            // These captions name the comparison operators and date ranges that a filter offers,
            // one text per operator id.
            translations[TextId.LessThan] = "Mindre end";
            translations[TextId.GreaterThan] = "Større end";
            translations[TextId.Before] = "Før";
            translations[TextId.After] = "Efter";
            translations[TextId.Between] = "Mellem";
            translations[TextId.BeginsWith] = "Starter med";
            translations[TextId.EndsWith] = "Slutter med";
            translations[TextId.Contains] = "Indeholder";
            translations[TextId.CurrentMonth] = "Nuværende måned";
            translations[TextId.PreviousMonth] = "Forrige måned";
            translations[TextId.NextMonth] = "Næste måned";

            //Grid settings
            translations[TextId.GridSettings] = "Grid indstillinger";
            // Captions for the grid settings menu. HideFilterRow and ShowFilterRow are separate
            // ids, so the caller picks one according to the current state.
            translations[TextId.ColumnLayouts] = "Kolonnelayouts";
            translations[TextId.AutoAdjustColumns] = "Autojuster kolonner";
            translations[TextId.HideFilterRow] = "Gem filterrække";
            translations[TextId.ShowFilterRow] = "Vis filterrække";

            //Layout
            translations[TextId.StandardLayout] = "Standardlayout";
            // Layout texts pair with the filter texts below, with one id per action: default,
            // delete, save and already exists.
            translations[TextId.UseDefaultLayout] = "Brug som standardlayout";
            translations[TextId.DeleteLayout] = "Slet layout";
            translations[TextId.SaveCurentLayout] = "Gem nuværende layout";
            translations[TextId.LayoutAlreadyExists] = "Der findes allerede et layout med dette navn.";

            //Filter
            translations[TextId.ClearAllFilters] = "Fjern alle filtre";
            // A second group of filter texts, for managing saved filters as opposed to the
            // operators above.
            translations[TextId.SaveFilter] = "Gem filter";
            translations[TextId.StandardFilter] = "Standardfilter";
            translations[TextId.UseDefaultFilter] = "Brug som standardfilter";
            translations[TextId.DeleteFilter] = "Slet filter";
            translations[TextId.SaveCurentFilter] = "Gem nuværende filter";
            translations[TextId.FilterAlreadyExists] = "Der findes allerede et filter med dette navn.";
            translations[TextId.AdvancedFilteringOptions] = "Advancede filter-muligheder";
            translations[TextId.ClearFilter] = "Fjern filter";
            translations[TextId.Filter] = "Filter";

            //Grid status bar
            translations[TextId.NoItemsMatchingFilter] = "Ingen elementer matcher dit filter";
            // The {0} and {1} slots stay in the text for a later formatting step, which supplies
            // the shown and total counts. The singular and plural forms differ only in the final
            // noun.
            translations[TextId.DisplaysXofXSingular] = "Viser {0} af i alt {1} element";
            translations[TextId.DisplaysXofXPlural] = "Viser {0} af i alt {1} elementer";
            translations[TextId.SelectedSingleItem] = "{0} valgt række";
            translations[TextId.SelectedMultipleItems] = "{0} valgte rækker";
            translations[TextId.NoItemsExist] = "Ingen elementer";

            //Common
            translations[TextId.NewFilter] = "Nyt filter";
            // ExpandAll, CollapseAll, SelectAll and Paste are not set in this table. Unless a
            // loaded XML file supplies them, LocalizedText.Get returns the id itself for them.
            translations[TextId.NewLayout] = "Nyt layout";
            translations[TextId.Values] = "Værdier";

            // These group-statistics captions use the same English words as the English table.
            translations[TextId.None] = "None";
            translations[TextId.Count] = "Count";
            translations[TextId.Sum] = "Sum";
            translations[TextId.Max] = "Max";
            translations[TextId.Min] = "Min";
            translations[TextId.GroupStatistics] = "Group statistics";
            translations[TextId.GroupByColumn] = "Group by this column";

            // Captions for the copy and export commands, each with a variant that includes
            // headers.
            translations[TextId.Copy] = "Kopier";
            translations[TextId.CopyWithHeader] = "Kopier med overskrift";
            translations[TextId.ExportToExcel] = "Eksporter til Excel";
            translations[TextId.ExportToExcelWithHeader] = "Eksporter til Excel med overskrifter";

            // Captions for the statistics over selected cells, with separate counts for all cells
            // and for amount cells.
            translations[TextId.NumberOfSelectedCells] = "Antal markerede celler";
            translations[TextId.NumberOfSelectedAmountCells] = "Antal markerede beløbs-celler";
            translations[TextId.SummationsAmountCells] = "Sum for beløbs-celler";
            translations[TextId.Total] = "I alt";
            translations[TextId.Maximum] = "Maksimum";
            translations[TextId.Minimum] = "Minimum";
            translations[TextId.Average] = "Gennemsnit";

            // The trailing ellipsis is part of the stored text, so it is displayed as written.
            translations[TextId.New] = "Ny...";
            translations[TextId.NewTooltip] = "Nyt tooltip...";

            // This value is the same English text as in the English table, with {0} for the number
            // of selected items.
            translations[TextId.XItemsSelected] = "{0} items selected";

            // The returned dictionary holds only the keys assigned above. Texts for other ids come
            // from the loaded XML, or from the id itself.
            return translations;
        }
    }
}
