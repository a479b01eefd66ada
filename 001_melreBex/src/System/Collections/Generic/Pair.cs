/*
 * Holds two values and counts pairs as equal when their items match in the same order or swapped.
 */
namespace System.Collections.Generic
{
	public class Pair<T1, T2> {
		public T1 Item1 { get; set; }
		public T2 Item2 { get; set; }
		public Pair(T1 item1, T2 item2) {
			this.Item1 = item1;
			this.Item2 = item2;
		}

		public override bool Equals(object obj) {
			Pair<T1, T2> pair = obj as Pair<T1, T2>;
			if (pair == null) {
				return false;
			}
			if (pair.Item1.Equals(this.Item1) && pair.Item2.Equals(this.Item2)) {
				return true;
			}
			// Swapped case: (a, b) equals (b, a), so an unordered pair is found either way.
			if (pair.Item1.Equals(this.Item2) && pair.Item2.Equals(this.Item1)) {
				return true;
			}
			return false;
		}

		// Symmetric in the two items, so a swapped pair, which Equals counts as equal, hashes alike.
		public override int GetHashCode() {
			return this.Item1.GetHashCode() ^ this.Item2.GetHashCode();
		}
	}
}
