/*
 * Internal priority queue contract with a maximum size that Resize can change; TPriority is
 * contravariant, as in IPriorityQueue.
 */
using Obmevia.Collections;
using System;

namespace Obmevia.Collections
{
	interface IFixedSizePriorityQueue<TItem,  in TPriority> : IPriorityQueue<TItem, TPriority>
		where TPriority : IComparable<TPriority>
	{
		void Resize(int maxNodes);

		int MaxSize { get; }
		
		void ResetNode(TItem node);
	}
}
