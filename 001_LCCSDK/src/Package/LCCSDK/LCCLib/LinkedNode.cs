/// <summary>
/// Holds an object key and value, a uint priority, an int depth, and references to a next node and
/// a parent node. Most members are interchangeable accessors over those six fields. The constructor
/// starts a node with null links and depth 0. Clear sets priority to 0, while Reset, ResetAll and
/// Detach set it to 1. None of the clearing methods touch depth, so it keeps whatever value the
/// Depth setter last wrote.
/// </summary>
internal class LinkedNode
{
	internal LinkedNode Next
	{
		get
		{
			return this.next;
		}
		set
		{
			this.next = value;
		}
	}

	internal object Key
	{
		get
		{
			return this.key;
		}
		set
		{
			this.key = value;
		}
	}

	internal object Value
	{
		get
		{
			return this.nodeValue;
		}
		set
		{
			this.nodeValue = value;
		}
	}

	internal LinkedNode Parent
	{
		get
		{
			return this.parent;
		}
		set
		{
			this.parent = value;
		}
	}

	internal int Depth
	{
		get
		{
			return this.depth;
		}
		set
		{
			this.depth = value;
		}
	}

	internal uint Priority
	{
		get
		{
			return this.priority;
		}
		set
		{
			this.priority = value;
		}
	}

	internal LinkedNode(object key, object value, uint priority)
	{
		this.Parent = null;
		this.Next = null;
		this.Key = key;
		this.Value = value;
		this.Priority = priority;
		this.Depth = 0;
	}

	internal void Clear()
	{
		this.Parent = null;
		this.Next = null;
		this.Key = null;
		this.Value = null;
		this.Priority = 0U;
	}

	internal void Reset()
	{
		this.Parent = null;
		this.SetNext(null);
		this.Key = null;
		this.Value = null;
		this.StorePriority(1U);
	}

	internal void ResetAll()
	{
		this.Parent = null;
		this.SetNext(null);
		this.SetKey(null);
		this.AssignValue(null);
		this.SetPriority(1U);
	}

	internal void Detach()
	{
		this.AssignParent(null);
		this.Next = null;
		this.Key = null;
		this.AssignValue(null);
		this.SetPriority(1U);
	}

	internal object GetKey()
	{
		return this.key;
	}

	internal void SetKey(object value)
	{
		this.key = value;
	}

	internal LinkedNode GetParent()
	{
		return this.parent;
	}

	internal void SetParent(LinkedNode value)
	{
		this.parent = value;
	}

	internal object GetValue()
	{
		return this.nodeValue;
	}

	internal void SetValue(object value)
	{
		this.nodeValue = value;
	}

	internal LinkedNode PeekParent()
	{
		return this.parent;
	}

	internal void AssignValue(object value)
	{
		this.nodeValue = value;
	}

	internal void AssignPriority(uint value)
	{
		this.priority = value;
	}

	internal void ApplyPriority(uint value)
	{
		this.priority = value;
	}

	internal void AssignParent(LinkedNode value)
	{
		this.parent = value;
	}

	internal void StorePriority(uint value)
	{
		this.priority = value;
	}

	internal void SetPriority(uint value)
	{
		this.priority = value;
	}

	internal void SetNext(LinkedNode value)
	{
		this.next = value;
	}

	internal LinkedNode GetNext()
	{
		return this.next;
	}

	internal object ReadKey()
	{
		return this.key;
	}

	internal int GetDepth()
	{
		return this.depth;
	}

	private LinkedNode parent;

	private LinkedNode next;

	private object key;

	private object nodeValue;

	private uint priority;

	private int depth;
}
