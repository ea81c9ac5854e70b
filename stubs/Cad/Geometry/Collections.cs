// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.Geometry).
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class Point3dCollection : IEnumerable<Point3d>
    {
        private readonly List<Point3d> _items;

        public Point3dCollection() { _items = new List<Point3d>(); }
        public Point3dCollection(Point3d[] points) { _items = new List<Point3d>(points); }

        public int Add(Point3d value) { _items.Add(value); return _items.Count - 1; }
        public int Count => _items.Count;
        public Point3d this[int index] { get => _items[index]; set => _items[index] = value; }

        internal Point3dCollection Copy() => new Point3dCollection(_items.ToArray());

        public IEnumerator<Point3d> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Point2dCollection : IEnumerable<Point2d>
    {
        private readonly List<Point2d> _items = new List<Point2d>();

        public int Add(Point2d value) { _items.Add(value); return _items.Count - 1; }
        public int Count => _items.Count;

        public IEnumerator<Point2d> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Int32Collection : IEnumerable<int>
    {
        private readonly List<int> _items;

        public Int32Collection() { _items = new List<int>(); }
        public Int32Collection(int capacity) { _items = new List<int>(capacity); }

        public int Add(int value) { _items.Add(value); return _items.Count - 1; }
        public int Count => _items.Count;
        public int this[int index] { get => _items[index]; set => _items[index] = value; }

        internal Int32Collection Copy()
        {
            var c = new Int32Collection(_items.Count);
            c._items.AddRange(_items);
            return c;
        }

        public IEnumerator<int> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    // Viewport numbers for transient graphics; empty means every viewport.
    public partial class IntegerCollection
    {
    }
}
