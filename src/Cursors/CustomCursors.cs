/*
 * Lazily loads three selection cursors from .cur files embedded in this assembly. Each is cached
 * in a static field on first access, so later reads return the same Cursor.
 */
using System.Reflection;
using System.Windows.Input;

namespace Galbemex.UI.WPF.Cursors
{
  public static class CustomCursors
  {
    private static Cursor _crossCursor = null;
    public static Cursor Cross
    {
      get
      {
        if (_crossCursor == null)
          _crossCursor = LoadCursor("Galbemex.UI.WPF.Resources.Cursors.CursorSelectCross.cur");
        return _crossCursor;
      }
    }

    private static Cursor _downCursor = null;
    public static Cursor Down
    {
      get
      {
        if (_downCursor == null)
          _downCursor = LoadCursor("Galbemex.UI.WPF.Resources.Cursors.CursorSelectDown.cur");
        return _downCursor;
      }
    }

    private static Cursor _rightCursor = null;
    public static Cursor Right
    {
      get
      {
        if (_rightCursor == null)
          _rightCursor = LoadCursor("Galbemex.UI.WPF.Resources.Cursors.CursorSelectRight.cur");
        return _rightCursor;
      }
    }

    private static Cursor LoadCursor(string cursorFile)
    {
      // Resource names must be the full manifest names, including the default namespace and the
      // folder path.
      return new Cursor(Assembly.GetExecutingAssembly().GetManifestResourceStream(cursorFile));
    }
  }
}
