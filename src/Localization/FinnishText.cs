/*
 * Builds the Finnish built-in text table, keyed by TextId constants. LocalizedText merges it in
 * when the language code is "fi". A new dictionary is created on each call, so callers cannot
 * change what later calls return.
 */
using System.Collections.Generic;

namespace Galbemex.UI.WPF.Localization
{
    static class FinnishText
    {
        public static SortedDictionary<string, string> GetTranslations()
        {
            var translations = new SortedDictionary<string, string>();

            // A repeated key in this list would overwrite the earlier text, because the indexer is
            // used instead of Add.
            translations[TextId.Default] = "Oletus";
            translations[TextId.Yes] = "Kyllä";
            translations[TextId.No] = "Ei";
            translations[TextId.Save] = "Tallenna";
            translations[TextId.Name] = "Nimi";
            translations[TextId.All] = "Kaikki";
            translations[TextId.DeleteQuestion] = "Haluatko poistaa?";

            //Filter
            translations[TextId.EqualsId] = "Yhtä suuri";
            // Values are stored exactly as written, including the trailing space in this value and
            // in EndsWith, GridSettings, ColumnLayouts, SelectedMultipleItems and NewLayout.
            translations[TextId.LessThan] = "Vähemmän kuin ";
            translations[TextId.GreaterThan] = "Suurempi kuin";
            translations[TextId.Before] = "Ennen";
            translations[TextId.After] = "Jälkeen";
            translations[TextId.Between] = "Välillä";
            translations[TextId.BeginsWith] = "Alkaa";
            translations[TextId.EndsWith] = "Loppuu ";
            translations[TextId.Contains] = "Sisältää";
            translations[TextId.CurrentMonth] = "Nykyinen kuukausi";
            translations[TextId.PreviousMonth] = "Edellinen kuukausi";
            translations[TextId.NextMonth] = "Seuraava kuukausi";

            //Grid settings
            translations[TextId.GridSettings] = "Ruudukon asetukset ";
            // Captions for the grid settings menu, with separate ids for showing and hiding the
            // filter row.
            translations[TextId.ColumnLayouts] = "Sarakkeen näkymät ";
            translations[TextId.AutoAdjustColumns] = "Sarakkeiden automaattinen säätö";
            translations[TextId.HideFilterRow] = "Piilota suodatusrivi";
            translations[TextId.ShowFilterRow] = "Näytä suodatusrivi";

            //Layout
            translations[TextId.StandardLayout] = "Oletusnäkymä";
            // Layout management captions, one id per action.
            translations[TextId.UseDefaultLayout] = "Käytä oletusnäkymänä";
            translations[TextId.DeleteLayout] = "Poista näkymä";
            translations[TextId.SaveCurentLayout] = "Tallenna nykyinen näkymä";
            translations[TextId.LayoutAlreadyExists] = "Samanniminen näkymä on jo olemassa";

            //Filter
            translations[TextId.ClearAllFilters] = "Tyhjennä kaikki suodattimet";
            // Saved-filter captions, separate from the operator captions above.
            translations[TextId.SaveFilter] = "Tallenna suodatin";
            translations[TextId.StandardFilter] = "Oletussuodatin";
            translations[TextId.UseDefaultFilter] = "Käytä oletussuodattimena";
            translations[TextId.DeleteFilter] = "Poista suodatin";
            translations[TextId.SaveCurentFilter] = "Tallenna nykyinen suodatin";
            translations[TextId.FilterAlreadyExists] = "Samanniminen suodatin on jo olemassa.";
            translations[TextId.AdvancedFilteringOptions] = "Edistyneet suodatusvaihtoehdot";
            translations[TextId.ClearFilter] = "Tyhjennä suodatin";
            translations[TextId.Filter] = "Suodatin";

            //Grid status bar
            translations[TextId.NoItemsMatchingFilter] = "Ei suodatusta vastaavia tuloksia";
            // The singular and plural ids hold the same text here. The caller's choice between
            // them therefore makes no visible difference in Finnish. {0} and {1} are filled in by
            // a later formatting step.
            translations[TextId.DisplaysXofXSingular] = "Näyttää {0} {1} yksiköstä";
            translations[TextId.DisplaysXofXPlural] = "Näyttää {0} {1} yksiköstä";
            translations[TextId.SelectedSingleItem] = "{0} valittua riviä";
            translations[TextId.SelectedMultipleItems] = "{0} valittuja rivejä ";
            translations[TextId.NoItemsExist] = "Ei nimikkeitä";

            //Common
            translations[TextId.NewFilter] = "Uusi suodatin";
            // ExpandAll, CollapseAll, SelectAll and Paste are not set in this table. They resolve
            // to the id itself unless a loaded XML file supplies them.
            translations[TextId.NewLayout] = "Uusi näkymä ";
            translations[TextId.Values] = "Arvot";

            // These group-statistics captions are the same English words used in the English
            // table.
            translations[TextId.None] = "None";
            translations[TextId.Count] = "Count";
            translations[TextId.Sum] = "Sum";
            translations[TextId.Max] = "Max";
            translations[TextId.Min] = "Min";
            translations[TextId.GroupStatistics] = "Group statistics";
            translations[TextId.GroupByColumn] = "Group by this column";

            // Captions for the copy and export commands, each with a header variant.
            translations[TextId.Copy] = "Kopio";
            translations[TextId.CopyWithHeader] = "Kopioi otsikon kanssa";
            translations[TextId.ExportToExcel] = "Vie Exceliin";
            translations[TextId.ExportToExcelWithHeader] = "Vie Exceliin otsikon kanssa";

            // Captions for the statistics over selected cells, with separate entries for all cells
            // and for amount cells.
            translations[TextId.NumberOfSelectedCells] = "Valittujen solujen määrä";
            translations[TextId.NumberOfSelectedAmountCells] = "Valittujen solujen arvon määrä";
            translations[TextId.SummationsAmountCells] = "Yhteenveto solujen arvon määrästä";
            translations[TextId.Total] = "Summa";
            translations[TextId.Maximum] = "Maksimi";
            translations[TextId.Minimum] = "Minimi";
            translations[TextId.Average] = "Keskiarvo";

            // The ellipsis is stored as part of both texts.
            translations[TextId.New] = "Uusi...";
            translations[TextId.NewTooltip] = "Uusi työkaluvihje...";

            // This value matches the English table's text, with {0} for the count.
            translations[TextId.XItemsSelected] = "{0} items selected";

            // Only the keys set above are present in the result.
            return translations;
        }
    }
}
