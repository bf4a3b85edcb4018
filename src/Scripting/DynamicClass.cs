/*
 * Gives derived types a ToString that lists their public instance properties by reflection,
 * formatted as {Name=value, ...} with a comma and space between entries; a null value leaves the
 * text after "=" empty.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Reflection;

namespace Galbemex.UI.WPF.Scripting
{
  public abstract class DynamicClass
  {
    public override string ToString()
    {
      PropertyInfo[] properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
      StringBuilder sb = new StringBuilder();
      sb.Append("{");
      for(int i = 0; i < properties.Length; i++)
      {
        if(i > 0)
        {
          sb.Append(", ");
        }
        sb.Append(properties[i].Name);
        sb.Append("=");
        sb.Append(properties[i].GetValue(this, null));
      }
      sb.Append("}");
      return sb.ToString();
    }
  }
}
