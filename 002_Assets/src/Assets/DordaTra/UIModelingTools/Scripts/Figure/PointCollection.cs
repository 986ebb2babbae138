/*
 * Stores points by their Id and adds removal, copying and disposal to Dictionary. Clone relies on
 * Point.Clone keeping the Id, so the copies sit under the same keys. Remove disposes only when
 * asked and ignores unknown keys.
 */
using System.Collections.Generic;
using UnityEngine;


namespace DordaTra.SimpleDrawer
{
    public class PointCollection : Dictionary<int, Point>
    {
        public void Remove( int key, bool dispose )
        {
            if( !ContainsKey( key ) )
            {
                return;
            }
            Point point = this[key];
            base.Remove( key );
            if( dispose )
            {
                point.Dispose();
            }
        }
        public PointCollection Clone()
        {
            PointCollection clone = new PointCollection();
            foreach( Point p in this.Values )
            {
                Point copyP = p.Clone();
                clone.Add( copyP.Id, copyP );
            }
            return clone;
        }
        public void Dispose()
        {
            foreach( var point in Values )
            {
                point.Dispose();
            }
            Clear();
        }
    }
}
