/*
 * Checks the marker helpers on a Plant drawing: EnsureLayer finding and restoring the marker
 * layer, EnsureFlowArrowBlock reusing block definitions, a full RunFlowArrows past a branch port,
 * and how GetDefaultSpacing picks a spacing.
 */
using System;
using System.Linq;
using AlreNex.FlowArrows.Commands;
using AlreNex.FlowArrows.Model;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.PnP3dObjects;
using Xunit;
using static AlreNex.FlowArrows.Tests.Plant;

namespace AlreNex.FlowArrows.Tests
{
    public class FlowArrowBuilderTests
    {
        [Fact]
        public void EnsureLayerUnlocksALockedLayerAndSaysSo()
        {
            var plant = new Plant();
            var settings = new MarkerSettings();
            using Transaction transaction = plant.Database.TransactionManager.StartTransaction();
            ObjectId created = FlowArrowBuilder.EnsureLayer(plant.Database, transaction, settings, out bool wasLocked);
            Assert.False(wasLocked);
            var layer = (LayerTableRecord)transaction.GetObject(created, OpenMode.ForRead);
            Assert.False(layer.IsPlottable);
            // The second call must hand back the same id, report the lock it found through
            // wasLocked, and leave this layer unlocked, on and thawed.
            layer.IsLocked = layer.IsOff = layer.IsFrozen = true;

            Assert.Equal(created, FlowArrowBuilder.EnsureLayer(plant.Database, transaction, settings, out wasLocked));
            Assert.True(wasLocked);
            Assert.False(layer.IsLocked || layer.IsOff || layer.IsFrozen);
        }

        [Fact]
        public void OneBlockDefinitionForEachSetOfSettings()
        {
            var plant = new Plant();
            var settings = new MarkerSettings();
            using Transaction transaction = plant.Database.TransactionManager.StartTransaction();
            ObjectId first = FlowArrowBuilder.EnsureFlowArrowBlock(plant.Database, transaction, settings);
            // A fresh MarkerSettings with equal values gives back the first block, so blocks are
            // matched by setting values rather than by the settings object; changing ArrowBlue
            // makes a new one.
            Assert.Equal(first, FlowArrowBuilder.EnsureFlowArrowBlock(plant.Database, transaction, new MarkerSettings()));
            settings.ArrowBlue = 0;
            Assert.NotEqual(first, FlowArrowBuilder.EnsureFlowArrowBlock(plant.Database, transaction, settings));
        }

        [Fact]
        public void MarkersRunningFromTheEndPointMoveOffABranchPartWayAlong()
        {
            var plant = new Plant();
            plant.Add(new Pipe { StartPoint = P(0, 0), EndPoint = P(6000, 0), OuterDiameter = 100 }, ("B1", P(1500, 0), Y));
            // Flow runs toward -X, so markers count from the end at 6000: 4500 and 1500 are 3000
            // apart, and a second marker left at 1500 would sit on the branch port B1.
            plant.Arrow(P(3000, 0), -X);

            new FlowCommands().RunFlowArrows();

            var along = plant.Markers().Select(m => m.Position.X).OrderBy(x => x).ToList();
            Assert.Equal(2, along.Count);
            Assert.True(Math.Abs(along[0] - 1500) > 1);
            Assert.Equal(4500, along[1], 6);
        }

        [Fact]
        public void DefaultSpacingFollowsTheUnitsUnlessOneIsSaved()
        {
            var database = new Database { Insunits = UnitsValue.Meters };
            // Meters with no saved spacing gives 3, while a saved Spacing of 7 wins over the unit
            // default.
            Assert.Equal(3, FlowCommands.GetDefaultSpacing(database, new MarkerSettings()));
            Assert.Equal(7, FlowCommands.GetDefaultSpacing(database, new MarkerSettings { Spacing = 7 }));
        }
    }
}
