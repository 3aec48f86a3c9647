/*
 * Builds a PipelineNetwork from a Plant drawing with plant.Graph() and checks what the builder
 * makes of ports, connections, part kinds, loose pipe ends and flow arrows. The stub
 * ConnectionManager keeps its connections in a static table for each drawing, so connections added
 * through any new instance still reach the builder.
 */
using System.Linq;
using AlreNex.FlowArrows.Model;
using Autodesk.ProcessPower.PnP3dObjects;
using Xunit;
using static AlreNex.FlowArrows.Tests.Plant;

namespace AlreNex.FlowArrows.Tests
{
    public class IsoGraphBuilderTests
    {
        [Fact]
        public void RepeatedPortMakesOneNode()
        {
            var plant = new Plant();
            // Repeats of a port with the same name, position and direction collapse; the last
            // unnamed port at (5, 0) faces X instead of Y and stays apart, giving 3 nodes.
            plant.Add(new Part(), ("N1", P(0, 0), X), ("N1", P(0, 0), X), ("", P(5, 0), Y), ("", P(5, 0), Y), ("", P(5, 0), X));
            Assert.Equal(3, plant.Graph().Graph.Nodes.Count);
        }

        [Fact]
        public void ConnectionPortIsFoundByNameElseByNearbyPosition()
        {
            var plant = new Plant();
            Part valve = plant.Add(new Part(), ("N1", P(0, 0), -X), ("N2", P(10, 0), X));
            Pipe byName = plant.Pipe(P(-100, 0), P(0, 0));
            Pipe byPosition = plant.Pipe(P(10, 0), P(110, 0));
            Pipe tooFar = plant.Pipe(P(10, 0), P(10, 100));
            var connections = new ConnectionManager();
            connections.Add(new Connection(byName.ObjectId, PortOf(byName, "S2"), valve.ObjectId, new Port("N1", P(50, 50), X)));
            connections.Add(new Connection(byPosition.ObjectId, PortOf(byPosition, "S1"), valve.ObjectId, new Port("", P(10.005, 0), X)));
            // The first connection names N1 though its position is far off and still links; the
            // second has no name but lies 0.005 from N2 and links; N9 names no port and lies 0.02
            // away, so it is dropped.
            connections.Add(new Connection(tooFar.ObjectId, PortOf(tooFar, "S1"), valve.ObjectId, new Port("N9", P(10.02, 0), X)));

            Assert.Equal(2, plant.Graph().LinkCount);
        }

        [Fact]
        public void EquipmentAndExcludedSizeTypesMakeDisabledGroups()
        {
            var plant = new Plant();
            plant.Add(new Equipment(), ("N1", P(0, 0), X));
            // In group order, the equipment, a size type matched despite its case and padding, and
            // a size property whose key is lower-cased (the stub's value table ignores key case)
            // are disabled; the connector and the plain Tee stay enabled.
            plant.Add(new Part { PartSizeProperties = new PartSizeProperties { Type = "-" + Labels.Q().ToUpperInvariant() + " " } }, ("S1", P(0, 10), X));
            var byProperty = new PartSizeProperties { Type = "Tee" };
            byProperty.Values[Labels.P().ToLowerInvariant()] = Labels.q();
            plant.Add(new Part { PartSizeProperties = byProperty }, ("S1", P(0, 20), X));
            plant.Add(new Connector { PartSizeProperties = new PartSizeProperties { Type = Labels.p() } }, ("S1", P(0, 30), X));
            plant.Add(new Part { PartSizeProperties = new PartSizeProperties { Type = "Tee" } }, ("S1", P(0, 40), X));

            Assert.Equal(new[] { false, false, false, true, true }, plant.Graph().Graph.Groups.Select(g => g.Enabled));
        }

        [Fact]
        public void LooseEndsJoinOnlyWhenTheyFaceEachOther()
        {
            var plant = new Plant();
            plant.Pipe(P(0, 0), P(10, 0));
            plant.Pipe(P(10, 0), P(10, 10));
            plant.Pipe(P(100, 0), P(110, 0));
            plant.Pipe(P(110, 0), P(120, 0));
            PipelineNetwork network = plant.Graph();
            // Both pairs share an end point, but only the second pair's ends face head-on, +X
            // against -X; the first pair meets at a right angle. Turning ShowLabels off does not
            // change the joining.
            Assert.Equal(1, network.NearbyLinkCount);
            Assert.Equal(1, plant.Graph(new MarkerSettings { ShowLabels = false }).NearbyLinkCount);
        }

        [Fact]
        public void ArrowFindsItsGroupByConnectionThenNearestPipeThenSpan()
        {
            var plant = new Plant();
            Pipe connected = plant.Pipe(P(0, 0), P(100, 0));
            Pipe near = plant.Pipe(P(0, 1000), P(100, 1000));
            Part fitting = plant.Add(new Part(), ("S1", P(0, 2000), -X), ("S2", P(50, 2000), X));
            IsoArrowSymbol byConnection = plant.Arrow(P(50, 999), X);
            new ConnectionManager().Add(new Connection(byConnection.ObjectId, new Port("", P(50, 999), X), connected.ObjectId, PortOf(connected, "S1")));
            plant.Arrow(P(50, 1200), -X);
            // The first arrow lies 1 from the near pipe yet follows its connection to the pipe at
            // y 0; the second is 200 from the near pipe and takes it, its -X making S1 the outlet;
            // the third has no pipe close by and falls on the fitting's span from x 0 to 50.
            plant.Arrow(P(25, 2060), X);

            PipelineNetwork network = plant.Graph();

            Assert.Empty(network.UnassignedArrowIds);
            FlowSide[] Roles(int group) => network.Graph.Groups[group].Members.Select(m => network.Graph.Nodes[m].Role).ToArray();
            Assert.Equal(new[] { FlowSide.Inlet, FlowSide.Outlet }, Roles(network.GroupIndexByEntity[connected.ObjectId]));
            Assert.Equal(new[] { FlowSide.Outlet, FlowSide.Inlet }, Roles(network.GroupIndexByEntity[near.ObjectId]));
            Assert.Equal(new[] { FlowSide.Inlet, FlowSide.Outlet }, Roles(network.GroupIndexByEntity[fitting.ObjectId]));
        }
    }
}
