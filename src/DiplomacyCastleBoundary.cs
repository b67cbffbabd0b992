/*
 * Builds per-player castle boundaries from an 800 by 800 tile ownership grid and tests world
 * positions against them. Observe records tiles and links same-owner neighbours into 8-connected
 * components through a union-find. Once NativeCursor reaches the grid size, repeated StepGeometry
 * calls do three things: they scan the grid in slices, keep the components that lie near or around
 * their owner's keep, and merge each player's kept hulls into one DiplomacyCastleBoundary.
 * ContainsWorld accepts a world position inside that hull or within 3.5 local tiles of its
 * outline.
 */
namespace StrongholdEuropeDE.Runtime {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Point = DiplomacyCastleBoundary.Point;

    // A keep door is the castle color's local tile (x + y * 800).  Eight world
    // positions span exactly one local tile, so both scales use the same
    // zero-based 0.5 boundary-center convention.
    internal sealed class DiplomacyCastleBoundary {
        internal struct Point {
            internal int X, Y;
            internal Point(int x, int y) {
                X = x;
                Y = y;
            }
        }
        private readonly Point[] _hull;
        internal DiplomacyCastleBoundary(List<Point> points) {
            _hull = Hull(points);
        }
        /// <summary>
        /// The 0.5 shift maps world 4, the centre of tile 0, to 0.0 and world 12 to 1.0. A point
        /// counts as inside when it lies within 3.5 tiles (squared distance 12.25) of any edge, or
        /// when a hull of at least three vertices has it on the left of every edge. A one-point
        /// hull becomes a 3.5-tile circle, and a two-point hull becomes a capsule around its
        /// segment.
        /// </summary>
        internal bool ContainsWorld(int worldX, int worldY) {
            double px = worldX / 8.0 - 0.5, py = worldY / 8.0 - 0.5;
            if (_hull.Length == 0) {
                return false;
            }

            bool convexInterior = _hull.Length >= 3;
            for (int i = 0; i < _hull.Length; i++) {
                Point a = _hull[i], b = _hull[(i + 1) % _hull.Length];
                double rx = b.X - a.X, ry = b.Y - a.Y;
                // A negative cross product puts the point right of this counterclockwise edge, so
                // it is outside the hull. The loop goes on so that the distance test can still
                // accept it.
                if (rx * (py - a.Y) - ry * (px - a.X) < 0.0) {
                    convexInterior = false;
                }
                double lengthSquared = rx * rx + ry * ry;
                // Clamping the projection fraction to 0..1 keeps the nearest point on the segment
                // itself. A zero-length edge uses its start point.
                double fraction = lengthSquared == 0.0 ? 0.0 :
                    Math.Max(0.0, Math.Min(1.0,
                    ((px - a.X) * rx + (py - a.Y) * ry) / lengthSquared));
                double dx = px - (a.X + fraction * rx), dy = py - (a.Y + fraction * ry);
                if (dx * dx + dy * dy <= 12.25) {
                    return true;
                }
            }

            return convexInterior;
        }
        /// <summary>
        /// Twice the signed area of the triangle: positive when c is left of a to b, and zero when
        /// the three points are collinear. Widening to long keeps the products from overflowing
        /// int.
        /// </summary>
        internal static long Cross(Point a, Point b, Point c) {
            return (long)(b.X - a.X) * (c.Y - a.Y) -
                (long)(b.Y - a.Y) * (c.X - a.X);
        }
        /// <summary>
        /// Monotone chain over a sorted copy. The lower hull is built left to right and the upper
        /// hull right to left, popping any point that is not a strict left turn. Collinear points
        /// are therefore dropped and the result runs counterclockwise. Example:
        /// (0,0),(0,1),(1,0),(1,1) gives (0,0),(1,0),(1,1),(0,1).
        /// </summary>
        internal static Point[] Hull(List<Point> source) {
            if (source.Count == 0) {
                return new Point[0];
            }

            var points = new List<Point>(source);
            points.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
            var hull = new List<Point>();
            foreach (Point p in points) {
                if (hull.Count > 0 && hull[hull.Count - 1].X == p.X &&
                    hull[hull.Count - 1].Y == p.Y) {
                    continue;
                }

                while (hull.Count >= 2 && Cross(hull[hull.Count - 2],
                    hull[hull.Count - 1], p) <= 0) {
                    hull.RemoveAt(hull.Count - 1);
                }

                hull.Add(p);
            }

            int lower = hull.Count;
            for (int i = points.Count - 2; i >= 0; i--) {
                Point p = points[i];
                while (hull.Count > lower && Cross(hull[hull.Count - 2],
                    hull[hull.Count - 1], p) <= 0) {
                    hull.RemoveAt(hull.Count - 1);
                }

                hull.Add(p);
            }

            // The upper pass ends on the first sorted point, which already opens the hull. A
            // single distinct point stays as a one-point hull.
            if (hull.Count > 1) {
                hull.RemoveAt(hull.Count - 1);
            }

            return hull.ToArray();
        }
        /// <summary>
        /// Points on an edge count as enclosed. Fewer than three vertices enclose nothing.
        /// </summary>
        internal static bool Encloses(Point[] hull, Point keep) {
            if (hull.Length < 3) {
                return false;
            }

            for (int i = 0; i < hull.Length; i++) {
                if (Cross(hull[i], hull[(i + 1) % hull.Length], keep) < 0) {
                    return false;
                }
            }

            return true;
        }
    }

    internal sealed class DiplomacyCastleBoundaryBuilder {
        internal const int Width = 800;
        private readonly byte[] _owners = new byte[Width * Width];
        /// <summary>
        /// Stores the parent index plus one, so the default 0 never reads as a valid parent.
        /// Observe makes each tile its own root.
        /// </summary>
        private readonly int[] _parents = new int[Width * Width];
        private readonly Dictionary<int, Component> _components =
            new Dictionary<int, Component>();
        private readonly Point?[] _keeps;
        private readonly List<Point>[] _chosen = new List<Point>[9];
        internal readonly DiplomacyCastleBoundary[] Result =
            new DiplomacyCastleBoundary[9];
        private IEnumerator<Component> _componentIterator;
        private int _geometryCursor, _finishPlayer = 1;
        /// <summary>
        /// This class only reads it. StepGeometry does nothing until it reaches all 640,000 tiles.
        /// </summary>
        internal int NativeCursor;
        internal bool Complete { get; private set; }
        internal DiplomacyCastleBoundaryBuilder(Point?[] keeps) {
            _keeps = (Point?[])keeps.Clone();
            for (int p = 1; p <= 8; p++) {
                _chosen[p] = new List<Point>();
            }
        }
        /// <summary>
        /// Links the tile only to its left, upper-left, upper and upper-right neighbours of the
        /// same owner, which are the ones earlier in row-major order. Feeding tiles in increasing
        /// index order therefore joins each 8-connected same-owner region. Owners outside 1 to 8
        /// and out-of-range coordinates are ignored.
        /// </summary>
        internal void Observe(int x, int y, int owner) {
            if (owner < 1 || owner > 8 || x < 0 || y < 0 ||
                x >= Width || y >= Width) {
                return;
            }

            int here = y * Width + x;
            _owners[here] = (byte)owner;
            _parents[here] = here + 1;
            if (x > 0) {
                Join(here, here - 1);
            }

            if (y > 0) {
                Join(here, here - Width);
                if (x > 0) {
                    Join(here, here - Width - 1);
                }

                if (x + 1 < Width) {
                    Join(here, here - Width + 1);
                }
            }
        }
        /// <summary>
        /// Each visited tile is repointed to its grandparent on the way up, which shortens later
        /// lookups.
        /// </summary>
        private int Root(int index) {
            int parent = _parents[index] - 1;
            while (parent != index) {
                int next = _parents[parent] - 1;
                _parents[index] = next + 1;
                index = parent;
                parent = next;
            }

            return index;
        }
        /// <summary>
        /// The smaller index becomes the root, so a component's root is its lowest tile index.
        /// </summary>
        private void Join(int first, int second) {
            if (_owners[first] != _owners[second]) {
                return;
            }

            int a = Root(first), b = Root(second);
            if (a != b) {
                _parents[Math.Max(a, b)] = Math.Min(a, b) + 1;
            }
        }
        /// <summary>
        /// Each call does one bounded slice. First it scans up to budget tiles, at least one. Then
        /// it checks up to 16 components per call. After that, each call finalises one player, and
        /// the call after player 8 sets Complete.
        /// </summary>
        internal void StepGeometry(int budget) {
            if (Complete || NativeCursor < _owners.Length) {
                return;
            }

            if (_geometryCursor < _owners.Length) {
                int stop = Math.Min(_owners.Length, _geometryCursor + Math.Max(1, budget));
                for (; _geometryCursor < stop; _geometryCursor++) {
                    int here = _geometryCursor, owner = _owners[here];
                    if (owner == 0 || !_keeps[owner].HasValue) {
                        continue;
                    }
                    // Rows keeps only each row's leftmost and rightmost tile. Every tile lies
                    // between these two, so the hull of those endpoints equals the hull of the
                    // whole component.
                    int root = Root(here), x = here % Width, y = here / Width;
                    if (!_components.TryGetValue(root, out Component component)) {
                        component = new Component { Owner = owner };
                        _components.Add(root, component);
                    }
                    component.MinX = Math.Min(component.MinX, x);
                    component.MaxX = Math.Max(component.MaxX, x);
                    component.MinY = Math.Min(component.MinY, y);
                    component.MaxY = Math.Max(component.MaxY, y);
                    Point keep = _keeps[owner].Value;
                    long dx = x - keep.X, dy = y - keep.Y;
                    component.KeepDistance = Math.Min(
                        component.KeepDistance, dx * dx + dy * dy);
                    if (!component.Rows.TryGetValue(y, out int[] bounds)) {
                        component.Rows.Add(y, new[] { x, x });
                    } else {
                        bounds[0] = Math.Min(bounds[0], x);
                        bounds[1] = Math.Max(bounds[1], x);
                    }
                }
                return;
            }

            if (_componentIterator == null) {
                _componentIterator = _components.Values.GetEnumerator();
            }

            for (int step = 0; step < 16; step++) {
                if (!_componentIterator.MoveNext()) {
                    if (_finishPlayer <= 8) {
                        int player = _finishPlayer++;
                        if (_chosen[player].Count > 0) {
                            Result[player] = new DiplomacyCastleBoundary(_chosen[player]);
                        }
                        return;
                    }

                    Complete = true;
                    _componentIterator.Dispose();
                    return;
                }

                Component component = _componentIterator.Current;
                Point keep = _keeps[component.Owner].Value;
                // 576 is 24 squared, so any tile within 24 local tiles of the keep accepts the
                // component outright. Otherwise the keep must be in the bounding box and then
                // enclosed by the hull.
                bool keepIsHere = component.KeepDistance <= 576L;
                bool keepInBounds = keep.X >= component.MinX &&
                    keep.X <= component.MaxX && keep.Y >= component.MinY &&
                    keep.Y <= component.MaxY;
                if (!keepIsHere && !keepInBounds) {
                    continue;
                }

                var points = new List<Point>();
                foreach (KeyValuePair<int, int[]> row in component.Rows) {
                    points.Add(new Point(row.Value[0], row.Key));
                    points.Add(new Point(row.Value[1], row.Key));
                }
                Point[] hull = DiplomacyCastleBoundary.Hull(points);
                if (keepIsHere || DiplomacyCastleBoundary.Encloses(hull, keep)) {
                    // Accepted hulls of one player are pooled. The final Hull call merges them
                    // into a single convex outline that also spans the gaps between them.
                    _chosen[component.Owner].AddRange(hull);
                }
            }
        }
        private sealed class Component {
            internal int Owner;
            internal int MinX = Width, MinY = Width, MaxX, MaxY;
            internal long KeepDistance = long.MaxValue;
            internal readonly Dictionary<int, int[]> Rows = new Dictionary<int, int[]>();
        }
    }
}
