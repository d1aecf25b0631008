/*
 * Stores named DataValue entries grouped by integer id in a two-level dictionary, and reads or
 * writes the whole set through an IStream. The two names given to the constructor label the outer
 * block and each per-id block, so a load only finds data that was written under the same names.
 */
namespace Belsarix.Plugin
{
  using System.Collections.Generic;
  using Vice.Core;

  public class IndexedMetadataStore
  {
    /// <summary>
    /// The outer key is the id and the inner key is the metadata name. Inner dictionaries are
    /// created on first use, and within this class only a load removes them, by clearing
    /// everything.
    /// </summary>
    private Dictionary<int, Dictionary<string, DataValue>> m_Store = new Dictionary<int, Dictionary<string,DataValue>>();
    private string m_StoreName;
    private string m_IDName;

    public IndexedMetadataStore(string store_name, string id_name)
    {
      m_StoreName = store_name;
      m_IDName = id_name;
    }

    public DataValue GetMetadata(int id, string name)
    {
      Dictionary<string, DataValue> node;
      
      DataValue value = null;
      // A missing id and a missing name both return the null set above, so callers cannot tell the
      // two cases apart.
      if (m_Store.TryGetValue(id, out node))
      {
        node.TryGetValue(name, out value);  
      }

      return value;
    }

    public void SetMetadata(int id, string name, object value)
    {
      Dictionary<string, DataValue> node;
      if (!m_Store.TryGetValue(id, out node))
      {
        node = new Dictionary<string,DataValue>();
        m_Store[id] = node;
      }

      DataValue data_value;
      if (!node.TryGetValue(name, out data_value))
      {
        data_value = new DataValue(value);
        node[name] = data_value;
      }
      
      // set the value even if if has just been added... no need to lose time checking for a redundant value
      data_value.SetValue(value);
    }

    public bool Stream(IStream stream)
    {
      if (stream.IsLoading)
      {
        // A load replaces the contents rather than merging them. Old entries are dropped even when
        // the outer block is absent, which leaves the store empty.
        m_Store.Clear();
        if (stream.StartBlock(m_StoreName))
        {
          while (stream.StartBlockNoWrap(m_IDName))
          {
            int id = 0;
            stream.Attribute("id", ref id);

            Dictionary<string, DataValue> node;
            // If the same id appears in two blocks, their Data entries merge into one dictionary,
            // and a later name overwrites an earlier one.
            if (!m_Store.TryGetValue(id, out node))
            {
              node = new Dictionary<string, DataValue>();
              m_Store[id] = node;
            }

            while (stream.StartBlockNoWrap("Data"))
            {
              string name = null;
              stream.Attribute("name", ref name);

              // The value is read even when the name is empty, so the stream moves past it; the
              // value is then discarded.
              DataValue data_value = new DataValue(stream);

              if (!(string.IsNullOrEmpty(name)))
                node[name] = data_value;

              stream.EndBlock();
            }
            stream.EndBlock();
          }
          stream.EndBlock();
        }
      }
      else
      {
        stream.StartBlock(m_StoreName);
        // Entries are written in dictionary enumeration order, one Data block per name inside one
        // block per id.
        foreach (int id in m_Store.Keys)
        {
          stream.StartBlock(m_IDName);
          int id_out = id;
          stream.Attribute("id", ref id_out);
          Dictionary<string, DataValue> node = m_Store[id];
          foreach (string name in node.Keys)
          {
            stream.StartBlock("Data");
            string name_out = name;
            stream.Attribute("name", ref name_out);
            node[name].Serialise(stream);
            stream.EndBlock();
          }
          stream.EndBlock();
        }
        stream.EndBlock();
      }

      return true;
    }
  }
}
