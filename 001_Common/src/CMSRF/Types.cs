/*
 * Defines a named real-valued feature and a labeled span of positions. Segment equality and
 * hashing combine start, end and label, so equal spans match as dictionary or set keys. Two
 * helpers compare labels alone or score overlapping spans.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct RealFeature
    {
        public readonly String Name;
        public readonly float Value;

        public RealFeature(String name, float value)
        {
            Name = name;
            Value = value;
        }
        /// <summary>
        /// The double is narrowed to float, so digits beyond single precision are lost.
        /// </summary>
        public RealFeature(String name, double value)
        {
            Name = name;
            Value = (float)value;
        }
    }

    public class Segment<L>
    {
        public int startPos;
        public int endPos;
        public L label;

        public Segment(int s, int e, L lab)
        {
            startPos = s;
            endPos = e;
            label = lab;
        }
        /// <summary>
        /// Combines fields with multiplier 37: start 1 and end 2 give (1*37+2)*37 = 1443 plus the
        /// label hash; a null label throws inside the try and the hash falls back to 0.
        /// </summary>
        public override int GetHashCode()
        {
            try
            {
                return ((startPos.GetHashCode() * 37 + endPos.GetHashCode()) * 37 + label.GetHashCode());
            }
            catch (Exception)
            {
                Console.Error.WriteLine("Exception label is empty.");
                return 0;
            }
        }
        public override bool Equals(object obj)
        {
            Segment<L> ns = obj as Segment<L>;
            if (ns == null)
                return false;
            if (ns.startPos != startPos)
                return false;
            if (ns.endPos != endPos)
                return false;
            if (!ns.label.Equals(label))
                return false;
            return true;
        }
        /// <summary>
        /// Returns 0.5 when labels are equal and the inclusive ranges share a position, else 0.0;
        /// [2,5] and [5,8] share 5 and score 0.5, and an exact match also scores 0.5.
        /// </summary>
        public double PartiallyMatched(object obj)
        {
            Segment<L> ns = obj as Segment<L>;
            if (ns.label.Equals(label))
            {
                if (ns.startPos <= endPos && ns.endPos >= startPos)
                {
                    return 0.5;
                }
            }
            return 0.0;
        }
        // If the label match.
        public bool CheckLabel(object obj)
        {
            Segment<L> ns = obj as Segment<L>;
            if (ns.label.Equals(label))
                return true;
            return false;
        }
        
    }
}
