/*
 * Builds the Swedish built-in text table, keyed by TextId constants. LocalizedText merges it in
 * when the language code is "sv". A new dictionary is created on each call, so the caller owns the
 * returned instance.
 */
using System.Collections.Generic;

namespace Galbemex.UI.WPF.Localization
{
    static class SwedishText
    {
        public static SortedDictionary<string, string> GetTranslations()
        {
            var translations = new SortedDictionary<string, string>();

            // Default keeps the English word. A duplicated key anywhere below would overwrite the
            // earlier line instead of throwing.
            translations[TextId.Default] = "Default";
            translations[TextId.Yes] = "Ja";
            translations[TextId.No] = "Nej";
            translations[TextId.Save] = "Spara";
            translations[TextId.Name] = "Namn";
            translations[TextId.All] = "Alla";
            translations[TextId.DeleteQuestion] = "Vill du ta bort?";

            //Filter
            translations[TextId.EqualsId] = "Är lika med";
            // Comparison and date-range captions for filters. Each id also appears in the other
            // language tables.
            translations[TextId.LessThan] = "Mindre än";
            translations[TextId.GreaterThan] = "Större än";
            translations[TextId.Before] = "Före";
            translations[TextId.After] = "Efter";
            translations[TextId.Between] = "Mellan";
            translations[TextId.BeginsWith] = "Börjar med";
            translations[TextId.EndsWith] = "Slutar med";
            translations[TextId.Contains] = "Innehåller";
            translations[TextId.CurrentMonth] = "Nuvarande månad";
            translations[TextId.PreviousMonth] = "Föregående månad";
            translations[TextId.NextMonth] = "Nästa månad";

            //Grid settings
            translations[TextId.GridSettings] = "Tabellinställningar";
            // Captions for the grid settings menu, where layouts are called "tabellvy". Hiding and
            // showing the filter row have separate ids.
            translations[TextId.ColumnLayouts] = "Tabellvyer";
            translations[TextId.AutoAdjustColumns] = "Autojustera kolumner";
            translations[TextId.HideFilterRow] = "Göm filterrad";
            translations[TextId.ShowFilterRow] = "Visa filterrad";

            //Layout
            translations[TextId.StandardLayout] = "Standard tabellvy";
            // Layout management captions, one id per action.
            translations[TextId.UseDefaultLayout] = "Använd som standardvy";
            translations[TextId.DeleteLayout] = "Ta bort vy";
            translations[TextId.SaveCurentLayout] = "Spara nuvarande vy";
            translations[TextId.LayoutAlreadyExists] = "En tabellvy med detta namn finns redan.";

            //Filter
            translations[TextId.ClearAllFilters] = "Töm alla filter";
            // Saved-filter captions. DeleteFilter and ClearFilter hold the same text, "Töm
            // filter".
            translations[TextId.SaveFilter] = "Spara filter";
            translations[TextId.StandardFilter] = "Standardfilter";
            translations[TextId.UseDefaultFilter] = "Använd som standardfilter";
            translations[TextId.DeleteFilter] = "Töm filter";
            translations[TextId.SaveCurentFilter] = "Spara nuvarande filter";
            translations[TextId.FilterAlreadyExists] = "Ett filter med detta namn finns redan.";
            translations[TextId.AdvancedFilteringOptions] = "Avancerade filteralternativ";
            translations[TextId.ClearFilter] = "Töm filter";
            translations[TextId.Filter] = "Filtrera";

            //Grid status bar
            translations[TextId.NoItemsMatchingFilter] = "Inga poster matchar ditt filter";
            // The singular and plural ids carry the same text. {0} and {1} are filled by a later
            // formatting step.
            translations[TextId.DisplaysXofXSingular] = "Visar {0} av totalt {1} poster";
            translations[TextId.DisplaysXofXPlural] = "Visar {0} av totalt {1} poster";
            translations[TextId.SelectedSingleItem] = "{0} markerad rad";
            translations[TextId.SelectedMultipleItems] = "{0} markerade rader";
            translations[TextId.NoItemsExist] = "Inga poster finns";

            //Common
            translations[TextId.NewFilter] = "Nytt filter";
            // ExpandAll and CollapseAll are set here, as they are in the English and Norwegian
            // tables.
            translations[TextId.NewLayout] = "Ny layout";
            translations[TextId.Values] = "Värden";
            translations[TextId.ExpandAll] = "Expandera listan";
            translations[TextId.CollapseAll] = "Komprimera listan";

            // Group-statistics captions, translated instead of left in English.
            translations[TextId.None] = "Ingen";
            translations[TextId.Count] = "Räkna";
            translations[TextId.Sum] = "Summa";
            translations[TextId.Max] = "Max";
            translations[TextId.Min] = "Min";
            translations[TextId.GroupStatistics] = "Gruppstatistik";
            translations[TextId.GroupByColumn] = "Gruppera på kolumn";

            translations[TextId.Copy] = "Kopiera";
            // This is the only built-in table that sets Paste. Under any other language, Paste
            // falls back to XML or to the id itself.
            translations[TextId.Paste] = "Klistra in";
            translations[TextId.CopyWithHeader] = "Kopiera med rubrik";
            translations[TextId.ExportToExcel] = "Export till Excel";
            translations[TextId.ExportToExcelWithHeader] = "Export till Excel med rubrik";

            translations[TextId.NumberOfSelectedCells] = "Antal markerade celler";
            // Maximum and Minimum share the texts "Max" and "Min" with the shorter Max and Min ids
            // above.
            translations[TextId.NumberOfSelectedAmountCells] = "Antal markerade beloppsceller";
            translations[TextId.SummationsAmountCells] = "Summering for beloppsceller";
            translations[TextId.Total] = "Totalt";
            translations[TextId.Maximum] = "Max";
            translations[TextId.Minimum] = "Min";
            translations[TextId.Average] = "Genomsnitt";

            // The ellipsis is stored as part of the text.
            translations[TextId.New] = "Ny...";
            translations[TextId.NewTooltip] = "Nytt tooltip...";
            
            // {0} receives the number of selected items.
            translations[TextId.XItemsSelected] = "{0} poster valda";

            // SelectAll is set here, as it is in the English and Norwegian tables.
            translations[TextId.SelectAll] = "Välj alla";

            // Only the keys set above are returned.
            return translations;
        }
    }
}
