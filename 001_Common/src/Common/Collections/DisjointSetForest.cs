namespace Common.Collections
{
  /// <summary>
  /// Union-find over the elements 0..n-1, with path compression and union by rank.
  /// </summary>
  public class DisjointSetForest
  {
    private int[] m_parent;
    private int[] m_rank;

    public DisjointSetForest(int n)
    {
      m_parent = new int[n];
      m_rank = new int[n];
      for (int i = 0; i < n; i++)
        m_parent[i] = i;
    }

    /// <summary>The representative of the set that holds i.</summary>
    public int Find(int i)
    {
      while (m_parent[i] != i)
      {
        m_parent[i] = m_parent[m_parent[i]];
        i = m_parent[i];
      }
      return i;
    }

    /// <summary>Joins the sets of i and j; false when they were already one set.</summary>
    public bool Union(int i, int j)
    {
      int ri = Find(i);
      int rj = Find(j);
      if (ri == rj)
        return false;
      if (m_rank[ri] < m_rank[rj])
      {
        int t = ri; ri = rj; rj = t;
      }
      m_parent[rj] = ri;
      if (m_rank[ri] == m_rank[rj])
        m_rank[ri]++;
      return true;
    }
  }
}
