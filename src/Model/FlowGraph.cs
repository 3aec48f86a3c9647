/*
 * Holds groups of endpoint nodes and an undirected set of links between nodes of different groups,
 * then works out which nodes are inlets and which are outlets. Links come from TryLink or from
 * ConnectNearbyRoots, which pairs unlinked nodes that are close and face each other.
 * ConnectNearbyRoots and AssignGroupArrow read node directions, which AlignGroupDirections fills
 * or flips, so it affects them only if it runs first. AssignGroupArrow seeds roles from a flow
 * vector, and Solve spreads them: each role set is queued, gives its linked neighbours the
 * opposite role and may complete its own group, and heuristics add seeds when the queue runs dry.
 * Roles are never reset, and a contradicting assignment only raises ConflictCount;
 * GetFlowDirection then turns the roles of two nodes into a direction.
 */
using System;
using System.Collections.Generic;

namespace AlreNex.FlowArrows.Model;

// ════════════════════════════════════════════════════════════════════════════
//  VEKTÖR + AKIŞ GRAFİĞİ + YÖN YAYILIMI
// ════════════════════════════════════════════════════════════════════════════

/// <summary>Bir ucun akıştaki rolü.</summary>
public enum FlowSide
{
    Outlet = -1,
    /// <summary>
    /// Unknown is the default role, and SetRole replaces only this value, so a role once set stays.
    /// </summary>
    Unknown = 0,
    Inlet = 1,
}

/// <summary>Küçük bir 3B vektör (XY + Z).</summary>
public struct Vector3
{
    public double X;
    public double Y;
    public double Z;

    public Vector3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3 operator *(Vector3 v, double s) => new(v.X * s, v.Y * s, v.Z * s);

    public double Dot(Vector3 other) => X * other.X + Y * other.Y + Z * other.Z;
    public double Magnitude => Math.Sqrt(X * X + Y * Y + Z * Z);

    public Vector3 Normalized()
    {
        double len = Magnitude;
        // Vectors shorter than 1e-12 normalize to zero. Callers detect that with Magnitude < 0.5,
        // since any other result has length 1.
        return len < 1e-12 ? new Vector3(0, 0, 0) : new Vector3(X / len, Y / len, Z / len);
    }

    public override string ToString() =>
        Labels.w() + X.ToString(Labels.X()) + Labels.x() + Y.ToString(Labels.X()) + Labels.x() + Z.ToString(Labels.X()) + Labels.Y();
}

/// <summary>Bir grubun bağlantı ucu.</summary>
public sealed class FlowNode
{
    /// <summary>
    /// Index equals the node's position in Nodes, and GroupId equals its group's position in
    /// Groups; every lookup in FlowGraph indexes the lists by these.
    /// </summary>
    public int Index;
    public int GroupId;
    public string Label = null!;
    public Vector3 Position;
    /// <summary>
    /// The direction has unit length after AddNode, or is zero when given zero; a zero direction
    /// turns off the facing test in ConnectNearbyRoots.
    /// </summary>
    public Vector3 Direction;
    public FlowSide Role = FlowSide.Unknown;
    /// <summary>
    /// These are the indexes of linked nodes; TryLink adds each link to both ends.
    /// </summary>
    public readonly List<int> Neighbors = new();
}

/// <summary>Uçları bir arada tutan grup.</summary>
public sealed class FlowGroup
{
    public int Index;
    public object Tag = null!;
    public string Name = null!;
    /// <summary>
    /// A disabled group still takes roles from links and from AssignGroupArrow, but CompleteGroup
    /// and the three seeding heuristics skip it.
    /// </summary>
    public bool Enabled = true;

    /// <summary>
    /// These are indexes into Nodes, in the order AddNode was called.
    /// </summary>
    public readonly List<int> Members = new();
}

/// <summary>
/// Grupları ve uçlarını toplar, yakın uçları birbirine bağlar ve
/// giriş/çıkış rollerini bağlantılar ve gruplar üzerinden yayar.
/// </summary>
public sealed class FlowGraph
{
    public readonly List<FlowGroup> Groups = new();
    public readonly List<FlowNode> Nodes = new();
    /// <summary>
    /// There is one key per unordered node pair, so a link is stored only once.
    /// </summary>
    private readonly HashSet<long> linkKeys = new();
    /// <summary>
    /// Holds nodes whose role was just set and whose neighbours and group have not yet been
    /// updated.
    /// </summary>
    private readonly Queue<int> pending = new();

    /// <summary>
    /// Counts requests to give a node the role opposite to the one it already has; it is never
    /// reset.
    /// </summary>
    public int ConflictCount { get; private set; }

    /// <summary>
    /// Incremented by each AssignGroupArrow call that returns true.
    /// </summary>
    public int SeededGroupCount { get; private set; }

    public FlowGroup AddGroup(string name, object tag, bool enabled = true)
    {
        // Index is taken from the list count before the group is added, so it matches the group's
        // position as long as groups are only appended.
        var group = new FlowGroup
        {
            Index = Groups.Count, Name = name, Tag = tag, Enabled = enabled,
        };
        Groups.Add(group);
        return group;
    }

    public FlowNode AddNode(FlowGroup group, string label, Vector3 position, Vector3 direction)
    {
        var node = new FlowNode
        {
            Index = Nodes.Count, GroupId = group.Index, Label = label, Position = position, Direction = direction.Normalized(),
        };
        Nodes.Add(node);
        group.Members.Add(node.Index);
        return node;
    }

    public bool TryLink(int first, int second)
    {
        // Indexes must be below Nodes.Count; only negative indexes and a node linked to itself are
        // checked here.
        if (first == second || first < 0 || second < 0)
        {
            return false;
        }
        if (Nodes[first].GroupId == Nodes[second].GroupId)
        {
            return false; // aynı grup
        }
        // The smaller index goes in the high 32 bits and the larger in the low ones. Example:
        // (3,7) and (7,3) both give 12884901895, so a second call for the same pair returns false.
        long key = first < second ? ((long)first << 32) | (uint)second : ((long)second << 32) | (uint)first;
        if (!linkKeys.Add(key))
        {
            return false;
        }
        Nodes[first].Neighbors.Add(second);
        Nodes[second].Neighbors.Add(first);
        return true;
    }

    // Uç yönlerini grup merkezinden dışa doğru belirle
    public void AlignGroupDirections(bool flipPairs = true)
    {
        foreach (FlowGroup group in Groups)
        {
            // A lone node would sit exactly on its group's centre, so groups with fewer than two
            // members are skipped.
            if (group.Members.Count < 2)
            {
                continue;
            }

            Vector3 center = default;
            foreach (int member in group.Members)
            {
                center += Nodes[member].Position;
            }
            // The centre is the mean position. Example: members at (0,0,0) and (10,0,0) give
            // (5,0,0), and the node at (10,0,0) gets the outward direction (1,0,0).
            center *= 1.0 / group.Members.Count;

            foreach (int member in group.Members)
            {
                FlowNode node = Nodes[member];
                Vector3 offset = node.Position - center;
                double distance = offset.Magnitude;
                if (distance < 1e-9)
                {
                    continue;
                }

                Vector3 outward = offset.Normalized();
                // A node with no direction takes the outward one; a node sitting on the centre
                // keeps its own.
                if (node.Direction.Magnitude < 1e-9)
                {
                    node.Direction = outward;
                    continue;
                }

                // İki uçlu grupta merkeze bakan yönü ters çevir
                if (flipPairs && group.Members.Count == 2 && node.Direction.Dot(outward) < -0.7)
                {
                    // The flip applies only in two-member groups, and only when the direction is
                    // within about 45° of pointing at the centre (dot below -0.7); larger groups
                    // keep their directions.
                    node.Direction = -node.Direction;
                }
            }
        }
    }

    // Bağlantısız yakın uçları birbirine bağla
    public int ConnectNearbyRoots(double tolerance)
    {
        int linked = 0;

        // Roots are the nodes unlinked at the start of the call. The list is not updated, so a
        // node linked here can still link to further roots later in the same call.
        var roots = new List<FlowNode>();
        foreach (FlowNode node in Nodes)
        {
            if (node.Neighbors.Count == 0)
            {
                roots.Add(node);
            }
        }
        // Sorting by X lets the inner loop stop once the X gap exceeds the tolerance, since the
        // full distance can only be larger.
        roots.Sort((p, q) => p.Position.X.CompareTo(q.Position.X));

        for (int i = 0; i < roots.Count; i++)
        {
            for (int j = i + 1; j < roots.Count && roots[j].Position.X - roots[i].Position.X <= tolerance; j++)
            {
                FlowNode first = roots[i];
                FlowNode second = roots[j];
                if (first.GroupId == second.GroupId)
                {
                    continue;
                }
                if ((first.Position - second.Position).Magnitude > tolerance)
                {
                    continue;
                }
                // Yönleri birbirine karşıt olmayan uçlar bağlanmaz
                if (first.Direction.Magnitude > 0 && second.Direction.Magnitude > 0 && first.Direction.Dot(second.Direction) > -0.7)
                {
                    // The test applies only when both directions are non-zero, and then their dot
                    // product must be -0.7 or less. Example: (1,0,0) and (-1,0,0) give -1 and
                    // link; (1,0,0) and (0,1,0) give 0 and are skipped.
                    continue;
                }
                if (TryLink(first.Index, second.Index))
                {
                    linked++;
                }
            }
        }

        return linked;
    }

    /// <summary>
    /// The first role set wins and is queued for Propagate. Setting the same role again does
    /// nothing, and the opposite role only raises ConflictCount.
    /// </summary>
    private void SetRole(int index, FlowSide side)
    {
        FlowNode node = Nodes[index];
        if (node.Role == FlowSide.Unknown)
        {
            node.Role = side;
            pending.Enqueue(index);
            return;
        }

        if (node.Role != side)
        {
            // Çelişen yön ataması
            ConflictCount++;
        }
    }

    // Verilen akış yönüne göre grubun giriş ve çıkış uçlarını belirle
    public bool AssignGroupArrow(int groupIndex, Vector3 flow)
    {
        FlowGroup group = Groups[groupIndex];
        Vector3 axis = flow.Normalized();
        // A zero flow normalizes to zero, so this check catches it; groupIndex must be a valid
        // position in Groups.
        if (group.Members.Count == 0 || axis.Magnitude < 0.5)
        {
            return false;
        }

        int inlet = -1;
        int outlet = -1;
        double bestAgainst = double.NegativeInfinity;
        double bestAlong = double.NegativeInfinity;
        // The inlet is the member facing most against the flow and the outlet the one facing most
        // along it. Ties go to the earlier member because the comparisons are strict.
        foreach (int i in group.Members)
        {
            double dot = Nodes[i].Direction.Dot(axis);
            if (-dot > bestAgainst)
            {
                bestAgainst = -dot;
                inlet = i;
            }
            if (dot > bestAlong)
            {
                bestAlong = dot;
                outlet = i;
            }
        }

        // A side is assigned only above 0.3, roughly within 72° of the axis. Example: members
        // facing (-1,0,0) and (1,0,0) with flow (2,0,0) make the first the inlet and the second
        // the outlet, both scoring 1.
        if (inlet >= 0 && bestAgainst > 0.3)
        {
            SetRole(inlet, FlowSide.Inlet);
        }
        // The check outlet != inlet keeps one node from getting both roles.
        if (outlet >= 0 && outlet != inlet && bestAlong > 0.3)
        {
            SetRole(outlet, FlowSide.Outlet);
        }

        // The group counts as seeded when either side passed the threshold, even if SetRole
        // recorded a conflict instead of a role.
        if (bestAgainst <= 0.3 && bestAlong <= 0.3)
        {
            return false;
        }
        SeededGroupCount++;
        return true;
    }

    // Yönleri yay; ilerleme kalmayınca yeni tohum dene
    public void Solve()
    {
        // Each pass empties the queue, then tries the heuristics in order; || stops at the first
        // one that seeds something, and the loop ends when none does. Every seed turns an Unknown
        // node into a role and roles never go back, so there are at most Nodes.Count seeds.
        do
        {
            Propagate();
        } while (SeedOutletsFromSingleInlet() || SeedInletOppositeOutlet() || SeedSingleLinkedInlet());
    }

    private void Propagate()
    {
        while (pending.Count > 0)
        {
            FlowNode start = Nodes[pending.Dequeue()];
            foreach (int i in start.Neighbors)
            {
                // A linked neighbour gets the opposite role, so an outlet of one group meets an
                // inlet of the next.
                SetRole(i, start.Role == FlowSide.Inlet ? FlowSide.Outlet : FlowSide.Inlet);
            }
            // The node's own group is then checked for a single remaining unknown.
            CompleteGroup(Groups[start.GroupId]);
        }
    }

    private void CountRoles(FlowGroup group, out int inlets, out int outlets, out int unknown)
    {
        inlets = outlets = unknown = 0;
        foreach (int i in group.Members)
        {
            FlowSide side = Nodes[i].Role;
            if (side == FlowSide.Outlet)
            {
                outlets++;
            }
            else if (side == FlowSide.Inlet)
            {
                inlets++;
            }
            else
            {
                unknown++;
            }
        }
    }

    /// <summary>Grupta tek bilinmeyen uç kaldıysa rolünü diğerlerine göre tamamla.</summary>
    private void CompleteGroup(FlowGroup group)
    {
        if (!group.Enabled || group.Members.Count < 2)
        {
            return;
        }

        CountRoles(group, out int inlets, out int outlets, out int unknown);
        // Only a group with exactly one unknown member, whose known roles are all of one kind, is
        // completed. Example: two inlets and one unknown make the unknown an outlet; one inlet,
        // one outlet and one unknown are left alone.
        if (unknown != 1)
        {
            return;
        }

        FlowSide side;
        if (outlets == 0 && inlets > 0)
        {
            side = FlowSide.Outlet;
        }
        else if (inlets == 0 && outlets > 0)
        {
            side = FlowSide.Inlet;
        }
        else
        {
            return;
        }

        foreach (int i in group.Members)
        {
            if (Nodes[i].Role == FlowSide.Unknown)
            {
                SetRole(i, side);
            }
        }
    }

    /// <summary>Tek girişli grupta bilinmeyen tüm uçları çıkış yap.</summary>
    private bool SeedOutletsFromSingleInlet()
    {
        foreach (var group in Groups)
        {
            // A group qualifies with three or more members, exactly one inlet and at least one
            // unknown; every unknown then becomes an outlet. Only the first matching group is
            // seeded per call.
            if (!group.Enabled || group.Members.Count < 3)
            {
                continue;
            }
            CountRoles(group, out int inlets, out int outlets, out int unknown);
            if (inlets != 1 || unknown < 1)
            {
                continue;
            }
            foreach (int i in group.Members)
            {
                if (Nodes[i].Role == FlowSide.Unknown)
                {
                    SetRole(i, FlowSide.Outlet);
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>Tek çıkışlı ve girişsiz grupta çıkışa en ters bakan bağlı ucu giriş yap.</summary>
    private bool SeedInletOppositeOutlet()
    {
        foreach (var group in Groups)
        {
            if (!group.Enabled || group.Members.Count < 3)
            {
                continue;
            }
            CountRoles(group, out int inlets, out int outlets, out int unknown);
            if (outlets != 1 || inlets != 0 || unknown < 1)
            {
                continue;
            }

            FlowNode outlet = null!;
            // There is exactly one outlet here, so this loop finds it.
            foreach (int i in group.Members)
            {
                if (Nodes[i].Role == FlowSide.Outlet)
                {
                    outlet = Nodes[i];
                }
            }

            int candidate = -1;
            // Çıkışa en ters bakan ucu seç
            double best = -0.9;
            foreach (int i in group.Members)
            {
                if (Nodes[i].Role != FlowSide.Unknown || Nodes[i].Neighbors.Count == 0)
                {
                    continue;
                }
                double dot = Nodes[i].Direction.Dot(outlet.Direction);
                if (dot < best)
                {
                    best = dot;
                    candidate = i;
                }
            }

            if (candidate >= 0)
            {
                SetRole(candidate, FlowSide.Inlet);
                return true;
            }
        }
        return false;
    }

    private bool SeedSingleLinkedInlet()
    {
        foreach (var group in Groups)
        {
            if (!group.Enabled || group.Members.Count < 3)
            {
                continue;
            }
            CountRoles(group, out int inlets, out int outlets, out int unknown);
            // Applies to groups with three or more members, at least one outlet and no inlet.
            if (!(outlets >= 1 && inlets == 0 && unknown >= 1))
            {
                continue;
            }

            int candidate = -1;
            int count = 0;
            foreach (int i in group.Members)
            {
                if (Nodes[i].Role == FlowSide.Unknown && Nodes[i].Neighbors.Count > 0)
                {
                    candidate = i;
                    count++;
                }
            }

            // Only when exactly one unknown member is linked does it become the inlet; with two or
            // more linked unknowns the group is skipped.
            if (count == 1)
            {
                SetRole(candidate, FlowSide.Inlet);
                return true;
            }
        }
        return false;
    }

    // İki uç arasındaki akış yönünü döndür; belirsiz ya da çelişkiliyse null
    public Vector3? GetFlowDirection(int fromIndex, int toIndex)
    {
        FlowNode start = Nodes[fromIndex];
        FlowNode end = Nodes[toIndex];
        // The axis runs from the first node to the second, and coinciding nodes give null.
        Vector3 axis = (end.Position - start.Position).Normalized();
        if (axis.Magnitude < 0.5)
        {
            return null;
        }

        int sign = 0;
        // An inlet at the first node or an outlet at the second points flow along the axis, and
        // the reverse pair points against it; one of each gives null. Example: a first node at
        // (0,0,0) as inlet and a second at (0,0,5) with unknown role give (0,0,1).
        if (start.Role == FlowSide.Inlet || end.Role == FlowSide.Outlet)
        {
            sign = 1;
        }
        if (start.Role == FlowSide.Outlet || end.Role == FlowSide.Inlet)
        {
            if (sign == 1)
            {
                return null;
            }
            sign = -1;
        }
        return sign == 0 ? null : axis * sign;
    }
}
