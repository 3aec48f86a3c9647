/*
 * Exercises FlowGraph directly: groups of end nodes are joined with TryLink, seeded by
 * AssignGroupArrow and filled by Solve, after which GetFlowDirection reads a direction from two
 * ends' roles. Nodes are numbered in the order their groups add them, which the role arrays below
 * follow.
 */
using AlreNex.FlowArrows.Model;
using Xunit;

namespace AlreNex.FlowArrows.Tests
{
    public class FlowGraphTests
    {
        private static readonly Vector3 East = new Vector3(1, 0, 0), West = new Vector3(-1, 0, 0), North = new Vector3(0, 1, 0);

        /// <summary>A group with one node for each (x, direction) pair, on the line y = 0.</summary>
        private static FlowGroup Group(FlowGraph graph, bool enabled, params (double X, Vector3 Direction)[] ends)
        {
            FlowGroup group = graph.AddGroup("g", new object(), enabled);
            foreach (var end in ends)
                graph.AddNode(group, "n", new Vector3(end.X, 0, 0), end.Direction);
            return group;
        }

        /// <summary>
        /// Reads the role of a group's member by its place in the group, which is the order its
        /// ends were given to Group.
        /// </summary>
        private static FlowSide Role(FlowGraph graph, FlowGroup group, int member) => graph.Nodes[group.Members[member]].Role;

        [Fact]
        public void RolesSpreadAcrossLinksAndCompleteEnabledGroups()
        {
            var graph = new FlowGraph();
            FlowGroup first = Group(graph, true, (0, West), (10, East));
            FlowGroup second = Group(graph, true, (10, West), (20, East));
            FlowGroup disabled = Group(graph, false, (20, West), (30, East));
            Assert.True(graph.TryLink(first.Members[1], second.Members[0]));
            // A repeated link is refused in either order, and so is a link between two ends of one
            // group.
            Assert.False(graph.TryLink(second.Members[0], first.Members[1]));
            Assert.False(graph.TryLink(first.Members[0], first.Members[1]));
            graph.TryLink(second.Members[1], disabled.Members[0]);

            // East marks the first group's West end as inlet and its East end as outlet; Solve
            // carries the outlet across the link as the next group's inlet and completes that
            // group, but the disabled group only takes the role on its linked end and its far end
            // stays Unknown.
            Assert.True(graph.AssignGroupArrow(first.Index, East));
            graph.Solve();

            Assert.Equal(new[] { FlowSide.Inlet, FlowSide.Outlet, FlowSide.Inlet, FlowSide.Outlet, FlowSide.Inlet, FlowSide.Unknown },
                graph.Nodes.ConvertAll(n => n.Role));
            Vector3 flow = graph.GetFlowDirection(second.Members[0], second.Members[1])!.Value;
            // From the inlet at x 10 to the outlet at x 20 the unit vector is (10 / 10, 0, 0), so
            // X is 1.
            Assert.Equal(1, flow.X);
        }

        [Fact]
        public void SeedingRulesFillBranches()
        {
            // One inlet: the unknown ends become outlets.
            var graph = new FlowGraph();
            FlowGroup tee = Group(graph, true, (0, West), (10, East), (5, North));
            graph.AssignGroupArrow(tee.Index, East);
            graph.Solve();
            // The arrow gives inlet and outlet to the two ends it lines up with; the North end is
            // left for Solve, which makes it the second outlet.
            Assert.Equal(FlowSide.Outlet, Role(graph, tee, 2));

            // One outlet, no inlet: of the linked ends, the one facing most against it becomes the inlet.
            graph = new FlowGraph();
            tee = Group(graph, true, (0, West), (10, East), (5, North));
            FlowGroup upstream = Group(graph, true, (-10, West), (0, East));
            FlowGroup side = Group(graph, true, (5, West), (6, East));
            FlowGroup downstream = Group(graph, true, (10, West), (20, East));
            graph.TryLink(tee.Members[0], upstream.Members[1]);
            graph.TryLink(tee.Members[2], side.Members[0]);
            graph.TryLink(tee.Members[1], downstream.Members[0]);
            graph.AssignGroupArrow(downstream.Index, East);
            // The downstream inlet at x 10 puts an outlet on the tee's East end; the West end
            // faces straight against it and wins over North, which is square to it, and that inlet
            // then makes the upstream end an outlet.
            graph.Solve();
            Assert.Equal(FlowSide.Inlet, Role(graph, tee, 0));
            Assert.Equal(FlowSide.Outlet, Role(graph, upstream, 1));
            Assert.Equal(FlowSide.Outlet, Role(graph, tee, 2));

            // Outlets, no inlet, no end facing against them: the one linked unknown end becomes the inlet.
            graph = new FlowGraph();
            tee = Group(graph, true, (0, West), (10, East), (5, North));
            side = Group(graph, true, (5, West), (6, East));
            downstream = Group(graph, true, (10, West), (20, East));
            graph.TryLink(tee.Members[2], side.Members[0]);
            graph.TryLink(tee.Members[1], downstream.Members[0]);
            graph.AssignGroupArrow(downstream.Index, East);
            // The tee's West end faces against the outlet but has no link, so the only linked
            // unknown end, North, is chosen.
            graph.Solve();
            Assert.Equal(FlowSide.Inlet, Role(graph, tee, 2));

            // With two such linked ends, neither is guessed.
            graph = new FlowGraph();
            FlowGroup cross = Group(graph, true, (10, East), (5, North), (5, -North));
            graph.TryLink(cross.Members[1], Group(graph, true, (5, West)).Members[0]);
            graph.TryLink(cross.Members[2], Group(graph, true, (5, West)).Members[0]);
            graph.AssignGroupArrow(cross.Index, East);
            // Both linked ends lie square to the outlet and there are two of them, so no rule
            // picks one and both stay Unknown.
            graph.Solve();
            Assert.Equal(new[] { FlowSide.Outlet, FlowSide.Unknown, FlowSide.Unknown }, cross.Members.ConvertAll(m => graph.Nodes[m].Role));
        }

        [Fact]
        public void ConflictingRoleIsCountedAndTheFirstKept()
        {
            var graph = new FlowGraph();
            FlowGroup pipe = Group(graph, true, (0, West), (10, East));
            graph.AssignGroupArrow(pipe.Index, East);
            graph.AssignGroupArrow(pipe.Index, West);
            // The West arrow would swap both ends, so each clash counts once, giving 2.
            Assert.Equal(2, graph.ConflictCount);
            Assert.Equal(FlowSide.Inlet, Role(graph, pipe, 0));
            // North lines up with neither end, so the arrow assigns nothing and returns false.
            Assert.False(graph.AssignGroupArrow(pipe.Index, North));
        }

        [Fact]
        public void SeparationVectorIsNullWhenTheEndsDisagreeOrSayNothing()
        {
            var graph = new FlowGraph();
            FlowGroup pipe = Group(graph, true, (0, West), (10, East));
            Assert.Null(graph.GetFlowDirection(pipe.Members[0], pipe.Members[1]));
            graph.Nodes[pipe.Members[0]].Role = FlowSide.Inlet;
            graph.Nodes[pipe.Members[1]].Role = FlowSide.Inlet;
            Assert.Null(graph.GetFlowDirection(pipe.Members[0], pipe.Members[1]));
            graph.Nodes[pipe.Members[0]].Role = FlowSide.Unknown;
            // One known end is enough: the inlet at x 10 means flow runs toward x 0, and (0 - 10)
            // / 10 gives -1.
            Assert.Equal(-1, graph.GetFlowDirection(pipe.Members[0], pipe.Members[1])!.Value.X);
        }
    }
}
