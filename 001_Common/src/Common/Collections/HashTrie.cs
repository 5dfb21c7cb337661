using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Common.IO;

namespace Common.Collections
{
  /// <summary>
  /// A trie over int labels, kept in a hash from (parent, label) to child. Nodes get dense ids 0, 1, 2, ...
  /// in creation order, so callers keep per-node data in plain lists. Root is -1 and Nil (not found) is -2,
  /// which are no node ids; a caller may reserve the low ids for its own use with SetNext.
  /// </summary>
  [Serializable]
  public class HashTrie
  {
    protected Dictionary<long, int> m_children = new Dictionary<long, int>();
    protected List<int> m_parents = new List<int>();
    protected List<int> m_labels = new List<int>();

    public HashTrie() { }

    public HashTrie(HashTrie ht)
    {
      m_children = new Dictionary<long, int>(ht.m_children);
      m_parents = new List<int>(ht.m_parents);
      m_labels = new List<int>(ht.m_labels);
    }

    public int Root { get { return -1; } }

    public int Nil { get { return -2; } }

    /// <summary>One past the greatest node id, i.e. the id the next new node gets.</summary>
    public int Max { get { return m_parents.Count; } }

    public int Parent(int id) { return m_parents[id]; }

    public int Label(int id) { return m_labels[id]; }

    /// <summary>The child of parent under label, or Nil if there is none (also when parent is Nil).</summary>
    public int Walk(int parent, int label)
    {
      int id;
      if (m_children.TryGetValue(Key(parent, label), out id))
        return id;
      return Nil;
    }

    /// <summary>The child of parent under label, created if it does not exist yet.</summary>
    public int Add(int parent, int label)
    {
      int id;
      if (!m_children.TryGetValue(Key(parent, label), out id))
      {
        id = m_parents.Count;
        Append(parent, label);
      }
      return id;
    }

    /// <summary>Reserves the ids below next, so that new nodes get ids from next on.
    /// A reserved id has parent and label Nil.</summary>
    public void SetNext(int next)
    {
      while (m_parents.Count < next)
        Append(Nil, Nil);
    }

    public void Clear()
    {
      m_children.Clear();
      m_parents.Clear();
      m_labels.Clear();
    }

    /// <summary>Writes the node count, then one "parent label" line per node.</summary>
    public void Save(TextWriter tw)
    {
      tw.WriteLine(Max.ToString(CultureInfo.InvariantCulture));
      for (int i = 0; i < Max; i++)
        tw.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1}", m_parents[i], m_labels[i]));
    }

    /// <summary>Reads what Save wrote, and nothing after it.</summary>
    public void Load(TextReader tr)
    {
      Clear();
      int n = int.Parse(tr.ReadLine(), CultureInfo.InvariantCulture);
      for (int i = 0; i < n; i++)
      {
        string[] rgs = tr.ReadLine().Split(' ');
        Append(int.Parse(rgs[0], CultureInfo.InvariantCulture), int.Parse(rgs[1], CultureInfo.InvariantCulture));
      }
    }

    public void SaveBinary(SerializationBuffer sb)
    {
      sb.WriteInt(Max);
      for (int i = 0; i < Max; i++)
      {
        sb.WriteInt(m_parents[i]);
        sb.WriteInt(m_labels[i]);
      }
    }

    public void LoadBinary(SerializationBuffer sb)
    {
      Clear();
      int n = sb.ReadInt();
      for (int i = 0; i < n; i++)
      {
        int parent = sb.ReadInt();
        Append(parent, sb.ReadInt());
      }
    }

    public override string ToString()
    {
      return string.Format("HashTrie with {0} nodes", Max);
    }

    private void Append(int parent, int label)
    {
      if (parent != Nil)
        m_children.Add(Key(parent, label), m_parents.Count);
      m_parents.Add(parent);
      m_labels.Add(label);
    }

    private static long Key(int parent, int label)
    {
      return ((long)parent << 32) | (uint)label;
    }
  }
}
