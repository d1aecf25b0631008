using System.Collections.Generic;
using System.IO;

using Vice.Core;

namespace Belsarix.Plugin
{
  // Sent by game to signal that one or more graphviz analysis output have been
  // generated. File paths to dot files are included so the editor can generate
  // reports automatically.
  public class MNotifySynthesisAnalysis : StreamedMessage
  {
    public List<string> FilePaths = new List<string>();

    protected override bool Stream(BinaryReader reader)
    {
      if (!base.Stream(reader))
        return false;

      // A zero or negative count reads no paths.
      int num_paths = reader.ReadInt32();
      for (int i = 0; i < num_paths; ++i)
      {
        string path = reader.ReadString();
        FilePaths.Add(path);
      }
      return true;
    }
  }
}
