/*
 * Abstract base for sources that prepare, bind to a DataLoader, and enqueue PathNode items.
 */
using System.Collections.Generic;

namespace RensaVia
{
	public abstract class AbstractDataLoad
	{
		internal abstract void Prepare();

		internal abstract void Bind(DataLoader loader);

		internal abstract bool TryFillQueue(Queue<PathNode> queue, int count);
	}
}
