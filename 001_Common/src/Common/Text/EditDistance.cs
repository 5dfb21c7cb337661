using System;
using System.Collections.Generic;
using Common.LinearAlgebra;

namespace Common.Text
{
   /// <summary>
   /// Edit distances between sequences, where each insertion, deletion and substitution costs 1.
   /// </summary>
   public class EditDistance
   {
      public static int Distance(string s1, string s2)
      {
         return DistanceT(s1.ToCharArray(), s2.ToCharArray());
      }

      public static int DistanceT<T>(T[] rgt1, T[] rgt2)
      {
         return DistanceT(rgt1, rgt2, EqualityComparer<T>.Default);
      }

      /// <summary>
      /// Levenshtein distance that keeps one row of the table, so memory grows with the shorter
      /// input. An empty array gives the other's length; "kitten" vs "sitting" gives 3.
      /// </summary>
      public static int DistanceT<T>(T[] rgt1, T[] rgt2, IEqualityComparer<T> eq)
      {
         int cCol = rgt1.Length;
         int cRow = rgt2.Length;
         // The distance is symmetric, so making rgt1 the shorter input only shrinks the row
         // buffer. This holds only if eq is symmetric, because the swap reverses the argument
         // order passed to eq.Equals.
         if (cCol > cRow)
         {
            // Shorter along "column"
            Utils.Statics.Swap(ref cCol, ref cRow);
            Utils.Statics.Swap(ref rgt1, ref rgt2);
         }

         int[] rgiCurRow = new int[cCol + 1];
         for (int i = 0; i <= cCol; i++)
         {
            rgiCurRow[i] = i;
         }
         // Basic algorithm:
         //  Iterate down each column (so start from above):
         //   For each column add 1 and 
         //    add 0 if the letter matches the letter on the current row (0 on first row)
         //    add 1 if the letter (in this case letter on current row) doesn't match
         //    add 1 if current column is bigger corresponding entry on prior row
         // This can be recast along rows as (as here):
         //   Iterate down each row:
         //   For each row add 1 and
         //    add 0 if the letter matches the letter on the current column (0 in first column)
         //    add 1 if the letter (in this case letter on current column) doesn't match
         //    add 1 if the current row is bigger than the corresponding entry on the prior column
         for (int iRow = 0; iRow < cRow; iRow++)
         {
            // Keeps the previous row's up-left value before this row overwrites it.
            int iDiag = rgiCurRow[0];
            // The first cell of row iRow+1 costs iRow+1, one deletion for each element of rgt2 so
            // far.
            rgiCurRow[0]++;
            for (int iCol = 0; iCol < cCol; iCol++)
            {
               // The diagonal is match or substitution. rgiCurRow[iCol] already holds this row
               // (left), and rgiCurRow[iCol + 1] still holds the previous row (above).
               int i = Math.Min(iDiag + (eq.Equals(rgt1[iCol], rgt2[iRow]) ? 0 : 1), Math.Min(
                     rgiCurRow[iCol] + 1, rgiCurRow[iCol + 1] + 1));
               // Save the old "above" value before overwriting it; it is the diagonal for the next
               // column.
               iDiag = rgiCurRow[iCol + 1];
               rgiCurRow[iCol + 1] = i;
            }
         }
         return rgiCurRow[cCol];
      }

      public static double NormDistNoSubs<T>(T[] rgt1, T[] rgt2)
      {
         return NormDistNoSubs(rgt1, rgt2, EqualityComparer<T>.Default);
      }

      /// <summary>
      /// Same table without substitutions, so the distance counts insertions plus deletions.
      /// </summary>
      public static double NormDistNoSubs<T>(T[] rgt1, T[] rgt2, IEqualityComparer<T> eq)
      {
         int cCol = rgt1.Length;
         int cRow = rgt2.Length;
         if (cCol > cRow)
         {
            // Shorter along "column"
            Utils.Statics.Swap(ref cCol, ref cRow);
            Utils.Statics.Swap(ref rgt1, ref rgt2);
         }

         int[] rgiCurRow = new int[cCol + 1];
         for (int i = 0; i <= cCol; i++)
         {
            rgiCurRow[i] = i;
         }
         // Basic algorithm:
         //  Iterate down each column (so start from above):
         //   For each column add 1 and 
         //    add 0 if the letter matches the letter on the current row (0 on first row)
         //    add 1 if the letter (in this case letter on current row) doesn't match
         //    add 1 if current column is bigger corresponding entry on prior row
         // This can be recast along rows as (as here):
         //   Iterate down each row:
         //   For each row add 1 and
         //    add 0 if the letter matches the letter on the current column (0 in first column)
         //    add 1 if the letter (in this case letter on current column) doesn't match
         //    add 1 if the current row is bigger than the corresponding entry on the prior column
         for (int iRow = 0; iRow < cRow; iRow++)
         {
            int iDiag = rgiCurRow[0];
            rgiCurRow[0]++;
            for (int iCol = 0; iCol < cCol; iCol++)
            {
               // With no substitution step, the diagonal is reachable only on a match.
               int i = Math.Min(rgiCurRow[iCol] + 1, rgiCurRow[iCol + 1] + 1);
               if (eq.Equals(rgt1[iCol], rgt2[iRow]))
               {
                  i = Math.Min(i, iDiag);
               }
               iDiag = rgiCurRow[iCol + 1];
               rgiCurRow[iCol + 1] = i;
            }
         }
         double iDist = rgiCurRow[cCol];
         // Scales to 0..1 as 2d/(n+m+d). "ab" vs "ac" gives d = 2 and 4/6 ≈ 0.67; identical inputs
         // give 0 and inputs with nothing in common give 1. Two empty arrays give 0/0, which is
         // NaN.
         return 2.0 * iDist / (cCol + cRow + iDist);
      }

      /// <summary>
      /// Full (s1.Length+1) x (s2.Length+1) table indexed [position in s1, position in s2], with
      /// the last cell equal to Distance(s1, s2). Chars are compared ordinally with ==.
      /// </summary>
      public static Matrix<int> DistanceMatrix(string s1, string s2)
      {
         Matrix<int> mat = new Matrix<int>(s1.Length+1, s2.Length+1);
         for (int c = 0; c <= s1.Length; c++)
         {
            mat[c, 0] = c;
         }

         char[] rgc1 = s1.ToCharArray();
         char[] rgc2 = s2.ToCharArray();

         for (int r = 1; r <= s2.Length; r++)
         {
            // Must be set before the inner loop, whose first cell reads mat[0, r].
            mat[0, r] = r;
            for (int c = 1; c <= s1.Length; c++)
            {
               // Consider three options:
               //  Transition up, right, and diagonal and minimize along them
               //  Incur no cost along diagonal if the two characters are the same
               //  1 cost along other directions
               mat[c, r] = Math.Min(mat[c - 1, r - 1] + (rgc1[c - 1] == rgc2[r - 1] ? 0 : 1),
                     Math.Min(mat[c - 1, r] + 1, mat[c, r - 1] + 1));
            }
         }
         return mat;
      }
   }
}
