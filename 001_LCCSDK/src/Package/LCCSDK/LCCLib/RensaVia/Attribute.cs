/*
 * A serializable named entry holding per-component min and max float arrays.
 */
using System;

namespace RensaVia
{
    [Serializable]
    public class Attribute
    {
        public string name;

        public float[] min;

        public float[] max;
    }
}
