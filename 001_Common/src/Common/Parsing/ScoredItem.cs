/*
 * Pairs an item with a double score; ordering compares only scores while equality compares only
 * items, so the two can disagree.
 */
using System;

namespace Common.Parsing
{
	public class ScoredItem<T> : IComparable<ScoredItem<T>>, IEquatable<ScoredItem<T>> {
		public T Item;
		public double Score;

		public ScoredItem(T item, double score) {
			Item = item;
			Score = score;
		}

		public int CompareTo(ScoredItem<T> other) {
			return Score.CompareTo(other.Score);
		}

		public bool Equals(ScoredItem<T> other) {
			return Item.Equals(other.Item);
		}
	}
}
