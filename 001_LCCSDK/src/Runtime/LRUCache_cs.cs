/*
 * Holds values in a least-recently-used cache with a byte budget: a dictionary maps each key to a
 * node in a circular doubly linked list built around a sentinel, where the sentinel's Right is the
 * newest entry and its Left the oldest. Enqueue adds entries at the newest end, Peek can move an
 * entry there, and Revise changes a value and size in place. _memSizeUsed tracks the sum of node
 * sizes kept in Flags. Nothing is evicted until EvictLru is called, and it skips entries whose
 * Mark/Unmark count is nonzero. Every removal goes through DoDelete, which fires the optional
 * callback.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// LRU缓存实现类，使用双向链表存储缓存数据，支持引用计数和内存管理
/// </summary>
internal class LruCache
{
    /// <summary>
    /// 双向链表哨兵节点，Right 指向最近使用的节点，Left 指向最久未使用的节点
    /// </summary>
    private readonly BvhNode _head;

    /// <summary>
    /// 用于快速查找键对应的节点
    /// </summary>
    private Dictionary<object, BvhNode> _lookup;

    /// <summary>
    /// 当前缓存项的数量
    /// </summary>
    private int _entriesCount;

    /// <summary>
    /// 当前缓存使用的总内存大小（单位：字节）
    /// </summary>
    private uint _memSizeUsed;

    /// <summary>
    /// 缓存的最大内存限制（单位：字节）
    /// </summary>
    private readonly uint _cacheSize;

    /// <summary>
    /// 当缓存项被删除时触发的回调函数（键、值、缓存名称）
    /// </summary>
    private readonly Action<object, object, string> _onEvictFunc;

    /// <summary>
    /// 用于日志输出的名称标识
    /// </summary>
    private readonly string _name;

    /// <summary>
    /// 构造函数，创建LRU缓存实例
    /// </summary>
    /// <param name="name">缓存名称，用于日志输出</param>
    /// <param name="CacheSize">缓存最大内存限制（单位：字节）</param>
    /// <param name="onEvictFunc">缓存项被删除时的回调函数</param>
    internal LruCache(string name, uint CacheSize, Action<object, object, string> onEvictFunc = null)
    {
        // 初始化哨兵节点，首尾都指向自身
        _head = new BvhNode(0, null, 0u);
        // A sentinel linked to itself stands for the empty list, so insert and unlink never need
        // null or end-of-list checks.
        _head.Left = _head;
        _head.Right = _head;

        _lookup = new Dictionary<object, BvhNode>();
        _entriesCount = 0;
        _memSizeUsed = 0;
        _cacheSize = CacheSize;
        _onEvictFunc = onEvictFunc;
        _name = name ?? "";
    }

    /// <summary>
    /// 将新节点添加到链表头部（最近使用位置）
    /// </summary>
    /// <param name="newNode">要添加的新节点</param>
    private void InsertAtHead(BvhNode newNode)
    {
        // Wire the new node's own links before the neighbours' links, because the last line
        // overwrites _head.Right, which is still needed here.
        newNode.Left = _head;
        newNode.Right = _head.Right;
        _head.Right.Left = newNode;
        _head.Right = newNode;
    }

    /// <summary>
    /// 从链表中移除指定节点
    /// </summary>
    /// <param name="deleteNode">要移除的节点</param>
    private void RemoveFromList(BvhNode deleteNode)
    {
        deleteNode.Left.Right = deleteNode.Right;
        deleteNode.Right.Left = deleteNode.Left;
    }

    /// <summary>
    /// 添加新的缓存项
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="value">缓存值</param>
    /// <param name="size">内存大小（单位：字节）</param>
    /// <returns>操作是否成功，键已存在时返回false</returns>
    internal bool Enqueue(object key, object value, uint size)
    {
        // A duplicate key is rejected rather than overwritten, so its size is never counted twice;
        // Revise is the way to replace a value.
        if (HasKey(key))
        {
            return false;
        }

        var newNode = new BvhNode(key, value, size);

        _lookup[key] = newNode;
        ++_entriesCount;

        // The cache is not trimmed here, so usage may exceed _cacheSize until EvictLru runs.
        _memSizeUsed += size;
        InsertAtHead(newNode);

        return true;
    }

    /// <summary>
    /// 获取指定键的值
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="refresh">是否将该项标记为最近使用</param>
    /// <returns>缓存值，如果不存在则返回null</returns>
    internal object Peek(object key, bool refresh = true)
    {
        if (!_lookup.TryGetValue(key, out BvhNode node))
        {
            return null;
        }

        // With refresh false the read leaves the eviction order unchanged.
        if (refresh)
        {
            RemoveFromList(node);
            InsertAtHead(node);
        }

        return node.Value;
    }

    /// <summary>
    /// 更新指定键的值和大小
    /// </summary>
    /// <param name="key">缓存键</param>
    /// <param name="value">新的缓存值</param>
    /// <param name="size">新的大小值</param>
    /// <returns>操作是否成功</returns>
    internal bool Revise(object key, object value, uint size)
    {
        if (!_lookup.TryGetValue(key, out BvhNode node))
        {
            return false;
        }

        var oldSize = node.Flags;
        // When the entry shrinks, this uint subtraction wraps around, and in unchecked arithmetic
        // adding it back still subtracts. For example, going from 100 to 60 gives 2^32-40, which
        // lowers _memSizeUsed by 40.
        var detalSize = size - oldSize;

        // The node keeps its place in the list, so a revised entry is not treated as recently
        // used.
        node.Value = value;
        node.Flags = size;
        _memSizeUsed += detalSize;
        return true;
    }

    /// <summary>
    /// 删除指定键的缓存项
    /// </summary>
    /// <param name="key">要删除的键</param>
    /// <returns>操作是否成功</returns>
    internal bool Discard(object key)
    {
        if (!_lookup.TryGetValue(key, out BvhNode deleteNode))
        {
            return false;
        }

        DoDelete(deleteNode);

        return true;
    }

    /// <summary>
    /// 增加指定键的引用计数
    /// </summary>
    /// <param name="key">缓存键</param>
    internal void Mark(object key)
    {
        if (_lookup.TryGetValue(key, out BvhNode node))
        {
            ++node.Depth;
        }
    }

    /// <summary>
    /// 减少指定键的引用计数
    /// </summary>
    /// <param name="key">缓存键</param>
    internal void Unmark(object key)
    {
        // The count stops at zero, so extra Unmark calls cannot leave a negative count that would
        // block eviction.
        if (_lookup.TryGetValue(key, out BvhNode node) && node.Depth > 0)
        {
            --node.Depth;
        }
    }

    /// <summary>
    /// 超出内存限制时，从最久未使用的缓存项开始释放，直到内存降到限制的70%以下
    /// </summary>
    internal void EvictLru()
    {
        // Eviction starts only once usage reaches the limit, and a lone entry is always kept even
        // if it is oversized.
        if (_entriesCount <= 1 || _memSizeUsed < _cacheSize)
        {
            return;
        }

        int removedNode = 0;
        uint removedMemSize = 0;
        BvhNode node = _head.Left;
        // The loop trims down to 70% of the limit, not just below it. With _cacheSize 1000,
        // unreferenced entries are removed from the oldest onward until usage is at most 700 or
        // the walk reaches the sentinel.
        while (_memSizeUsed > _cacheSize * 0.7)
        {
            var temp = node;
            // Step to the next-newer node before deleting, because DoDelete unlinks temp and calls
            // Wipe on it.
            node = node.Left;
            if (temp == _head)
            {
                break;
            }

            // Entries with a positive reference count are skipped and stay in the cache.
            if (temp.Depth <= 0)
            {
                removedMemSize += temp.Flags;
                ++removedNode;
                DoDelete(temp);
            }
        }

        if (removedNode > 0)
        {
            UnityEngine.Debug.Log($"LRU {_name} free memory(MB): {removedNode} {(removedMemSize / 1024d / 1024d).ToString("F1")}");
        }
    }

    /// <summary>
    /// 内部删除方法，从链表和查找表中移除节点
    /// </summary>
    /// <param name="deleteNode">要删除的节点</param>
    private void DoDelete(BvhNode deleteNode)
    {
        RemoveFromList(deleteNode);
        _lookup.Remove(deleteNode.Key);
        --_entriesCount;
        _memSizeUsed -= deleteNode.Flags;
        // The callback runs after the entry has left the list and the dictionary, and before Wipe,
        // so it gets the node's key and value.
        _onEvictFunc?.Invoke(deleteNode.Key, deleteNode.Value, _name);
        deleteNode.Wipe();
    }

    /// <summary>
    /// 获取当前缓存项的数量
    /// </summary>
    /// <returns>缓存项数量</returns>
    internal int GetCount()
    {
        return _entriesCount;
    }

    /// <summary>
    /// 删除所有缓存项
    /// </summary>
    internal void UnlinkAll()
    {
        // 遍历所有节点并删除
        while (_head.Left != _head)
        {
            // The oldest node is taken each time, so the loop ends once only the sentinel is left,
            // and the callback fires for every entry.
            var node = _head.Left;
            DoDelete(node);
        }
    }

    /// <summary>
    /// 清空所有缓存项并重置查找表
    /// </summary>
    internal void Reset()
    {
        UnlinkAll();
        _lookup = new Dictionary<object, BvhNode>();
        _head.Wipe();
    }

    /// <summary>
    /// 检查缓存是否包含指定键
    /// </summary>
    /// <param name="key">要检查的键</param>
    /// <returns>是否包含该键</returns>
    internal bool HasKey(object key)
    {
        return _lookup.ContainsKey(key);
    }
}
