/*
 * Defines an abstract priority queue whose items are ordered by comparable priorities; subclasses
 * supply storage and ordering, and only enumeration is public, with every other operation internal
 * to the assembly.
 */
using System.Collections;
using System.Collections.Generic;
namespace RensaVia
{
   using System;
   
   public abstract class PriorityQueue<I, T> : IEnumerable<T> where I : IComparable<I>
   {
      internal abstract void Enqueue(T item);
      internal abstract I PeekPriority();
      
      internal abstract void Enqueue(T item, I priority);
      internal abstract void UpdatePriority(T item, I priority);
      
      internal abstract void Clear();
      
      public abstract IEnumerator<T> GetEnumerator();
      
      /// <summary>
      /// Forwards to the generic enumerator so non-generic callers see the same sequence.
      /// </summary>
      IEnumerator IEnumerable.GetEnumerator()
      {
         return GetEnumerator();
      }
      
      internal abstract T Dequeue(out I priority);
      
      internal abstract bool IsEmpty();
      
      internal abstract int Count {get;}
      
      internal abstract T Dequeue();
      
      internal abstract T Peek();
   }
}
