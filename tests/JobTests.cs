/*
 * Drives each command the way AutoCAD would and reads the results back from the Plant drawing:
 * placed markers and their geometry, the editor's implied selection, the block table after
 * clearing, saved MarkerSettings and strings queued on the document.
 */
using System.Linq;
using AlreNex.FlowArrows.Commands;
using AlreNex.FlowArrows.Model;
using AlreNex.FlowArrows.Plugin;
using AlreNex.FlowArrows.Ribbon;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;
using Xunit;
using static AlreNex.FlowArrows.Tests.Plant;

namespace AlreNex.FlowArrows.Tests
{
    /// <summary>One test a job, each through the plug-in's own entry point.</summary>
    public class JobTests
    {
        [Fact]
        public void LoadWritesItsMessage()
        {
            var plant = new Plant();
            var entry = new PluginEntry();
            entry.Initialize();
            entry.Terminate();
            // The output must be exactly this text, so Terminate writes nothing and Initialize
            // writes nothing else.
            Assert.Equal(Labels.K(), plant.Output.ToString());
        }

        /// <summary>
        /// Maps the X axis onto the marker's plane by its normal, then turns it by the marker's
        /// Rotation about that normal, giving the block's X direction in world coordinates.
        /// </summary>
        private static Vector3d XAxisOf(BlockReference marker)
            => Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(marker.Normal)).TransformBy(Matrix3d.Rotation(marker.Rotation, marker.Normal, Point3d.Origin));

        [Fact]
        public void FlowPlacesMarkersAlongEachPipeWithTheFlow()
        {
            var plant = new Plant();
            Pipe main = plant.Pipe(P(0, 0), P(6000, 0));
            Part tee = plant.Add(new Part(), ("S1", P(6000, 0), -X), ("S2", P(6300, 0), X), ("S3", P(6150, -150), -Y));
            Pipe run = plant.Pipe(P(6300, 0), P(10300, 0), 60);
            Pipe branch = plant.Pipe(P(6150, -4150), P(6150, -150), 80);
            plant.Connect(main, "S2", tee, "S1");
            plant.Connect(tee, "S2", run, "S1");
            plant.Connect(tee, "S3", branch, "S2");
            plant.Arrow(P(3000, 0), X);

            new FlowCommands().RunFlowArrows();
            int placed = plant.Markers().Count;
            // A second run must leave the same count, so running again replaces the markers
            // instead of adding to them.
            new FlowCommands().RunFlowArrows();

            var markers = plant.Markers();
            Assert.Equal(placed, markers.Count);
            int expectedCount = 0;
            foreach ((Pipe pipe, Vector3d flow) in new[] { (main, X), (run, X), (branch, -Y) })
            {
                double radius = pipe.OuterDiameter / 2;
                // Markers count from the upstream end: for the branch, EndPoint - StartPoint is
                // (0, 4000) and flow is -Y, so the dot product is -4000 and they start from
                // EndPoint at (6150, -150).
                Point3d from = flow.DotProduct(pipe.EndPoint - pipe.StartPoint) > 0 ? pipe.StartPoint : pipe.EndPoint;
                var expected = SpacingMath.ComputeSpacing(pipe.StartPoint.DistanceTo(pipe.EndPoint), SpacingMath.MarkerLength(radius, 1), 3000);
                // Markers are told apart by the pipe handle stored as the third item of their
                // XData.
                var mine = markers.Where(m => (string)m.XData!.AsArray()[2].Value == pipe.ObjectId.Handle.ToString()).ToList();
                Assert.Equal(expected.Count, mine.Count);
                expectedCount += expected.Count;
                for (int i = 0; i < mine.Count; i++)
                {
                    Assert.True(mine[i].Position.DistanceTo(from + flow * expected[i]) < 1e-6);
                    Assert.True(XAxisOf(mine[i]).DotProduct(flow) > 1 - 1e-9);
                    // Scale is the pipe radius over 100, for example 0.3 for the run's diameter of
                    // 60.
                    Assert.Equal(radius / 100, mine[i].ScaleFactors.X, 9);
                    Assert.Equal(MarkerSettings.Load().LayerName, mine[i].Layer);
                }
            }
            // The total matches the three pipes' counts, so the tee gets no markers.
            Assert.Equal(expectedCount, markers.Count);
        }

        [Fact]
        public void CheckSelectsUnresolvedPipesAndArrows()
        {
            var plant = new Plant();
            Pipe lone = plant.Pipe(P(0, 0), P(3000, 0));
            IsoArrowSymbol stray = plant.Arrow(P(0, 50000), X);

            new FlowCommands().CheckFlowArrows();

            // The pipe has no arrow and the arrow is far from any pipe; both come back, the pipe
            // first.
            Assert.Equal(new[] { lone.ObjectId, stray.ObjectId }, plant.Document.Editor.ImpliedSelection);
        }

        [Fact]
        public void ClearRemovesMarkersAndTheirBlocksAndRelocksTheLayer()
        {
            var plant = new Plant();
            plant.Pipe(P(0, 0), P(6000, 0));
            plant.Arrow(P(3000, 0), X);
            new FlowCommands().RunFlowArrows();
            Assert.NotEmpty(plant.Markers());
            LayerTableRecord layer = plant.Layer(MarkerSettings.Load().LayerName);
            layer.IsLocked = true;

            new FlowCommands().ClearFlowArrows();

            Assert.Empty(plant.Markers());
            // Only model space is left, so the marker block definitions go with the markers, and
            // the layer ends locked as it was before the command.
            Assert.Equal(new[] { "*Model_Space" }, plant.All<BlockTableRecord>(plant.Database.BlockTableId).Select(b => b.Name));
            Assert.True(layer.IsLocked);
        }

        [Fact]
        public void CommandLineSettingsAreSavedAndCancelKeepsInsulation()
        {
            // -5 is not taken and the spacing is asked again, 2000 is taken, and the keyword line
            // turns insulation off.
            new Plant("-5\n2000\n" + Labels.ai() + "\n");
            new FlowCommands().RunCommandLineSettings();
            MarkerSettings saved = MarkerSettings.Load();
            Assert.Equal(2000, saved.Spacing);
            Assert.False(saved.UseInsulation);

            var plant = new Plant("750\n");
            new MarkerSettings { UseInsulation = true }.Save();
            // Input ends after 750, so the insulation prompt cancels; the spacing is still saved
            // and the saved UseInsulation stays true.
            new FlowCommands().RunCommandLineSettings();
            Assert.Equal(750, MarkerSettings.Load().Spacing);
            Assert.True(MarkerSettings.Load().UseInsulation);
            Assert.Contains(Labels.aJ(), plant.Output.ToString());
        }

        [Fact]
        public void RibbonButtonQueuesItsCommand()
        {
            var plant = new Plant();
            new RibbonCommandHandler("CDFLOWCHECK").Execute(null);
            new RibbonCommandHandler("").Execute(null);
            // The empty command queues nothing; the trailing space ends the command on the command
            // line as Enter would.
            Assert.Equal(new[] { "CDFLOWCHECK " }, plant.Document.QueuedStrings);
        }
    }
}
