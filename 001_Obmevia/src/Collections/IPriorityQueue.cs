/*
 * Priority queue contract. Items are enqueued with a priority compared through IComparable, and
 * they can be checked, removed or re-prioritized; the queue can also be enumerated. TPriority is
 * contravariant because it only appears as an input.
 */
using System;
using System.Collections.Generic;

namespace Obmevia.Collections
{
	/// <summary>
	/// 优先级队列。
	/// </summary>
	/// <typeparam name="TItem">队列中实体的类型</typeparam>
	/// <typeparam name="TPriority">优先级类型</typeparam>
	public interface IPriorityQueue<TItem,  in TPriority> : IEnumerable<TItem>
		where TPriority : IComparable<TPriority>
	{
		void Enqueue(TItem node, TPriority priority);

		TItem Dequeue();

		void Clear();

		bool Contains(TItem node);

		void Remove(TItem node);

		void UpdatePriority(TItem node, TPriority priority);

		TItem First { get; }

		int Count { get; }
	}
}
