/*
 * One lexical unit produced by DateParser's tokenizer: its kind, source text, matched keyword and
 * start offset in the trimmed input.
 */
namespace Galbemex.UI.WPF.Scripting
{
  internal class DateToken
  {
    public DateTokenType TokenType;

    public string Text;

    public DateKeywords Keyword;

    public int pos = 0;

    public int TextLength
    {
      get
      {
        if(!string.IsNullOrEmpty(Text))
        {
          return Text.Length;
        }

        return 0;
      }
    }
  }
}
