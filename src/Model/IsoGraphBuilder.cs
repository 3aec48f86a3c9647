/*
 * Builds a solved flow graph from the Plant 3D parts in model space. BuildGraph gives each part a
 * group and each distinct port a node, and records pipes as segments with a radius and interior
 * stations. It then links nodes through ConnectionManager connections and joins nearby roots,
 * using a tolerance based on the average pipe radius. Arrow symbols are set aside during the scan
 * and are matched to a group only after linking, so that their direction can be applied before
 * Solve runs. Unmatched arrows and a failed ConnectionManager are recorded on the returned network
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.PnP3dObjects;

namespace AlreNex.FlowArrows.Model
{
    public static class IsoGraphBuilder
    {
        /// <summary>
        /// The key is the entity handle plus the trimmed port name, joined by a Labels separator,
        /// and a null name uses another Labels value instead. The dictionary that stores these keys
        /// ignores case, so two names that differ only in case on one entity share a key.
        /// </summary>
        private static string MakePortKey(ObjectId entityId, string portName) => entityId.Handle.ToString() + Labels.k() + (portName ?? Labels.L()).Trim();

        private static Vector3 ToVector(Point3d point) => new Vector3(point.X, point.Y, point.Z);

        private static Vector3 ToVector(Vector3d vector) => new Vector3(vector.X, vector.Y, vector.Z);

        /// <summary>
        /// Needs a transaction that is already open on the database, and every object is opened
        /// ForRead. The steps must run in order: all groups and nodes must exist before connections
        /// are resolved, links come before AlignGroupDirections and ConnectNearbyRoots, and arrows
        /// are assigned just before Solve.
        /// </summary>
        public static PipelineNetwork BuildGraph(Database database, Transaction transaction, MarkerSettings settings)
        {
            PipelineNetwork network = new PipelineNetwork();
            FlowGraph graph = network.Graph;
            // ResolvePortNode uses this map to turn connection ends into node indices.
            Dictionary<string, int> portNodes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Arrows are only assigned after the scan, because the groups they point at must exist
            // and be linked first.
            List<ObjectId> arrowIds = new List<ObjectId>();
            RXClass partClass = RXObject.GetClass(typeof(Part));
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            foreach (ObjectId entityId in modelSpace) {
                // The class check runs before GetObject, so entities that are not Parts are never
                // opened.
                if (!entityId.IsErased && entityId.ObjectClass.IsDerivedFrom(partClass)) {
                    Part part;
                    try {
                        part = transaction.GetObject(entityId, OpenMode.ForRead) as Part;
                    }
                    catch {
                        // A part that fails to open is skipped and gets no group.
                        continue;
                    }
                    if (part == null) {
                        continue;
                    }
                    if (part is IsoArrowSymbol) {
                        arrowIds.Add(entityId);
                        continue;
                    }
                    // These symbol and annotation parts get no group, so no arrow or connection
                    // can resolve to them.
                    if (part is IsoSymbol || part is Support || part is CenterOfGravity) {
                        continue;
                    }
                    // Equipment and parts of an excluded size type still get a group and nodes,
                    // but the group is marked not enabled. FindArrowGroup's last fallback skips
                    // such groups.
                    bool enabled = !(part is Equipment) && !IsExcludedPart(part);
                    string name = part.GetType().Name;
                    FlowGroup group = graph.AddGroup(name, entityId, enabled);
                    // This map drives the connection loop, the position fallback in
                    // ResolvePortNode and the arrow matching.
                    network.GroupIndexByEntity[entityId] = group.Index;
                    PortCollection ports = null;
                    try {
                        ports = part.GetPorts(PortType.All);
                    }
                    catch {
                    }
                    if (ports == null) {
                        // A part whose ports can't be read keeps an empty group, and for a pipe
                        // this also means no segment is recorded.
                        continue;
                    }
                    // The signatures are kept per part. A port listed twice under one name, or an
                    // unnamed port repeated at the same position and direction, produces only its
                    // first node.
                    HashSet<string> signatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (Port port in ports) {
                        try {
                            if (port == null || port.IsSymbolic || port.IsNull) {
                                continue;
                            }
                            string signature = GetPortSignature(port);
                            if (!signatures.Add(signature)) {
                                continue;
                            }
                            FlowNode node = graph.AddNode(group, port.Name, ToVector(port.Position), ToVector(port.Direction));
                            // An unnamed port still gets a node, but later it can only be reached
                            // through the position fallback in ResolvePortNode.
                            if (!string.IsNullOrEmpty(port.Name)) {
                                portNodes[MakePortKey(entityId, port.Name)] = node.Index;
                            }
                        }
                        catch {
                        }
                    }
                    if (!(part is Pipe pipe)) {
                        continue;
                    }
                    PipeSegment segment = new PipeSegment();
                    segment.EntityId = entityId;
                    segment.GroupIndex = group.Index;
                    try {
                        segment.StartPoint = pipe.StartPoint;
                        segment.EndPoint = pipe.EndPoint;
                        double outerDiameter = pipe.OuterDiameter;
                        double insulationDiameter = 0;
                        if (settings.UseInsulation) {
                            try {
                                insulationDiameter = pipe.InsulationDiameter;
                            }
                            catch {
                            }
                        }
                        // The radius is half the larger of the outer and insulation
                        // diameters. For example, an outer diameter of 100 and insulation of 160
                        // give 80.
                        segment.Radius = Math.Max(outerDiameter, insulationDiameter) / 2;
                    }
                    catch {
                        // If any pipe geometry read throws, the pipe gets no segment, though its
                        // group and nodes remain.
                        continue;
                    }
                    // Each pipe end is snapped to the nearest port node in its own group.
                    segment.StartNode = FindNearestNode(graph, group, ToVector(segment.StartPoint));
                    segment.EndNode = FindNearestNode(graph, group, ToVector(segment.EndPoint));
                    // A segment is kept only when both ends resolved to different nodes and the
                    // radius is positive.
                    if (segment.StartNode >= 0 && segment.EndNode >= 0 && segment.StartNode != segment.EndNode && segment.Radius > 0) {
                        Vector3d axis = segment.EndPoint - segment.StartPoint;
                        double length = axis.Length;
                        // A zero-length pipe still yields a segment, but one with no stations,
                        // because the direction cannot be normalised.
                        if (length > 1e-06) {
                            Vector3d direction = axis / length;
                            foreach (int member in group.Members) {
                                if (member != segment.StartNode && member != segment.EndNode) {
                                    Vector3 position = graph.Nodes[member].Position;
                                    // The station is the node's projection onto the pipe axis. For
                                    // example, a start of (0,0,0), an end of (100,0,0) and a node
                                    // at (40,5,0) give 40, which lies inside (0,100) and is added.
                                    // Nodes at or beyond either end are dropped.
                                    double station = (new Point3d(position.X, position.Y, position.Z) - segment.StartPoint).DotProduct(direction);
                                    if (station > 0 && station < length) {
                                        segment.Stations.Add(station);
                                    }
                                }
                            }
                        }
                        network.Segments.Add(segment);
                    }
                }
            }
            // If construction fails, a warning is recorded and connection linking is skipped.
            // FindArrowGroup then falls back to proximity alone.
            ConnectionManager connectionManager = null;
            try {
                connectionManager = new ConnectionManager();
            }
            catch (System.Exception ex) {
                network.Warnings.Add(Labels.l() + ex.Message);
            }
            if (connectionManager != null) {
                // Every group is visited, including those that are not enabled.
                foreach (KeyValuePair<ObjectId, int> entry in network.GroupIndexByEntity) {
                    ConnectionCollection connections = null;
                    try {
                        connections = connectionManager.GetConnections(entry.Key);
                    }
                    catch {
                    }
                    if (connections == null) {
                        continue;
                    }
                    foreach (Connection connection in connections) {
                        try {
                            // External connections are ignored, so only connections whose ends
                            // resolve through ResolvePortNode can form links.
                            if (connection == null || connection.IsExternal) {
                                continue;
                            }
                            // Each end is resolved separately, and a -1 on either side drops the
                            // connection.
                            int fromNode = ResolvePortNode(connection.ObjectId1, connection.Port1, portNodes, network, graph);
                            int toNode = ResolvePortNode(connection.ObjectId2, connection.Port2, portNodes, network, graph);
                            if (fromNode >= 0 && toNode >= 0 && graph.TryLink(fromNode, toNode)) {
                                // LinkCount counts only links that TryLink accepted.
                                network.LinkCount++;
                            }
                        }
                        catch {
                        }
                    }
                }
            }
            // Runs once all connection links are in place and before nearby roots are joined.
            graph.AlignGroupDirections(false);
            // With no segments the tolerance stays 0.5. Otherwise it is 2% of the average radius,
            // floored at 0.0001: radii of 50 and 30 average 40 and give 0.8.
            double tolerance = 0.5;
            if (network.Segments.Count > 0) {
                double total = 0;
                foreach (PipeSegment segment in network.Segments) {
                    total += segment.Radius;
                }
                tolerance = Math.Max(0.0001, total / network.Segments.Count * 0.02);
            }
            network.NearbyLinkCount = graph.ConnectNearbyRoots(tolerance);
            // ArrowCount includes every arrow found, whether it is assigned or not.
            network.ArrowCount = arrowIds.Count;
            foreach (ObjectId arrowId in arrowIds) {
                bool assigned = false;
                try {
                    IsoArrowSymbol arrow = (IsoArrowSymbol)transaction.GetObject(arrowId, OpenMode.ForRead);
                    Vector3d direction = GetArrowDirection(arrow);
                    int groupIndex = FindArrowGroup(connectionManager, arrowId, ((Part)arrow).Position, network);
                    // An arrow needs both a group and a non-zero direction, and AssignGroupArrow
                    // may still refuse it.
                    if (groupIndex >= 0 && direction.Length > 1e-09) {
                        assigned = graph.AssignGroupArrow(groupIndex, ToVector(direction));
                    }
                }
                catch {
                }
                // Any arrow that threw, found no group or was refused ends up here.
                if (!assigned) {
                    network.UnassignedArrowIds.Add(arrowId);
                }
            }
            // Solve runs last, after links, nearby roots and arrow directions are all set.
            graph.Solve();
            return network;
        }

        /// <summary>
        /// The direction comes from Direction first, then the symbol transform's X axis, then the
        /// ECS X axis. Each candidate must be longer than 1e-9, and a step that throws falls
        /// through to the next. If all fail, the world X axis is returned.
        /// </summary>
        private static Vector3d GetArrowDirection(IsoArrowSymbol arrow)
        {
            try {
                Vector3d direction = arrow.Direction;
                if (direction.Length > 1e-09) {
                    return direction;
                }
            }
            catch {
            }
            try {
                Vector3d xaxis = ((IsoSymbol)arrow).TransformMatrix.CoordinateSystem3d.Xaxis;
                if (xaxis.Length > 1e-09) {
                    return xaxis;
                }
            }
            catch {
            }
            try {
                Vector3d xaxis2 = ((Entity)arrow).Ecs.CoordinateSystem3d.Xaxis;
                if (xaxis2.Length > 1e-09) {
                    return xaxis2;
                }
            }
            catch {
            }
            return Vector3d.XAxis;
        }

        /// <summary>
        /// The port is found by name key first. Failing that, it is matched to the nearest node in
        /// the entity's group if that node lies within 0.01 of the port position: a port at
        /// (10,0,0) and a node at (10,0,0.005) match. Otherwise the result is -1.
        /// </summary>
        private static int ResolvePortNode(ObjectId entityId, Port port, Dictionary<string, int> portNodes, PipelineNetwork network, FlowGraph graph)
        {
            string name = GetPortName(port);
            if (!string.IsNullOrEmpty(name) && portNodes.TryGetValue(MakePortKey(entityId, name), out int node)) {
                return node;
            }
            if (port != null && network.GroupIndexByEntity.TryGetValue(entityId, out int groupIndex)) {
                try {
                    Vector3 position = ToVector(port.Position);
                    int nearest = FindNearestNode(graph, graph.Groups[groupIndex], position);
                    if (nearest >= 0 && (graph.Nodes[nearest].Position - position).Magnitude < 0.01) {
                        return nearest;
                    }
                }
                catch {
                }
            }
            return -1;
        }

        /// <summary>
        /// Named ports are identified by their trimmed name behind a Labels prefix. Unnamed ports
        /// are identified by position and direction, formatted with the invariant culture so the
        /// text does not change with the locale.
        /// </summary>
        private static string GetPortSignature(Port port)
        {
            string text = GetPortName(port);
            if (!string.IsNullOrWhiteSpace(text)) {
                return Labels.M() + text.Trim();
            }
            return string.Format(CultureInfo.InvariantCulture, Labels.m(), port.Position.X, port.Position.Y, port.Position.Z, port.Direction.X, port.Direction.Y, port.Direction.Z);
        }

        /// <summary>
        /// Pipes and connectors are never excluded. Other parts are checked by their size Type and
        /// then by the values of the property names listed in Labels, matched without regard to
        /// case. Any exception means the part is not excluded.
        /// </summary>
        private static bool IsExcludedPart(Part part)
        {
            if (part is Pipe || part is Connector) {
                return false;
            }
            try {
                PartSizeProperties partSizeProperties = part.PartSizeProperties;
                if (partSizeProperties == null) {
                    return false;
                }
                if (IsExcludedType(partSizeProperties.Type)) {
                    return true;
                }
                StringCollection propNames = partSizeProperties.PropNames;
                if (propNames == null) {
                    return false;
                }
                // The keys are tried in this fixed order, and the first matching value returns
                // true.
                foreach (string key in new string[] { Labels.N(), Labels.n(), Labels.O(), Labels.o(), Labels.P() }) {
                    foreach (string propName in propNames) {
                        if (!string.Equals(propName, key, StringComparison.OrdinalIgnoreCase)) {
                            continue;
                        }
                        object value = partSizeProperties.PropValue(propName);
                        if (value != null && IsExcludedType(Convert.ToString(value))) {
                            return true;
                        }
                    }
                }
            }
            catch {
            }
            return false;
        }

        /// <summary>
        /// Only letters and digits are kept, in lowercase, before comparing, so case, spaces and
        /// punctuation are ignored: "Ab-C 1" becomes "abc1". A null or blank type is never
        /// excluded.
        /// </summary>
        private static bool IsExcludedType(string type)
        {
            if (!string.IsNullOrWhiteSpace(type)) {
                StringBuilder stringBuilder = new StringBuilder(type.Length);
                for (int i = 0; i < type.Length; i++) {
                    char c = type[i];
                    if (char.IsLetterOrDigit(c)) {
                        stringBuilder.Append(char.ToLowerInvariant(c));
                    }
                }
                string text = stringBuilder.ToString();
                return text == Labels.p() || text == Labels.Q() || text == Labels.q();
            }
            return false;
        }

        /// <summary>
        /// The name getter may throw, and that case is turned into null so callers can treat it
        /// like a missing name.
        /// </summary>
        private static string GetPortName(Port port)
        {
            try {
                return port?.Name;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Scans the group's members linearly and returns -1 for an empty group. On equal distances
        /// the earlier member is kept.
        /// </summary>
        private static int FindNearestNode(FlowGraph graph, FlowGroup group, Vector3 point)
        {
            int result = -1;
            double best = double.MaxValue;
            foreach (int item in group.Members) {
                double distance = (graph.Nodes[item].Position - point).Magnitude;
                if (distance < best) {
                    best = distance;
                    result = item;
                }
            }
            return result;
        }

        /// <summary>
        /// Tries three methods in turn. First, any part connected to the arrow whose group has
        /// members. Second, the closest pipe segment within max(6 × radius, 25), so a radius of 10
        /// allows 60. Third, enabled groups with two or more members, measured along the line
        /// between their first two nodes within 1.5 × max(span, 20). Returns -1 if all three fail.
        /// </summary>
        private static int FindArrowGroup(ConnectionManager connectionManager, ObjectId arrowId, Point3d point, PipelineNetwork network)
        {
            if (connectionManager != null) {
                try {
                    ConnectionCollection connections = connectionManager.GetConnections(arrowId);
                    if (connections != null) {
                        foreach (Connection connection in connections) {
                            // Whichever side of the connection is not the arrow is taken as the
                            // connected part.
                            ObjectId partId = connection.ObjectId1 == arrowId ? connection.ObjectId2 : connection.ObjectId1;
                            if (network.GroupIndexByEntity.TryGetValue(partId, out int value) && network.Graph.Groups[value].Members.Count > 0) {
                                return value;
                            }
                        }
                    }
                }
                catch {
                }
            }
            int result = -1;
            double best = double.MaxValue;
            foreach (PipeSegment segment in network.Segments) {
                double distance = DistanceToSegment(point, segment.StartPoint, segment.EndPoint);
                double limit = Math.Max(segment.Radius * 6, 25);
                if (distance <= limit && distance < best) {
                    best = distance;
                    result = segment.GroupIndex;
                }
            }
            if (result >= 0) {
                return result;
            }
            // This step only runs when no segment matched, so best is still double.MaxValue here.
            foreach (FlowGroup group in network.Graph.Groups) {
                if (group.Enabled && group.Members.Count >= 2) {
                    Vector3 first = network.Graph.Nodes[group.Members[0]].Position;
                    Vector3 second = network.Graph.Nodes[group.Members[1]].Position;
                    double span = Math.Max((second - first).Magnitude, 20);
                    double distance = DistanceToSegment(point, new Point3d(first.X, first.Y, first.Z), new Point3d(second.X, second.Y, second.Z));
                    if (distance <= span * 1.5 && distance < best) {
                        best = distance;
                        result = group.Index;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Projects the point onto the segment and clamps the parameter to [0,1]. For example, a
        /// start of (0,0,0), an end of (10,0,0) and a point of (15,3,0) give t = 1.5, clamped to 1,
        /// so the distance is √34 ≈ 5.83. A degenerate segment measures to its start.
        /// </summary>
        private static double DistanceToSegment(Point3d point, Point3d start, Point3d end)
        {
            Vector3d span = end - start;
            double lengthSquared = span.DotProduct(span);
            if (lengthSquared < 1e-12) {
                return point.DistanceTo(start);
            }
            double t = (point - start).DotProduct(span) / lengthSquared;
            if (t < 0) {
                t = 0;
            }
            else if (t > 1) {
                t = 1;
            }
            return point.DistanceTo(start + span * t);
        }
    }
}
