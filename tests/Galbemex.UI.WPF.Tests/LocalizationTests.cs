/*
 * Writes a temporary language file named culture_country_module and sets the resource root to a
 * semicolon list whose first folder does not exist. It expects ReadLanguage to find the file in
 * the second folder and read entries nested in groups. Entries lacking an Id or Text are skipped,
 * and null is returned when no file matches.
 */
using System;
using System.IO;
using Galbemex.UI.WPF.Localization;
using Xunit;

namespace Galbemex.UI.WPF.Tests
{
  public class LocalizationTests
  {
    [Fact]
    public void ReadLanguage_ReadsFileFromResourceRoot_AndSkipsIncompleteEntries()
    {
      var dir = Directory.CreateTempSubdirectory().FullName;
      File.WriteAllText(Path.Combine(dir, "sv-SE_Grid.language.xml"),
        "<Language><LanguageText Id=\"Ok\"><Text>OK</Text></LanguageText>" +
        "<Group><LanguageText Id=\"Cancel\"><Text>Avbryt</Text></LanguageText></Group>" +
        "<LanguageText><Text>NoId</Text></LanguageText><LanguageText Id=\"NoText\" /></Language>");
      LanguageConfiguration.ResourceRootString = Path.Combine(dir, "missing") + ";" + dir;

      var texts = TextStore.ReadLanguage("sv", "SE", "Grid");

      Assert.Equal(2, texts.Count);
      Assert.Equal("OK", texts["Ok"]);
      Assert.Equal("Avbryt", texts["Cancel"]);
      Assert.Null(TextStore.ReadLanguage("fi", "FI", "Grid"));
    }
  }
}
