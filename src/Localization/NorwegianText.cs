/*
 * Builds the Norwegian built-in text table, keyed by TextId constants. LocalizedText selects it
 * for the language codes "nn", "no" and "nb" alike, so all three share these texts. A new
 * dictionary is created on each call.
 */
using System.Collections.Generic;

namespace Galbemex.UI.WPF.Localization
{
    static class NorwegianText
    {
        public static SortedDictionary<string, string> GetTranslations()
        {
            var translations = new SortedDictionary<string, string>();

            // Indexer assignment means a duplicated key would keep the last value instead of
            // throwing. The trailing space after "Ja" is part of the stored value.
            translations[TextId.Default] = "Standard";
            translations[TextId.Yes] = "Ja ";
            translations[TextId.No] = "Nei";
            translations[TextId.Save] = "Lagre";
            translations[TextId.Name] = "Navn";
            translations[TextId.All] = "Alle";
            translations[TextId.DeleteQuestion] = "Ønsker du å slette?";

            //Filter
            translations[TextId.EqualsId] = "Lik";
            // Operator and date-range captions for the filter row. Each id here must match the ids
            // the other tables set.
            translations[TextId.LessThan] = "Mindre enn";
            translations[TextId.GreaterThan] = "Større enn";
            translations[TextId.Before] = "Før";
            translations[TextId.After] = "Etter";
            translations[TextId.Between] = "Mellom";
            translations[TextId.BeginsWith] = "Starter med";
            translations[TextId.EndsWith] = "Slutter med";
            translations[TextId.Contains] = "Inneholder";
            translations[TextId.CurrentMonth] = "Inneværende måned";
            translations[TextId.PreviousMonth] = "Forrige måned";
            translations[TextId.NextMonth] = "Neste måned";

            //Grid settings
            translations[TextId.GridSettings] = "Grid instillinger";
            // Captions for the grid settings menu, with separate ids for hiding and showing the
            // filter row.
            translations[TextId.ColumnLayouts] = "Kolonne layout";
            translations[TextId.AutoAdjustColumns] = "Autojuster kolonner";
            translations[TextId.HideFilterRow] = "Skjul filter rad";
            translations[TextId.ShowFilterRow] = "Vis filter rad";

            //Layout
            translations[TextId.StandardLayout] = "Standard layout";
            // Layout management captions. LayoutAlreadyExists is a full sentence intended for a
            // message.
            translations[TextId.UseDefaultLayout] = "Bruk som standard layout";
            translations[TextId.DeleteLayout] = "Slett layout";
            translations[TextId.SaveCurentLayout] = "Lagre aktiv layout";
            translations[TextId.LayoutAlreadyExists] = "En layout med same navn finnes fra før.";

            //Filter
            translations[TextId.ClearAllFilters] = "Slett alle filter";
            // Saved-filter captions. ClearAllFilters, DeleteFilter and ClearFilter all start with
            // "Slett", and DeleteFilter and ClearFilter hold the same text.
            translations[TextId.SaveFilter] = "Lagre filter";
            translations[TextId.StandardFilter] = "Standard filter";
            translations[TextId.UseDefaultFilter] = "Bruk som standard filter";
            translations[TextId.DeleteFilter] = "Slett filter";
            translations[TextId.SaveCurentFilter] = "Lagre aktivt filter";
            translations[TextId.FilterAlreadyExists] = "Et filter med same navn finnes fra før.";
            translations[TextId.AdvancedFilteringOptions] = "Avanserte filter instillinger";
            translations[TextId.ClearFilter] = "Slett filter";
            translations[TextId.Filter] = "Filter";

            //Grid status bar
            translations[TextId.NoItemsMatchingFilter] = "Filter ga ingen treff";
            // Both plural forms carry identical text, so the singular/plural choice does not
            // change the result. {0} and {1} are left for a later formatting step.
            translations[TextId.DisplaysXofXSingular] = "Viser {0} av totalt {1} treff";
            translations[TextId.DisplaysXofXPlural] = "Viser {0} av totalt {1} treff";
            translations[TextId.SelectedSingleItem] = "{0} markert rad";
            translations[TextId.SelectedMultipleItems] = "{0} markerte rader";
            translations[TextId.NoItemsExist] = "Ingen treff";

            //Common
            translations[TextId.NewFilter] = "Nytt filter";
            // Unlike the Danish and Finnish tables, this one sets ExpandAll and CollapseAll.
            translations[TextId.NewLayout] = "Ny layout";
            translations[TextId.Values] = "Verdier";
            translations[TextId.ExpandAll] = "Utvide liste";
            translations[TextId.CollapseAll] = "Komprimere liste";

            // The group-statistics captions here are translated, whereas the Danish and Finnish
            // tables keep the English words.
            translations[TextId.None] = "Ingen";
            translations[TextId.Count] = "Telle";
            translations[TextId.Sum] = "Sum";
            translations[TextId.Max] = "Maks";
            translations[TextId.Min] = "Min";
            translations[TextId.GroupStatistics] = "Gruppestatistikk";
            translations[TextId.GroupByColumn] = "Gruppere etter kolonne";

            // Paste is not set here. Under Norwegian it resolves to the id unless a loaded XML
            // file supplies it.
            translations[TextId.Copy] = "Kopier";
            translations[TextId.CopyWithHeader] = "Kopier med header";
            translations[TextId.ExportToExcel] = "Eksport til Excel";
            translations[TextId.ExportToExcelWithHeader] = "Eksport til Excel med header";

            // Captions for the statistics over selected cells, with separate entries for all cells
            // and for amount cells.
            translations[TextId.NumberOfSelectedCells] = "Antall valgte celler";
            translations[TextId.NumberOfSelectedAmountCells] = "Antall valgte beløp celler";
            translations[TextId.SummationsAmountCells] = "Summering av beløp celler";
            translations[TextId.Total] = "Totalt";
            translations[TextId.Maximum] = "Maksimal";
            translations[TextId.Minimum] = "Minimum";
            translations[TextId.Average] = "Gjennomsnitt";

            // The ellipsis is stored as part of the text.
            translations[TextId.New] = "Ny...";
            translations[TextId.NewTooltip] = "Nytt verktøytips...";

            // {0} receives the number of selected elements.
            translations[TextId.XItemsSelected] = "{0} elementer valgt";

            // SelectAll is set here, as it is in the English and Swedish tables.
            translations[TextId.SelectAll] = "Velg alle";

            // Only the keys assigned above are returned.
            return translations;
        }
    }
}
