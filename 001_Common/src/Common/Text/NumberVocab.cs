/*
 * Maps tokens directly to integers without keeping a table. The two sentinel strings get fixed
 * ids, every other token is parsed as a decimal number, and the reverse indexer prints the id back
 * as text. The vocab always reports itself locked, and its write-side and bookkeeping members
 * either do nothing or throw.
 */
using System;

using Common.Collections;

namespace Common.Text
{
	public class NumberVocab : IVocab
	{
		public NumberVocab()
		{
		}

      public void Clear()
      {
      }

      public bool IsFactoid(int WID)
      {
         return false;
      }

      public void AddFactoids()
      {
      }

      public int Unk
      {
         get
         {
            return 0;
         }
         set
         {
            throw new Exception("can't set unk here");
         }
      }

      /// <summary>
      /// "&lt;UNK&gt;" gives 0 and "&lt;s&gt;" gives 1. Any other string goes to Int32.Parse, which
      /// throws on non-numeric text, so "42" gives 42.
      /// </summary>
      public int Lookup(string s)
      {
         switch (s)
         {
            case "<UNK>":
               return 0;
            case "<s>":
               return 1;
            default:
               return Int32.Parse(s);
         }
      }

      public bool IsInVocab(string s)
      {
         throw new NotSupportedException();
      }

      public int Encode(string s)
      {
         return Lookup(s);
      }

      public void Lock()
      {
      }

      public void Unlock()
      {
         throw new Exception("This vocab cannot be unlocked.");
      }

      public bool Locked
      {
         get
         {
            return true;
         }
      }

      public string this[int i]
      {
         get
         {
            return i.ToString();
         }
      }

      public int this[string s]
      {
         get
         {
            return Lookup(s);
         }
      }

      public int VocabSize
      {
         get
         {
            return 2;
         }
      }
   }
}
