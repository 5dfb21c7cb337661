namespace Common.Collections
{
  /// <summary>
  /// A chart of cells [start, len] over a sequence of MaxLen items: 0 &lt;= start &lt; MaxLen and
  /// len &lt;= MaxLen - start (a span never runs past the end).
  /// </summary>
  public class TriangularArray<T>
  {
    protected T[][] m_rows;

    public TriangularArray(int maxLen)
    {
      m_rows = new T[maxLen][];
      for (int i = 0; i < maxLen; i++)
        m_rows[i] = new T[maxLen - i + 1];
    }

    public int MaxLen { get { return m_rows.Length; } }

    public T this[int start, int len]
    {
      get { return m_rows[start][len]; }
      set { m_rows[start][len] = value; }
    }
  }
}
