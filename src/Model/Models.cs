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
        public int StartNode = -1, EndNode = -1, GroupIndex;
        public Point3d StartPoint, EndPoint;
        public double Radius;
        public readonly List<double> Stations = new List<double>();
    }

    public sealed class PipelineNetwork
    {
        public int ArrowCount, LinkCount, NearbyLinkCount;
        public FlowGraph Graph = new FlowGraph();
        public readonly List<PipeSegment> Segments = new List<PipeSegment>();
        /// <summary>
        /// Maps each part that got a group to that group's index in Graph.Groups, whether or not it
        /// has a segment.
        /// </summary>
        public readonly Dictionary<ObjectId, int> GroupIndexByEntity = new Dictionary<ObjectId, int>();
        public readonly List<ObjectId> UnassignedArrowIds = new List<ObjectId>();
        public readonly List<string> Warnings = new List<string>();
    }
}
