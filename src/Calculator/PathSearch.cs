/*
 * Groups the working state of one search run under a numeric key: a dirty flag, a best value,
 * per-id cost, distance, parent and heuristic maps, id lists, and lists of id-plus-two-number
 * tuples. Every collection starts empty, and the class has no behavior of its own.
 */
using System.Collections.Generic;

namespace Calculator
{
    internal sealed class PathSearch
    {
        public long Key;

        public bool IsDirty;

        /// <summary>
        /// Starts as NaN rather than zero, so every ordered comparison against it is false until a
        /// real value is stored; test it with double.IsNaN.
        /// </summary>
        public double BestValue = double.NaN;

        public Dictionary<long, double> Costs = new Dictionary<long, double>();

        public Dictionary<long, double> Distances = new Dictionary<long, double>();

        public Dictionary<long, long> Parents = new Dictionary<long, long>();

        public List<long> Open = new List<long>();

        public List<long> Closed = new List<long>();

        public List<long> Path = new List<long>();

        public List<long> Visited = new List<long>();

        public List<(long, double, double)> Edges = new List<(long, double, double)>();

        public List<(long, double, double)> Candidates = new List<(long, double, double)>();

        public Dictionary<long, double> Heuristics = new Dictionary<long, double>();

        public List<(long, double, double)> Neighbors = new List<(long, double, double)>();
    }
}
