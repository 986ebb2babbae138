/*
 * Declares three data types: Polygon, which pairs an offset, a point count and a state with a
 * matrix; Aabb3, a box given by two float3 corners; and BvhNode, a mutable binary tree node with
 * an object key and value, uint flags, an int depth and left and right children. Every BvhNode
 * member is either a plain getter or setter on one of these six fields, often under several names,
 * or a reset method built from those setters. Because the aliases share the same fields, a write
 * through any one of them is seen by all the others. Nothing here allocates, links or walks nodes;
 * callers build the tree by assigning Left and Right.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RensaVia
{
    /// <summary>
    /// Struct fields use C#'s default sequential layout, so the four 4-byte ints fill 16 bytes
    /// ahead of the 64-byte Matrix4x4, 80 bytes in all. Reordering or resizing fields changes that
    /// layout for anything that copies the struct as raw bytes.
    /// </summary>
    public struct Polygon
    {
        public int offset;
        public int pointNum;
        public int state;
        /// <summary>
        /// Makes the int block four fields wide, so mvp begins at byte 16.
        /// </summary>
        public int pad;
        public Matrix4x4 mvp;
    }
}

/// <summary>
/// Stores a box as two Unity.Mathematics float3 corners; nothing here checks that Min is at or
/// below Max on each axis.
/// </summary>
internal struct Aabb3
{
    internal Unity.Mathematics.float3 Min;
    internal Unity.Mathematics.float3 Max;
    
}

/// <summary>
/// Node that is only assigned by callers: no member computes bounds, balances or searches. The
/// reset methods clear a node in place, and its depth survives a reset, so the object can be
/// reused.
/// </summary>
internal class BvhNode
{
    /// <summary>
    /// Starts as null, but the constructor overwrites it with its key argument.
    /// </summary>
    private object key = null;

    private object value;

    /// <summary>
    /// Set by the constructor; the reset methods write 0, MarkLeaf writes 1, and every other writer
    /// stores the caller's value unchanged.
    /// </summary>
    private uint flags;

    /// <summary>
    /// The constructor sets this to 0, and no reset method touches it, so a reused node keeps its
    /// old depth until a depth setter runs.
    /// </summary>
    private int depth;

    /// <summary>
    /// There is no parent link, so clearing this node's children leaves it in place under whatever
    /// node points to it, and the detached children keep their own links.
    /// </summary>
    private BvhNode left;

    private BvhNode right;

    /// <summary>
    /// Clears both children, key and value and sets flags to 0 through the alias setters; depth is
    /// left as it was.
    /// </summary>
    internal void ResetState()
    {
        this.ClearLeft(null);
        this.SetRight(null);
        this.SetKey(null);
        this.SetValueRaw(null);
        this.Flags = 0;
    }

    /// <summary>
    /// Same effect as ResetState, done through the properties.
    /// </summary>
    internal void Wipe()
    {
        Left = null;
        Right = null;
        Key = null;
        Value = null;
        Flags = 0;
    }

    /// <summary>
    /// Like the many readers and writers that follow, this returns or assigns one field directly
    /// with no checks, so aliases of the same field can be swapped freely.
    /// </summary>
    internal BvhNode GetRight()
    {
        return this.right;
    }

    internal uint PeekFlags()
    {
        return this.flags;
    }

    internal int PeekDepth()
    {
        return this.depth;
    }

    internal void WriteDepth(int value)
    {
        this.depth = value;
    }

    internal BvhNode ReadLeftAlt()
    {
        return this.left;
    }

    internal object TakeValue()
    {
        return this.value;
    }

    internal void ImportValue(object value)
    {
        this.value = value;
    }

    internal void WriteKey(object value)
    {
        this.key = value;
    }

    internal void AssignLeft(BvhNode value)
    {
        this.left = value;
    }

    internal void ShiftDepth(int value)
    {
        this.depth = value;
    }

    /// <summary>
    /// Sets both children to null and stores key, value and flags as given. Depth always starts at
    /// 0 here, whatever the caller's tree position.
    /// </summary>
    internal BvhNode(object key, object value, uint flags)
    {
        Left = null;
        Right = null;
        Key = key;
        Value = value;
        this.Flags = flags;
        this.Depth = 0;
    }

    internal BvhNode TakeLeft()
    {
        return this.left;
    }

    internal object ReadKeySlot()
    {
        return this.key;
    }

    internal void SetFlags(uint value)
    {
        this.flags = value;
    }

    internal void PushDepth(int value)
    {
        this.depth = value;
    }

    /// <summary>
    /// Clears links, key and value and sets flags to 0 through another set of alias setters; depth
    /// is not changed.
    /// </summary>
    internal void ClearState()
    {
        this.SetLeftNode(null);
        this.SetRightSlot(null);
        this.SetKeyRaw(null);
        this.AdjustValue(null);
        this.SetFlagsAlt(0);
    }

    internal void StoreKey(object value)
    {
        this.key = value;
    }

    internal object ReadKey()
    {
        return this.key;
    }

    internal void PutValue(object value)
    {
        this.value = value;
    }

    internal void PlaceDepth(int value)
    {
        this.depth = value;
    }

    internal void LoadLeft(BvhNode value)
    {
        this.left = value;
    }

    internal void AssignValue(object value)
    {
        this.value = value;
    }

    internal BvhNode PeekLeftSlot()
    {
        return this.left;
    }

    internal void AdjustDepth(int value)
    {
        this.depth = value;
    }

    internal uint QueryFlags()
    {
        return this.flags;
    }

    /// <summary>
    /// Key and Value are typed object, so value-type keys or values are boxed when stored and must
    /// be cast back when read.
    /// </summary>
    internal object Key
    {
        set
        {
            this.key = value;
        }
        get
        {
            return this.key;
        }
    }

    internal void SetLeftSlot(BvhNode value)
    {
        this.left = value;
    }

    internal uint ReadFlags()
    {
        return this.flags;
    }

    internal void AssignDepth(int value)
    {
        this.depth = value;
    }

    internal void SetLeftRaw(BvhNode value)
    {
        this.left = value;
    }

    internal void SetFlagsBackup(uint value)
    {
        this.flags = value;
    }

    internal object ReadKeyRaw()
    {
        return this.key;
    }

    internal void StoreFlags(uint value)
    {
        this.flags = value;
    }

    internal BvhNode FetchLeft()
    {
        return this.left;
    }

    internal void StoreDepth(int value)
    {
        this.depth = value;
    }

    internal void WriteLeft(BvhNode value)
    {
        this.left = value;
    }

    internal void AssignFlags(uint value)
    {
        this.flags = value;
    }

    internal int QueryDepth()
    {
        return this.depth;
    }

    internal object GetValue()
    {
        return this.value;
    }

    internal object FetchValue()
    {
        return this.value;
    }

    internal BvhNode PeekLeft()
    {
        return this.left;
    }

    internal void PlaceValue(object value)
    {
        this.value = value;
    }

    internal object PeekValue()
    {
        return this.value;
    }

    internal uint TakeFlags()
    {
        return this.flags;
    }

    internal object Value
    {
        set
        {
            this.value = value;
        }
        get
        {
            return this.value;
        }
    }

    internal void ImportDepth(int value)
    {
        this.depth = value;
    }

    internal object ReadValue()
    {
        return this.value;
    }

    internal void WriteValue(object value)
    {
        this.value = value;
    }

    internal void PutFlags(uint value)
    {
        this.flags = value;
    }

    internal BvhNode Right
    {
        set
        {
            this.right = value;
        }
        get
        {
            return this.right;
        }
    }

    internal void SetLeftNode(BvhNode value)
    {
        this.left = value;
    }

    internal BvhNode ReadLeft()
    {
        return this.left;
    }

    internal uint PeekFlagsSlot()
    {
        return this.flags;
    }

    internal object QueryValue()
    {
        return this.value;
    }

    internal BvhNode GetLeft()
    {
        return this.left;
    }

    internal BvhNode PeekRightSlot()
    {
        return this.right;
    }

    internal BvhNode Left
    {
        set
        {
            this.left = value;
        }
        get
        {
            return this.left;
        }
    }

    /// <summary>
    /// One more reset with the same outcome: null links, key and value, flags 0, depth unchanged.
    /// </summary>
    internal void ResetAll()
    {
        this.ClearLeftSlot(null);
        this.SetRightAlt(null);
        this.SetKeyRaw(null);
        this.SetValueSlot(null);
        this.AssignFlags(0);
    }

    internal void SetDepth(int value)
    {
        this.depth = value;
    }

    internal void CommitKey(object value)
    {
        this.key = value;
    }

    internal int Depth
    {
        set
        {
            this.depth = value;
        }
        get
        {
            return this.depth;
        }
    }

    internal void SetKeySlot(object value)
    {
        this.key = value;
    }

    internal void PutDepth(int value)
    {
        this.depth = value;
    }

    internal BvhNode ObtainLeft()
    {
        return this.left;
    }

    internal void SetRightSlot(BvhNode value)
    {
        this.right = value;
    }

    internal void SetRight(BvhNode value)
    {
        this.right = value;
    }

    internal BvhNode FetchRight()
    {
        return this.right;
    }

    internal BvhNode PickLeft()
    {
        return this.left;
    }

    internal void CommitFlags(uint value)
    {
        this.flags = value;
    }

    internal BvhNode ReadLeftRaw()
    {
        return this.left;
    }

    internal void SetFlagsDirect(uint value)
    {
        this.flags = value;
    }

    internal BvhNode ReadRightAlt()
    {
        return this.right;
    }

    internal void LoadDepth(int value)
    {
        this.depth = value;
    }

    internal void SetLeft(BvhNode value)
    {
        this.left = value;
    }

    internal BvhNode PeekRight()
    {
        return this.right;
    }

    internal uint Flags
    {
        set
        {
            this.flags = value;
        }
        get
        {
            return this.flags;
        }
    }

    internal uint GetFlags()
    {
        return this.flags;
    }

    internal uint ExposeFlags()
    {
        return this.flags;
    }

    internal void AssignRight(BvhNode value)
    {
        this.right = value;
    }

    /// <summary>
    /// Clears links, key and value like the other resets, but sets flags to 1 rather than 0; depth
    /// is again left as it was.
    /// </summary>
    internal void MarkLeaf()
    {
        this.ClearLeft(null);
        this.SetRight(null);
        this.SetKeySlot(null);
        this.PutValue(null);
        this.Flags = 1;
    }

    internal void SetValue(object value)
    {
        this.value = value;
    }

    internal BvhNode GrabLeft()
    {
        return this.left;
    }

    internal void SetKey(object value)
    {
        this.key = value;
    }

    internal void SetKeyRaw(object value)
    {
        this.key = value;
    }

    internal BvhNode ReadRightSlot()
    {
        return this.right;
    }

    internal object ObtainKey()
    {
        return this.key;
    }

    /// <summary>
    /// Despite its name, this stores whatever node is passed; the reset methods pass null.
    /// </summary>
    internal void ClearLeftSlot(BvhNode value)
    {
        this.left = value;
    }

    internal void CommitValue(object value)
    {
        this.value = value;
    }

    /// <summary>
    /// Mixes alias setters and the Value property; the result matches ResetState, with depth
    /// untouched.
    /// </summary>
    internal void Detach()
    {
        this.WriteLeft(null);
        this.SetRight(null);
        this.SetKey(null);
        this.Value = null;
        this.SetFlagsDirect(0);
    }

    internal void LoadFlags(uint value)
    {
        this.flags = value;
    }

    /// <summary>
    /// Clears the same five fields as the other resets, with flags set to 0 through SetFlagsRaw.
    /// </summary>
    internal void Drop()
    {
        this.ClearLeftSlot(null);
        this.SetRightSlot(null);
        this.WriteKey(null);
        this.CommitValue(null);
        this.SetFlagsRaw(0);
    }

    /// <summary>
    /// Clears the same fields through SetLeftAlt, the Right property, WriteKey, AssignValue and
    /// LoadFlags; depth stays as it was.
    /// </summary>
    internal void ZeroAll()
    {
        this.SetLeftAlt(null);
        this.Right = null;
        this.WriteKey(null);
        this.AssignValue(null);
        this.LoadFlags(0);
    }

    internal BvhNode ReadRight()
    {
        return this.right;
    }

    internal void WriteFlags(uint value)
    {
        this.flags = value;
    }

    internal int ReadDepth()
    {
        return this.depth;
    }

    internal uint ObtainFlags()
    {
        return this.flags;
    }

    internal object PeekKey()
    {
        return this.key;
    }

    internal BvhNode QueryRight()
    {
        return this.right;
    }

    internal BvhNode PickRight()
    {
        return this.right;
    }

    internal void AdjustValue(object value)
    {
        this.value = value;
    }

    internal uint GrabFlags()
    {
        return this.flags;
    }

    /// <summary>
    /// Another reset to null links, key and value and flags 0, keeping the current depth.
    /// </summary>
    internal void Reinitialize()
    {
        this.SetLeftRaw(null);
        this.SetRightSlot(null);
        this.SetKey(null);
        this.ImportValue(null);
        this.SetFlagsOther(0);
    }

    internal void SetValueSlot(object value)
    {
        this.value = value;
    }

    internal void SetFlagsSlot(uint value)
    {
        this.flags = value;
    }

    internal uint ReadFlagsSlot()
    {
        return this.flags;
    }

    /// <summary>
    /// Assigns its argument to left; it clears the link only when called with null, as the reset
    /// methods do.
    /// </summary>
    internal void ClearLeft(BvhNode value)
    {
        this.left = value;
    }

    internal void SetFlagsRaw(uint value)
    {
        this.flags = value;
    }

    internal void SetValueRaw(object value)
    {
        this.value = value;
    }

    internal void SetFlagsAlt(uint value)
    {
        this.flags = value;
    }

    internal BvhNode ReadLeftSlot()
    {
        return this.left;
    }

    internal void SetRightRaw(BvhNode value)
    {
        this.right = value;
    }

    internal object ReadKeyAlt()
    {
        return this.key;
    }

    internal void SetLeftAlt(BvhNode value)
    {
        this.left = value;
    }

    internal void SetRightAlt(BvhNode value)
    {
        this.right = value;
    }

    internal void SetDepthAlt(int value)
    {
        this.depth = value;
    }

    internal void SetFlagsOther(uint value)
    {
        this.flags = value;
    }

    internal void SetLeftOther(BvhNode value)
    {
        this.left = value;
    }

    /// <summary>
    /// Returns the stored value as it is, like TakeValue, GetValue and the other value readers.
    /// </summary>
    internal object ReadValueAlt()
    {
        return this.value;
    }
}
