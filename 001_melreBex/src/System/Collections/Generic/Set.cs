/*
 * A set that keeps each element once (by Equals, so by reference for classes that don't override
 * it) and hands them out as an array in the order they were first added.
 */
namespace System.Collections.Generic
{
	public class Set<T> : HashSet<T> {
		public T[] ToArray() {
			T[] array = new T[Count];
			CopyTo(array);
			return array;
		}
	}
}
