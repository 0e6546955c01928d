/*
 * Holds a string array and an enum and turns them into text and back through the base class
 * helpers. Store writes the keys "en" and "array", and Restore reads those same keys back.
 */
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model.Config;

namespace EvveVex.SmartDeployment.Templates.Test
{
  public enum SimpleEnum
  {
    One,
    Two,
    Threee
  }

  public class SimpleConfiguration : CloneableConfiguration<SimpleConfiguration>
  {

    // String Array
    public string[] array = {"Hello", "Goodbye"};

    // Enum1
    public SimpleEnum en = SimpleEnum.One;

    public override bool Restore(string name, string value)
    {
      switch (name)
      {
        case "en":
          en = RestoreEnum<SimpleEnum>(value);
          break;
        case "array":
          array = RestoreStringArray(value);
          break;
        // Any other name returns false and leaves both fields unchanged, so the caller can tell
        // that the key was not handled.
        default:
          return false;
      }

      return true;
    }

    public override void Store(StringBuilder storage)
    {
      StoreValue(storage, "en", en);
      StoreStringArray(storage, "array", array);
    }
  }
}
