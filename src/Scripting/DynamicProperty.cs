/*
 * Immutable pairing of a property name and its type. Both are required: the constructor throws
 * ArgumentNullException naming whichever argument is null, and the two read-only properties return
 * the stored values unchanged.
 */
using System;
using System.Linq.Expressions;
using System.Reflection.Emit;
using Galbemex.UI.WPF.Scripting;

namespace Galbemex.UI.WPF.Scripting
{
  public class DynamicProperty
  {
    private string name;
    private Type type;

    /// <summary>
    /// Initializes new instance of <see cref="DynamicProperty"/> with provided parameters.
    /// </summary>
    /// <param name="name">Identifier name for the property to be built.</param>
    /// <param name="type">Return type for the property to be built.</param>
    public DynamicProperty(string name, Type type)
    {
      if(name == null)
      {
        throw new ArgumentNullException("name");
      }
      if(type == null)
      {
        throw new ArgumentNullException("type");
      }
      this.name = name;
      this.type = type;
    }

    public string Name
    {
      get
      {
        return name;
      }
    }

    public Type Type
    {
      get
      {
        return type;
      }
    }
  }
}
