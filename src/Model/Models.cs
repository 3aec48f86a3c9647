using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AlreNex.FlowArrows.Model
{
    /// <summary>
    /// Node indices use -1 as "not yet assigned".
    /// </summary>
    public sealed class PipeSegment
    {
        public ObjectId EntityId;
        public int StartNode = -1, EndNode = -1, Order;
        public Point3d StartPoint, EndPoint;
        public double Length;
        public readonly List<double> Stations = new List<double>();
    }

    public sealed class PipelineNetwork
    {
        public int LastBranchId, NodeCount, SkippedCount;
        public FlowGraph Totals = new FlowGraph();
        public readonly List<PipeSegment> Segments = new List<PipeSegment>();
        /// <summary>
        /// Maps each entity back to its position in Segments, so it must be kept in step with that
        /// list.
        /// </summary>
        public readonly Dictionary<ObjectId, int> SegmentIndexByEntity = new Dictionary<ObjectId, int>();
        public readonly List<ObjectId> EntityIds = new List<ObjectId>();
        public readonly List<string> Warnings = new List<string>();
    }
}
