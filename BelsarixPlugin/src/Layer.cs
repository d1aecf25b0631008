/*
 * A Bond whose binary write adds nothing and always reports success.
 */
using Vice.Core;
using System.IO;

namespace Belsarix.Plugin
{
  public class Layer : Bond
  {
    public Layer()
      : base()
    {
    }

    public override bool Stream(BinaryWriter writer)
    {
      return true;
    }
  }
}
