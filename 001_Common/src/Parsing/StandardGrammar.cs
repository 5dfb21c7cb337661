using System;
using System.Collections.Generic;
using Common.Utils;

namespace Common.Parsing
{
  public class StandardGrammar : IBinaryGrammar
  {
    /// <summary>
    /// Label of the grammar's start symbol, fixed at construction.
    /// </summary>
    protected int m_iTopSymbol;
    protected int m_iFittedSymbol;
    /// <summary>
    /// One more than the largest nonterminal label seen so far. It starts at max(top, fitted) + 1
    /// and only grows as productions are added. It sizes the per-label lists and the visited array
    /// in cycle checking.
    /// </summary>
    protected int m_iMaxNonterm;
    protected int m_iMaxStaticProd;
    /// <summary>
    /// Set only by FinishGrammar, from MaxNonterm at that moment.
    /// </summary>
    protected double m_dFittedWeight;
    /// <summary>
    /// Preterminal productions grouped by child terminal index. Each group is re-sorted on every
    /// add, so it is usable without FinishGrammar.
    /// </summary>
    protected List<List<Production>> m_llPreterms;
    /// <summary>
    /// Unary productions grouped by child label, while the grammar is being built.
    /// </summary>
    protected List<List<Production>> m_llUnaries;
    /// <summary>
    /// Unary productions grouped by parent label.
    /// </summary>
    protected List<List<Production>> m_llUnariesP;
    /// <summary>
    /// Binary productions grouped by left child label; the R list below groups them by right child
    /// label.
    /// </summary>
    protected List<List<Production>> m_llBinariesL;
    protected List<List<Production>> m_llBinariesR;

    /// <summary>
    /// Sorted array snapshots of the four lists above, built by FinishGrammar. The unary and binary
    /// lookups read only these, so they are null until FinishGrammar runs.
    /// </summary>
    protected List<Production[]> m_lrgUnaries;
    protected List<Production[]> m_lrgUnariesP;
    protected List<Production[]> m_lrgBinariesL;
    protected List<Production[]> m_lrgBinariesR;
    /// <summary>
    /// Productions indexed by ProductionID, with null in slots whose ID was never added.
    /// </summary>
    protected List<Production> m_lProds;

    protected Text.Vocab m_vocab;


    public StandardGrammar()
    {
    }

    public StandardGrammar(Text.Vocab v, int iTopSymbol)
    {
      m_vocab = v;
      Init(iTopSymbol);
    }

    protected void Init(int iTopSymbol)
    {
      m_iFittedSymbol = m_vocab["__FITTED"];
      m_iTopSymbol = iTopSymbol;
      // The +1 makes MaxNonterm a count, so both the top and fitted labels are valid indexes.
      m_iMaxNonterm = Math.Max(iTopSymbol, m_iFittedSymbol) + 1;
      m_llPreterms = new List<List<Production>>();
      m_llUnaries = new List<List<Production>>();
      m_llUnariesP = new List<List<Production>>();
      m_llBinariesL = new List<List<Production>>();
      m_llBinariesR = new List<List<Production>>();
      m_lProds = new List<Production>();
    }

    /// <summary>
    /// Call this once, after all productions are added and before any unary or binary lookup or
    /// CheckForCycles. Productions added later do not appear in the snapshot arrays.
    /// </summary>
    public void FinishGrammar()
    {
      m_lrgUnaries = new List<Production[]>(m_llUnaries.Count);
      foreach (List<Production> l in m_llUnaries)
      {
        l.Sort();
        m_lrgUnaries.Add(l.ToArray());
      }

      m_lrgUnariesP = new List<Production[]>(m_llUnariesP.Count);
      foreach (List<Production> l in m_llUnariesP)
      {
        l.Sort();
        m_lrgUnariesP.Add(l.ToArray());
      }

      m_lrgBinariesL = new List<Production[]>(m_llBinariesL.Count);
      foreach (List<Production> l in m_llBinariesL)
      {
        l.Sort();
        m_lrgBinariesL.Add(l.ToArray());
      }

      m_lrgBinariesR = new List<Production[]>(m_llBinariesR.Count);
      foreach (List<Production> l in m_llBinariesR)
      {
        l.Sort();
        m_lrgBinariesR.Add(l.ToArray());
      }

      // For example, with MaxNonterm = 9 this is -(ln 9 + ln 10) ≈ -4.50.
      m_dFittedWeight = -1 * (Math.Log(MaxNonterm) + Math.Log(MaxNonterm + 1));
    }

    /**
     * This function outputs a warning message when it finds cycles.
     */
    public void CheckForCycles()
    {
      Stack<int> vvNT = new Stack<int>();
      bool[] vvbVisited = new bool[m_iMaxNonterm];
      for (int iCurrent = 0; iCurrent < m_iMaxNonterm; ++iCurrent)
      {
        // Labels whose vocab string starts with "<" are not used as starting points.
        if (!m_vocab[iCurrent].StartsWith("<"))
        {
          CheckForCycles(iCurrent, vvNT, vvbVisited, 0);
        }
      }
    }

    /// <summary>
    /// Depth-first walk upward through unary productions (child to parent), adding each
    /// production's Weight to score. siVisited holds the current path and riVisited marks its
    /// members. Both are undone on return, so a label can be revisited along other paths.
    /// </summary>
    protected void CheckForCycles(int iCurrentNT, Stack<int> siVisited, bool[] riVisited, double score)
    {
      if (riVisited[iCurrentNT])
      {
        // Stack.ToArray lists the top first, so the last element is the first label pushed. Only
        // cycles that return to the starting label are reported, and only while the summed weight
        // stays above -20.
        if ((iCurrentNT == siVisited.ToArray()[siVisited.Count - 1] && score > -20.0))
        {
          System.Text.StringBuilder sb = new System.Text.StringBuilder();
          sb.AppendFormat("Cycle ({0:F2})", score);
          // Building a stack from a stack reverses the order, so the path prints from the starting
          // label outward.
          foreach (int i in new Stack<int>(siVisited))
          {
            sb.Append(" " + m_vocab[i]);
          }
          sb.Append(" " + m_vocab[iCurrentNT]);
          Logger.WriteLine(sb.ToString());
        }
      }
      else
      {
        siVisited.Push(iCurrentNT);
        riVisited[iCurrentNT] = true;
        foreach (Production p in m_lrgUnaries[iCurrentNT])
        {
          CheckForCycles(p.ParentLabel, siVisited, riVisited, score + p.Weight);
        }
        siVisited.Pop();
        riVisited[iCurrentNT] = false;
      }
    }

    public void AddPreterminalProduction(Production p)
    {
      // A preterminal must have a parent and a left child (the terminal) and no right child.
      if (p.LeftChildLabel == -1 || p.ParentLabel == -1 || p.RightChildLabel != -1)
      {
        throw (new Exception("bad preterm production!"));
      }
      // Only the parent counts toward MaxNonterm, because the left child here is a terminal index,
      // not a nonterminal label.
      m_iMaxNonterm = Math.Max(m_iMaxNonterm, p.ParentLabel + 1);
      AddProduction(p);
      while (m_llPreterms.Count <= p.LeftChildLabel)
      {
        m_llPreterms.Add(new List<Production>());
      }
      m_llPreterms[p.LeftChildLabel].Add(p);
      m_llPreterms[p.LeftChildLabel].Sort();
    }

    public void AddNonterminalProduction(Production p)
    {
      if (p.RightChildLabel == -1)
      {
        AddUnaryProduction(p);
      }
      else
      {
        AddBinaryProduction(p);
      }
    }

    public void AddUnaryProduction(Production p)
    {
      if (p.LeftChildLabel == -1 || p.ParentLabel == -1 || p.RightChildLabel != -1)
      {
        throw (new Exception("bad unary production!"));
      }
      // Raising MaxNonterm before AddProduction makes AddProduction pad all four lists to cover
      // both labels.
      m_iMaxNonterm = Math.Max(Math.Max(m_iMaxNonterm, p.LeftChildLabel + 1), p.ParentLabel + 1);
      while (m_llUnaries.Count <= p.LeftChildLabel)
      {
        m_llUnaries.Add(new List<Production>());
      }
      m_llUnaries[p.LeftChildLabel].Add(p);
      while (m_llUnariesP.Count <= p.ParentLabel)
      {
        m_llUnariesP.Add(new List<Production>());
      }
      m_llUnariesP[p.ParentLabel].Add(p);
      AddProduction(p);
    }

    public void AddBinaryProduction(Production p)
    {
      if (p.LeftChildLabel == -1 || p.RightChildLabel == -1 || p.ParentLabel == -1)
      {
        throw (new Exception("bad binary production!"));
      }
      m_iMaxNonterm = Math.Max(Math.Max(Math.Max(m_iMaxNonterm, p.LeftChildLabel + 1), p.RightChildLabel + 1), p.ParentLabel + 1);
      while (m_llBinariesL.Count <= p.LeftChildLabel)
      {
        m_llBinariesL.Add(new List<Production>());
      }
      m_llBinariesL[p.LeftChildLabel].Add(p);
      while (m_llBinariesR.Count <= p.RightChildLabel)
      {
        m_llBinariesR.Add(new List<Production>());
      }
      m_llBinariesR[p.RightChildLabel].Add(p);
      AddProduction(p);
    }

    /// <summary>
    /// Throws when the ID is already taken. After registering, it pads every unary and binary list
    /// to MaxNonterm entries. This way every nonterminal below MaxNonterm has a (possibly empty)
    /// group, and FinishGrammar produces an array for each.
    /// </summary>
    protected void AddProduction(Production p)
    {
      while (m_lProds.Count <= p.ProductionID)
      {
        m_lProds.Add(null);
      }
      if (m_lProds[p.ProductionID] != null)
      {
        throw (new Exception("Multiple productions with same ID!"));
      }
      m_lProds[p.ProductionID] = p;
      while (m_llUnaries.Count < m_iMaxNonterm)
      {
        m_llUnaries.Add(new List<Production>());
      }
      while (m_llUnariesP.Count < m_iMaxNonterm)
      {
        m_llUnariesP.Add(new List<Production>());
      }
      while (m_llBinariesL.Count < m_iMaxNonterm)
      {
        m_llBinariesL.Add(new List<Production>());
      }
      while (m_llBinariesR.Count < m_iMaxNonterm)
      {
        m_llBinariesR.Add(new List<Production>());
      }
    }

    /// <summary>
    /// The span and token arguments are not used here. For an in-range terminal, the returned list
    /// is the grammar's own stored list. A terminal beyond any seen gets a fresh empty list.
    /// </summary>
    public virtual IList<Production> PreterminalProductions(int iChildTerminal, int iLeft, int iRight, IList<int> iToks)
    {
      if (iChildTerminal < m_llPreterms.Count)
      {
        return m_llPreterms[iChildTerminal];
      }
      else
      {
        return new List<Production>();
      }
    }

    public virtual IList<Production> PreterminalProductions(int iChildTerminal)
    {
      return PreterminalProductions(iChildTerminal, -1, -1, null);
    }

    /// <summary>
    /// Indexes the snapshot directly, so a label at or beyond the list's length throws from the
    /// List indexer.
    /// </summary>
    public virtual Production[] UnaryProductions(int iChildLabel, int iLeft, int iRight, IList<int> iToks)
    {
      return m_lrgUnaries[iChildLabel];
    }

    public virtual Production[] UnaryProductions(int iChildLabel)
    {
      return UnaryProductions(iChildLabel, -1, -1, null);
    }

    public virtual Production[] UnaryProductionsFromParent(int iParentLabel)
    {
      return m_lrgUnariesP[iParentLabel];
    }

    public virtual Production[] BinaryProductionsFromLeft(int iLeftChildLabel, int iLeft, int iRight, IList<int> iToks)
    {
      return m_lrgBinariesL[iLeftChildLabel];
    }

    public virtual Production[] BinaryProductionsFromLeft(int iLeftChildLabel)
    {
      return BinaryProductionsFromLeft(iLeftChildLabel, -1, -1, null);
    }

    public virtual Production[] BinaryProductionsFromRight(int iRightChildLabel, int iLeft, int iRight, IList<int> iToks)
    {
      return m_lrgBinariesR[iRightChildLabel];
    }

    public virtual Production[] BinaryProductionsFromRight(int iRightChildLabel)
    {
      return BinaryProductionsFromRight(iRightChildLabel, -1, -1, null);
    }

    public virtual Production ConstructFittedProduction(int iLeftChildLabel, int iRightChildLabel)
    {
      throw new NotImplementedException();
    }

    public virtual void CleanUp()
    {
    }

    public int FittedSymbol
    {
      get
      {
        return m_iFittedSymbol;
      }
    }

    public double FittedWeight
    {
      get
      {
        return m_dFittedWeight;
      }
    }

    public int TopSymbol
    {
      get
      {
        return m_iTopSymbol;
      }
    }

    public int MaxNonterm
    {
      get
      {
        return m_iMaxNonterm;
      }
    }

    public Text.IVocab Vocab
    {
      get
      {
        return m_vocab;
      }
    }

    public bool ForceSingleUnary
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// May return null for an ID that falls in a gap, and throws for an ID at or above MaxProdID.
    /// </summary>
    public Production GetProduction(int iProductionID)
    {
      return m_lProds[iProductionID];
    }

    /// <summary>
    /// One past the highest ProductionID registered, not the number of productions.
    /// </summary>
    public int MaxProdID
    {
      get
      {
        return m_lProds.Count;
      }
    }
  }
}
