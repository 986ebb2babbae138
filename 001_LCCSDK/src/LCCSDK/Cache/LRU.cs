/*
 * Keeps keyed entries, each with a value and an unsigned weight, in a circular doubly linked list
 * around a sentinel node, with a dictionary from key to node for direct lookup. New entries, and
 * entries read through the moving getters, go right after the sentinel, so the node just before it
 * is the least recently used. Adding never evicts: the caller must run ReleaseUnused, which trims
 * unpinned entries from the least recent end once the total weight reaches capacity. Each removal
 * path updates the count, the weight total and the map together, and hands the key and value to
 * the optional callback.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

/// <summary>
/// least recently used cache container
/// </summary>
partial class LruCache
{
    /// <summary>
    /// Sentinel of the circular list: Next is the most recent node, Parent the least recent, and in
    /// an empty cache both point back to the sentinel itself.
    /// </summary>
    LinkedNode m_Head;
    Dictionary<object, LinkedNode> m_Map;
    int m_CacheSize;
    uint m_TotalSize;
    uint m_Capacity;
    Action<object, object, string> ec;
    string m_Type;

    /// <summary>
    /// Capacity is compared with the summed weights, not the entry count; a null type name becomes
    /// an empty string for the callback and the log line.
    /// </summary>
    internal LruCache(string lRUType, uint capa, Action<object, object, string> evictCallback = null)
    {
        m_Head = new LinkedNode(0, null, 0);
        m_Head.Next = m_Head;
        m_Head.Parent = m_Head;
        m_Map = new Dictionary<object, LinkedNode>();
        m_CacheSize = 0;
        m_TotalSize = 0;
        m_Capacity = capa;
        ec = evictCallback;
        m_Type = lRUType == null ? "" : lRUType;
    }

    /// <summary>
    /// shrink cache size
    /// </summary>
    internal void ReleaseUnused()
    {
        // A total exactly equal to capacity still trims. The entry-count check runs only once, so
        // the loop below can evict every unpinned entry.
        if (m_CacheSize <= 1 || m_TotalSize < m_Capacity)//keepSmallestCount=1
        {
            return;
        }
        int evictCount = 0;
        uint evictSizeByte = 0;
        // The walk moves from the least recent node toward newer ones; the next anchor is read
        // before eviction because eviction unlinks and clears the node.
        LinkedNode anchor = m_Head.Parent;
        // Trims to 70 percent of capacity: with capacity 100 and total 120, unpinned nodes go from
        // the old end until the total is at most 70, or until the walk wraps round to the
        // sentinel.
        while (m_TotalSize > m_Capacity * 0.7)//sharkThreshold 0.7f
        {
            LinkedNode node = anchor;
            anchor = anchor.Parent;
            if (node == m_Head)
            {
                break;
            }
            // Nodes with a positive Depth, raised by Pin, are skipped and stay linked.
            if (node.Depth <= 0)
            {
                evictSizeByte += node.Priority;
                evictCount++;
                InnerEvict(node);
            }
        }
        if (evictCount > 0)
        {
            Debug.Log($"LRU {m_Type} free memory(MB): {evictCount} {(evictSizeByte / 1048576.0):F1}");
        }
    }

    private void InnerEvict(LinkedNode node)
    {
        node.Next.Parent = node.Parent;
        node.Parent.Next = node.Next;
        m_CacheSize--;
        m_TotalSize -= node.Priority;
        m_Map.Remove(node.Key);
        // The callback runs before node.Clear(), using the key and value read from the node before
        // that call.
        ec?.Invoke(node.Key, node.Value, m_Type);
        node.Clear();
    }

    private void InnerDecapitate(LinkedNode node)
    {
        node.GetParent().Next = node.Next;

        node.Next.AssignParent(node.Parent);
        m_CacheSize -= 1;
        m_TotalSize -= node.Priority;
        m_Map.Remove(node.Key);
        ec?.Invoke(node.GetKey(), node.GetValue(), m_Type);
        node.Detach();
    }

    #region public method

    internal int GetTotalCount()
    {
        return m_CacheSize;
    }

    /// <summary>
    /// Replaces the value and weight of an existing key without moving it in recency order or
    /// trimming; returns false when the key is absent.
    /// </summary>
    internal bool UpdateEntry(object k, object v, uint w)
    {
        if (!m_Map.TryGetValue(k, out LinkedNode node))
        {
            return false;
        }
        uint oldSize = node.Priority;
        // If the weight shrinks, the unsigned subtraction wraps and the addition wraps back in the
        // default unchecked context: total 500, old 200, new 50 gives delta 2^32-150, and the
        // total becomes 350.
        uint delta = w - oldSize;
        node.SetValue(v);
        node.SetPriority(w);
        m_TotalSize += delta;
        return true;
    }

    /// <summary>
    /// Returns true whether or not the key existed; only TryRemove reports that a key is absent.
    /// </summary>
    internal bool RemoveIfPresent(object k)
    {
        if (!m_Map.TryGetValue(k, out LinkedNode node))
        {
            return true;
        }
        InnerDecapitate(node);
        return true;
    }

    internal void Clear()
    {
        // Removes entries from the least recent end until the sentinel links to itself. It ignores
        // pins and fires the callback for each entry.
        while (m_Head.Parent != m_Head)
        {
            LinkedNode node = m_Head.PeekParent();
            InnerDecapitate(node);
        }
    }

    internal object Get(object k, bool needMove = true)
    {
        if (!m_Map.TryGetValue(k, out LinkedNode node))
        {
            return null;
        }
        // When needMove is false, this is a plain lookup that leaves recency order alone.
        // Otherwise the node is unlinked and put back right after the sentinel as the most recent.
        // GetAndMoveToTail and TouchAndGet make the same move.
        if (needMove)
        {
            node.Next.Parent = node.Parent;
            node.Parent.Next = node.Next;
            node.Parent = m_Head;
            node.Next = m_Head.Next;
            m_Head.Next.Parent = node;
            m_Head.Next = node;
        }
        return node.Value;
    }

    internal bool Remove(object k)
    {
        if (!m_Map.TryGetValue(k, out LinkedNode node))
        {
            return true;
        }
        InnerDecapitate(node);
        return true;
    }

    /// <summary>
    /// Undoes one Pin. Depth never drops below zero, and at zero the entry can again be evicted by
    /// ReleaseUnused.
    /// </summary>
    internal void Release(object k)
    {
        if (m_Map.TryGetValue(k, out LinkedNode node) && node.Depth > 0)
        {
            node.Depth--;
        }
    }

    internal object GetAndMoveToTail(object k, bool needMove = true)
    {
        if (!m_Map.TryGetValue(k, out LinkedNode node))
        {
            return null;
        }
        if (needMove)
        {
            node.Parent.SetNext(node.GetNext());
            node.Next.AssignParent(node.Parent);
            node.AssignParent(m_Head);
            node.SetNext(m_Head.Next);
            m_Head.Next.SetParent(node);
            m_Head.Next = node;
        }
        return node.GetValue();
    }

    internal bool ContainsKey(object k)
    {
        return m_Map.ContainsKey(k);
    }

    internal int GetCount()
    {
        return m_CacheSize;
    }

    internal bool TryRemove(object k)
    {
        if (!m_Map.TryGetValue(k, out LinkedNode node))
        {
            return false;
        }
        InnerEvict(node);
        return true;
    }

    /// <summary>
    /// Evicts every entry through InnerEvict, so the callback fires for each one, then swaps in a
    /// new map and clears the sentinel.
    /// </summary>
    internal void ResetAll()
    {
        UnlinkAll();
        m_Map = new Dictionary<object, LinkedNode>();
        m_Head.Clear();
    }

    /// <summary>
    /// Pins nest: each call adds one to Depth and needs its own Release. Unknown keys are ignored,
    /// and PinAgain does the same thing.
    /// </summary>
    internal void Pin(object k)
    {
        if (m_Map.TryGetValue(k, out LinkedNode node))
        {
            node.Depth++;
        }
    }

    internal object TouchAndGet(object k, bool needMove = true)
    {
        if (!m_Map.TryGetValue(k, out LinkedNode node))
        {
            return null;
        }
        if (needMove)
        {
            node.Parent.Next = node.GetNext();
            node.GetNext().SetParent(node.GetParent());
            node.Parent = m_Head;
            node.SetNext(m_Head.GetNext());
            m_Head.Next.Parent = node;
            m_Head.Next = node;
        }
        return node.Value;
    }

    internal int GetItemCount()
    {
        return m_CacheSize;
    }

    internal bool HasKey(object k)
    {
        return m_Map.ContainsKey(k);
    }

    internal bool IsKeyPresent(object k)
    {
        return m_Map.ContainsKey(k);
    }

    internal bool HasEntry(object k)
    {
        return m_Map.ContainsKey(k);
    }

    internal void UnlinkAll()
    {
        while (m_Head.Parent != m_Head)
        {
            LinkedNode node = m_Head.Parent;
            InnerEvict(node);
        }
    }

    internal void PinAgain(object k)
    {
        if (m_Map.TryGetValue(k, out LinkedNode node))
        {
            node.Depth++;
        }
    }

    internal bool ReplaceValue(object k, object v, uint w)
    {
        if (!m_Map.TryGetValue(k, out LinkedNode node))
        {
            return false;
        }
        uint oldSize = node.Priority;
        uint delta = w - oldSize;
        node.Value = v;
        node.Priority = w;
        m_TotalSize += delta;
        return true;
    }

    /// <summary>
    /// A duplicate key returns false and leaves the stored value as it is. A new node becomes the
    /// most recent and can push the total past capacity until ReleaseUnused runs.
    /// </summary>
    internal bool TryAdd(object k, object v, uint w)
    {
        if (IsKeyPresent(k))
        {
            return false;
        }
        LinkedNode node = new LinkedNode(k, v, w);
        m_Map[k] = node;
        m_CacheSize++;
        m_TotalSize += w;
        node.Parent = m_Head;
        node.Next = m_Head.Next;
        m_Head.Next.Parent = node;
        m_Head.Next = node;
        return true;
    }
    #endregion
}
