/*
 * Dictionary whose entries also have positions, so values can be read, set, inserted and removed
 * by index as well as by key.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obmevia.Collections
{
	public interface IOrderedDictionary<TKey, TValue> : IDictionary<TKey, TValue>
	{
		TValue this[int index] { get; set; }

		int Add(TKey key, TValue value);

		void Insert(int index, TKey key, TValue value);

		void RemoveAt(int index);
	}
}
