/*
 * Decodes one synthesis job's statistics message and turns the raw counts into view models for
 * display. Stream reads a fixed field order: job ID, type ID list, timing, data frames, geometry
 * counts and per-type counters. From these it derives capacity, count and byte figures for each
 * data kind, each geometry kind and the storage totals. Nested StatViewModel holds a capacity, a
 * count and an item size and formats them. DataFrame and SynthesisCounters are plain readers whose
 * property names the reflection-based StatViewModel constructors look up by string.
 * GraphicsSynthesizer reads JobID, TypeIDs and Duration from this message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections.ObjectModel;
using System.Windows.Media;

using Vice.Core;

namespace Belsarix.Plugin
{
  public class MSynthesisStats : StreamedMessage
  {
    // Persisted
    public int JobID { get; private set; }
    /// <summary>
    /// Filled by Stream in wire order; empty until a message has been read.
    /// </summary>
    public List<int> TypeIDs { get; private set; }
    public string TypeIDsDesc {
      // Each ID as eight uppercase hex digits, comma separated: 255 and 4096 give "000000FF,
      // 00001000".
      get { return string.Join(", ", TypeIDs.ConvertAll(i => i.ToString("X8"))); }
    }
    public bool Success { get; private set; }
    public int SynthesisDepth { get; private set; }
    public int StackDepth { get; private set; }
    /// <summary>
    /// N0 adds group separators for the current culture: 12345 becomes "12,345" under an English
    /// culture.
    /// </summary>
    public string StackDepthDesc { get { return string.Format("{0:N0}", StackDepth); } }
    public float Duration { get; private set; }
    public string DurationDesc { get { return string.Format("{0:F3}", Duration); } }
    public long Cycles { get; private set; }
    /// <summary>
    /// Cycles divided by one billion, shown with two decimals: 2,500,000,000 becomes "2.50".
    /// </summary>
    public string CyclesDesc { get { return string.Format("{0:F2}", ((float)Cycles) / 1.0e9f); } }
    public int Materials { get; private set; }
    public int Passes { get; private set; }
    public int Closures { get; private set; }
    // Capacity bound on allocated data. This is the maximum allowed at any time during evaluation.
    private DataFrame DataCapacity { get; set; }
    // Count of allocated data. This is the precise amount allocated at the end of an evaluation.
    private DataFrame DataCount { get; set; }
    private int SynthesisExactStorage { get; set; }
    private int VertexCapacity { get; set; }
    private int VertexCount { get; set; }
    private int VertexDataSize { get; set; }
    private int TriangleCapacity { get; set; }
    private int TriangleCount { get; set; }
    private int TriangleDataSize { get; set; }
    private int LineCapacity { get; set; }
    private int LineCount { get; set; }
    private int LineDataSize { get; set; }
    private int ModellingExactStorage { get; set; }
    /// <summary>
    /// Per-type counts and item sizes; the capacity for these types is taken from the general pool
    /// instead.
    /// </summary>
    private SynthesisCounters AllocatedDataCounts { get; set; }


    // Processed
    public StatViewModel DataGeneral { get; private set; }
    public StatViewModel DataInt { get; private set; }
    public StatViewModel DataFloat { get; private set; }
    public StatViewModel DataBool { get; private set; }
    public StatViewModel DataBColour { get; private set; }
    public StatViewModel DataFColour { get; private set; }
    public StatViewModel DataVector2 { get; private set; }
    public StatViewModel DataVector3 { get; private set; }
    public StatViewModel DataMatrix { get; private set; }
    public StatViewModel SynthesisParameter { get; private set; }
    public StatViewModel DataString { get; private set; }
    public StatViewModel DataList { get; private set; }
    public StatViewModel DataListItems { get; private set; }
    public StatViewModel DataMessage { get; private set; }
    public StatViewModel ModellingSegment { get; private set; }
    public StatViewModel ModellingFrame { get; private set; }
    /// <summary>
    /// Ordered list of the per-type rows; each row's position sets its colour.
    /// </summary>
    public ObservableCollection<StatViewModel> DataStats { get; private set; }
    public StatViewModel ModellingVertex { get; private set; }
    public StatViewModel ModellingTriangle { get; private set; }
    public StatViewModel ModellingLine { get; private set; }

    public StatViewModel DataBytes { get; private set; }
    public StatViewModel SynthesisBytes { get; private set; }
    public StatViewModel ModellingBytes { get; private set; }
    public StatViewModel ControlBytes { get; private set; }
    public StatViewModel GeometryBytes { get; private set; }
    public StatViewModel TotalBytes { get; private set; }

    /// <summary>
    /// Item count times per-item size; for example, 100 vertices at 32 bytes give 3200.
    /// </summary>
    private int VertexCapacityBytes { get { return VertexCapacity * VertexDataSize; } }
    private int VertexCountBytes { get { return VertexCount * VertexDataSize; } }
    private int TriangleCapacityBytes { get { return TriangleCapacity * TriangleDataSize; } }
    private int TriangleCountBytes { get { return TriangleCount * TriangleDataSize; } }
    private int LineCapacityBytes { get { return LineCapacity * LineDataSize; } }
    private int LineCountBytes { get { return LineCount * LineDataSize; } }
    /// <summary>
    /// Sum across vertices, triangles and lines; the capacity form feeds GeometryBytes and
    /// TotalBytes.
    /// </summary>
    private int GeometryCapacityBytes { get { return VertexCapacityBytes + TriangleCapacityBytes + LineCapacityBytes; } }
    private int GeometryCountBytes { get { return VertexCountBytes + TriangleCountBytes + LineCountBytes; } }

    public MSynthesisStats()
      : base()
    {
      TypeIDs = new List<int>();
      DataCapacity = new DataFrame();
      DataCount = new DataFrame();
      AllocatedDataCounts = new SynthesisCounters();
      DataStats = new ObservableCollection<StatViewModel>();
    }

    /// <summary>
    /// The field order must match the sender exactly, since each read advances the stream. Base
    /// fields are read first, and a false from the base stops decoding before any field of this
    /// class is read.
    /// </summary>
    protected override bool Stream(BinaryReader reader)
    {
      if (!base.Stream(reader))
        return false;

      JobID = reader.ReadInt32();
      {
        // Count-prefixed list: an Int32 count followed by that many Int32 IDs; a count of zero
        // reads nothing more.
        int num_types = reader.ReadInt32();
        for (int i = 0; i < num_types; ++i)
        {
          int type_id = reader.ReadInt32();
          TypeIDs.Add(type_id);
        }
      }
      Success = reader.ReadBoolean();
      SynthesisDepth = reader.ReadInt32();
      StackDepth = reader.ReadInt32();
      Duration = reader.ReadSingle();
      Cycles = reader.ReadInt64();
      Materials = reader.ReadInt32();
      Passes = reader.ReadInt32();
      Closures = reader.ReadInt32();
      // Both frames carry their item sizes, which DataFrame.Bytes and general_capacity_bytes
      // depend on.
      DataCapacity.Stream(reader, with_sizes: true);
      DataCount.Stream(reader, with_sizes: true);
      SynthesisExactStorage = reader.ReadInt32();
      VertexCapacity = reader.ReadInt32();
      VertexCount = reader.ReadInt32();
      VertexDataSize = reader.ReadInt32();
      TriangleCapacity = reader.ReadInt32();
      TriangleCount = reader.ReadInt32();
      TriangleDataSize = reader.ReadInt32();
      LineCapacity = reader.ReadInt32();
      LineCount = reader.ReadInt32();
      LineDataSize = reader.ReadInt32();
      ModellingExactStorage = reader.ReadInt32();
      AllocatedDataCounts.Stream(reader, with_sizes: true);

      // --- Initialize view-models ---
      // Compute total size of DataGeneral's elements, needed for other element types
      int general_capacity_bytes = DataCapacity.General * DataCapacity.SizeOfGeneral;
      // The General and Message rows read capacity and count from separate frames, and item size
      // from the count frame.
      DataGeneral = new StatViewModel("General", DataCapacity, DataCount);
      DataMessage = new StatViewModel("Message", DataCapacity, DataCount);
      // Initialize main data types ...
      DataInt = new StatViewModel("Int", AllocatedDataCounts, general_capacity_bytes);
      DataFloat = new StatViewModel("Float", AllocatedDataCounts, general_capacity_bytes);
      DataBool = new StatViewModel("Bool", AllocatedDataCounts, general_capacity_bytes);
      DataBColour = new StatViewModel("BColour", AllocatedDataCounts, general_capacity_bytes);
      DataFColour = new StatViewModel("FColour", AllocatedDataCounts, general_capacity_bytes);
      DataVector2 = new StatViewModel("Vector2", AllocatedDataCounts, general_capacity_bytes);
      DataVector3 = new StatViewModel("Vector3", AllocatedDataCounts, general_capacity_bytes);
      DataMatrix = new StatViewModel("Matrix", AllocatedDataCounts, general_capacity_bytes);
      DataString = new StatViewModel("String", AllocatedDataCounts, general_capacity_bytes);
      DataList = new StatViewModel("List", AllocatedDataCounts, general_capacity_bytes);
      DataListItems = new StatViewModel("ListItems", AllocatedDataCounts, general_capacity_bytes);

      SynthesisParameter = new StatViewModel("Parameter", AllocatedDataCounts, general_capacity_bytes);

      ModellingSegment = new StatViewModel("Segment", AllocatedDataCounts, general_capacity_bytes);
      ModellingFrame = new StatViewModel("Frame", AllocatedDataCounts, general_capacity_bytes);

      DataStats.Add(DataInt);
      DataStats.Add(DataFloat);
      DataStats.Add(DataBool);
      DataStats.Add(DataBColour);
      DataStats.Add(DataFColour);
      DataStats.Add(DataVector2);
      DataStats.Add(DataVector3);
      DataStats.Add(DataMatrix);
      DataStats.Add(DataString);
      DataStats.Add(DataList);
      DataStats.Add(DataListItems);
      // DataMessage is this same thing but with a higher capacity, so is not added directly.
      // It is included under the DataGeneral header, each message allocated also allocates a
      // corresponding data item.
      DataStats.Add(ModellingSegment);
      DataStats.Add(ModellingFrame);
      DataStats.Add(SynthesisParameter);

      // Spreads colours evenly by position: with 14 rows, row 7 sits at 0.5 of the hue cycle.
      for (int i = 0; i < DataStats.Count; ++i)
        { DataStats[i].SetColour(i, DataStats.Count); }

      // Initialize modelling element counters ...
      ModellingVertex = new StatViewModel(VertexCapacity, VertexCount, VertexDataSize);
      ModellingTriangle = new StatViewModel(TriangleCapacity, TriangleCount, TriangleDataSize);
      ModellingLine = new StatViewModel(LineCapacity, LineCount, LineDataSize);

      // Max bytes ...
      DataBytes = new StatViewModel(DataCapacity.Bytes, DataCount.Bytes, 1);
      // Exact storage has no separate bound, so capacity equals count and the row reads 100
      // percent whenever it is non-zero.
      SynthesisBytes = new StatViewModel(SynthesisExactStorage, SynthesisExactStorage, 1);
      ModellingBytes = new StatViewModel(ModellingExactStorage, ModellingExactStorage, 1);
      int sc = DataCapacity.Bytes + SynthesisExactStorage + ModellingExactStorage;
      int sn = DataCount.Bytes + SynthesisExactStorage + ModellingExactStorage;
      // Control bytes are the DataBytes totals plus synthesis and modelling exact storage.
      ControlBytes = new StatViewModel(sc, sn, 1);
      GeometryBytes = new StatViewModel(GeometryCapacityBytes, GeometryCountBytes, 1);
      // For example, 2240 data bytes, 500 synthesis bytes and 300 modelling bytes give a control
      // capacity of 3040; adding 3800 geometry bytes gives 6840 in total.
      TotalBytes = new StatViewModel(sc + GeometryCapacityBytes, sn + GeometryCountBytes, 1);

      return true;
    }

    /// <summary>
    /// One display row: a capacity and a count in items plus an item size, with byte, ratio and
    /// formatted views computed on each read.
    /// </summary>
    public class StatViewModel
    {
      public string TypeName { get; private set; }
      private int m_Capacity;
      public int Capacity { get { return m_Capacity; } }
      private int m_Count;
      public int Count { get { return m_Count; } }
      private int m_ItemSize;
      public int ItemSize { get { return m_ItemSize; } }
      public int CapacityBytes { get { return m_Capacity * m_ItemSize; } }
      public int CountBytes { get { return m_Count * m_ItemSize; } }
      public float Percentage { get { return 100.0f * Proportion; } }
      public float Proportion {
        // Divides count by capacity as floats, so a zero capacity gives infinity or NaN instead of
        // an exception.
        get { return (float)m_Count / (float)m_Capacity; }
      }
      public string CapacityDesc { get { return string.Format("{0:N0}", Capacity); } }
      public string CountDesc { get { return string.Format("{0:N0}", Count); } }
      public string CapacityBytesDesc { get { return string.Format("{0:N0}", CapacityBytes); } }
      public string CountBytesDesc { get { return string.Format("{0:N0}", CountBytes); } }
      public string PercentageDesc
      {
        get
        {
          // Uses fewer decimals as the value grows: 0.5 gives "0.500%", 5 gives "5.00%", 50 gives
          // "50.0%" and 150 gives "150%".
          if (Percentage < 1.0f)
            return string.Format("{0:F3}%", Percentage);
          if (Percentage < 10.0f)
            return string.Format("{0:F2}%", Percentage);
          if (Percentage < 100.0f)
            return string.Format("{0:F1}%", Percentage);
          else
            return string.Format("{0:F0}%", Percentage);
        }
      }
      public Color Colour { get; private set; }
      public Brush Brush { get; private set; }

      /// <summary>
      /// Reads prop and "SizeOf" plus prop by name through reflection. Each must be a public int
      /// property, or GetProperty returns null and the call fails. Capacity comes from cap_obj;
      /// count and size come from cnt_obj.
      /// </summary>
      public StatViewModel(string prop, object cap_obj, object cnt_obj)
      {
        m_Capacity = (int)cap_obj.GetType().GetProperty(prop).GetValue(cap_obj, null);
        m_Count = (int)cnt_obj.GetType().GetProperty(prop).GetValue(cnt_obj, null);
        m_ItemSize = (int)cnt_obj.GetType().GetProperty("SizeOf" + prop).GetValue(cnt_obj, null);
        TypeName = prop;
      }
      // Variation - given capacity in bytes
      public StatViewModel(string prop, object cnt_obj, int capacity_bytes)
      {
        m_Count = (int)cnt_obj.GetType().GetProperty(prop).GetValue(cnt_obj, null);
        m_ItemSize = (int)cnt_obj.GetType().GetProperty("SizeOf" + prop).GetValue(cnt_obj, null);
        // Integer division rounds down: 16000 bytes at 12 bytes per item gives 1333.
        m_Capacity = capacity_bytes / m_ItemSize;
        TypeName = prop;
      }
      // Variation 2 - given separate capacity and counts
      public StatViewModel(int capacity, int count, int itemsize)
      {
        m_Capacity = capacity;
        m_Count = count;
        m_ItemSize = itemsize;
        TypeName = "";
      }
      // Generates colours automatically based on a position out of 1.0.
      private float GetColourChannel(float hue, int c)
      {
        // Offsets the three channels by a third of a cycle each and maps cosine from [-1, 1] onto
        // [0, 1]. At hue 0, red is 1.0 and green and blue are 0.25.
        float a = ((float)c) / 3.0f;
        float d = (float)Math.Cos((hue + a) * Math.PI * 2.0) * 0.5f + 0.5f;
        float L = 0.0f;
        float U = 1.0f;
        // L and U bound the output range; with 0 and 1, the value passes through unchanged.
        return L + (U-L) * d;
      }

      public void SetColour(int index, int max)
      {
        float colPos = (float)index / (float)max;
        // FromScRgb takes alpha, then linear red, green and blue in the range 0 to 1; alpha 1.0 is
        // fully opaque.
        Colour = Color.FromScRgb(1.0f, GetColourChannel(colPos, 0), GetColourChannel(colPos, 1), GetColourChannel(colPos, 2));
        Brush = new SolidColorBrush(Colour);
      }
    }

    /// <summary>
    /// Counts for general and message data, with optional per-item sizes that stay 0 when they are
    /// not streamed.
    /// </summary>
    public class DataFrame
    {
      public int General { get; private set; }
      public int Message { get; private set; }
      public int SizeOfGeneral { get; private set; }
      public int SizeOfMessage { get; private set; }
      internal bool Stream(BinaryReader reader, bool with_sizes = false)
      {
        General = reader.ReadInt32();
        Message = reader.ReadInt32();
        if (with_sizes) {
          SizeOfGeneral = reader.ReadInt32();
          SizeOfMessage = reader.ReadInt32();
        }
        return true;
      }
      /// <summary>
      /// For example, 100 general items at 16 bytes plus 10 messages at 64 bytes give 2240.
      /// </summary>
      internal int Bytes { get { return (General * SizeOfGeneral) + (Message * SizeOfMessage); } }
    }
    /// <summary>
    /// Per-type counts followed by matching SizeOf sizes. The property names are the strings
    /// StatViewModel looks up, so renaming one breaks that lookup.
    /// </summary>
    public class SynthesisCounters
    {
      public int Int { get; private set; }
      public int Float { get; private set; }
      public int Bool { get; private set; }
      public int BColour { get; private set; }
      public int FColour { get; private set; }
      public int Vector2 { get; private set; }
      public int Vector3 { get; private set; }
      public int Matrix { get; private set; }
      public int String { get; private set; }
      public int List { get; private set; }
      public int ListItems { get; private set; }
      public int Parameter { get; private set; }
      public int Message { get; private set; }
      public int Segment { get; private set; }
      public int Frame { get; private set; }
      public int SizeOfInt { get; private set; }
      public int SizeOfFloat { get; private set; }
      public int SizeOfBool { get; private set; }
      public int SizeOfBColour { get; private set; }
      public int SizeOfFColour { get; private set; }
      public int SizeOfVector2 { get; private set; }
      public int SizeOfVector3 { get; private set; }
      public int SizeOfMatrix { get; private set; }
      public int SizeOfString { get; private set; }
      public int SizeOfList { get; private set; }
      public int SizeOfListItems { get; private set; }
      public int SizeOfParameter { get; private set; }
      public int SizeOfMessage { get; private set; }
      public int SizeOfSegment { get; private set; }
      public int SizeOfFrame { get; private set; }

      /// <summary>
      /// All counts are read before any size, in the same type order; sizes are read only when
      /// with_sizes is true.
      /// </summary>
      internal bool Stream(BinaryReader reader, bool with_sizes = false)
      {
        Int = reader.ReadInt32();
        Float = reader.ReadInt32();
        Bool = reader.ReadInt32();
        BColour = reader.ReadInt32();
        FColour = reader.ReadInt32();
        Vector2 = reader.ReadInt32();
        Vector3 = reader.ReadInt32();
        Matrix = reader.ReadInt32();
        String = reader.ReadInt32();
        List = reader.ReadInt32();
        ListItems = reader.ReadInt32();
        Parameter = reader.ReadInt32();
        Message = reader.ReadInt32();
        Segment = reader.ReadInt32();
        Frame = reader.ReadInt32();
        if (with_sizes)
        {
          SizeOfInt = reader.ReadInt32();
          SizeOfFloat = reader.ReadInt32();
          SizeOfBool = reader.ReadInt32();
          SizeOfBColour = reader.ReadInt32();
          SizeOfFColour = reader.ReadInt32();
          SizeOfVector2 = reader.ReadInt32();
          SizeOfVector3 = reader.ReadInt32();
          SizeOfMatrix = reader.ReadInt32();
          SizeOfString = reader.ReadInt32();
          SizeOfList = reader.ReadInt32();
          SizeOfListItems = reader.ReadInt32();
          SizeOfParameter = reader.ReadInt32();
          SizeOfMessage = reader.ReadInt32();
          SizeOfSegment = reader.ReadInt32();
          SizeOfFrame = reader.ReadInt32();
        }
        return true;
      }
    }
  }
}
