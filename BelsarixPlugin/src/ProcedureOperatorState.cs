/*
 * Holds an operator's layout, note id, comment and per-input metadata, and streams them together
 * as one unit.
 */
namespace Belsarix.Plugin
{
  using System.Drawing;
  using Vice.Core;

  public class ProcedureOperatorState : IStreamable, System.IDisposable
  {
    public PointF Location;
    public SizeF Size;
    public int NoteID;
    public string Comment;
    public IndexedMetadataStore InputMetadata { get; private set; }

    public ProcedureOperatorState()
    {
      this.InputMetadata = new IndexedMetadataStore("InputMetadata", "Input");
    }
    
    public bool Stream(IStream stream)
    {
      // The four fields are streamed in a fixed order and are followed by the metadata block,
      // which is labelled "InputMetadata" with one "Input" block per id.
      stream.Data("Location", ref Location);
      stream.Data("Size", ref Size);
      stream.Data("NoteID", ref NoteID);
      stream.Data("Comment", ref Comment);

      InputMetadata.Stream(stream);

      return true;
    }

    public void Dispose()
    {
    }
  }
}
