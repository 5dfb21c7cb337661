/*
 * Defines a transition between two hidden states, identified by its index in the state space's
 * transition list, its source and target state indices, and an optional integer tag.
 */
namespace Common.MachineLearning.ConditionalRandomField
{
    using System;

    [Serializable] public sealed class Transition
    {
        public int Index { get; internal set; }
        public int Source { get; internal set; }
        public int Target { get; internal set; }
        public int Tag { get; internal set; }
        public Transition(int index, int source, int target)
        {
            Index = index;
            Source = source;
            Target = target;
        }
        public Transition(int index, int source, int target, int tag)
        {
            Index = index;
            Source = source;
            Target = target;
            Tag = tag;
        }
        public override string ToString()
        {
            // Source 2, target 5 and index 7 print as "2 => 5 [7]".
            return string.Format("{0} => {1} [{2}]", Source, Target, Index);
        }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (!(obj is Transition)) return false;
            var other = obj as Transition;
            // Equality compares index, source and target, but not Tag.
            return this.Index == other.Index && this.Source == other.Source && this.Target == other.Target;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
