/*
 * Checks where SpacingMath.ComputeSpacing places markers along a line, and how MarkerSettings
 * writes and reads its settings file. The spacing tests compare positions with the Close tolerance
 * comparer. The settings tests first construct a Plant, so every test starts with no settings
 * file.
 */
using System.IO;
using AlreNex.FlowArrows.Model;
using Xunit;

namespace AlreNex.FlowArrows.Tests
{
    public class SpacingAndSettingsTests
    {
        [Fact]
        public void ShortLinesAndEndMarginsGiveNoPositions()
        {
            // With the same second and third arguments, length 1.2 at the default factor and 1.1
            // at factor 1.0 give nothing, while 1.5 at factor 1.0 gives one position at the
            // midpoint, 0.75.
            Assert.Empty(SpacingMath.ComputeSpacing(1.2, 1, 3));
            Assert.Empty(SpacingMath.ComputeSpacing(1.1, 1, 3, factor: 1.0));
            Assert.Equal(new[] { 0.75 }, SpacingMath.ComputeSpacing(1.5, 1, 3, factor: 1.0));
        }

        [Fact]
        public void PositionNearAStationMovesUpElseDown()
        {
            // Length 30 at spacing 10 gives 5, 15, 25. A station at 14.8 pushes the middle
            // position up to 15.825, and one at 15.2 pushes it down to 14.175, each 1.025 from the
            // station.
            Assert.Equal(new[] { 5, 15.825, 25 }, SpacingMath.ComputeSpacing(30, 1, 10, stations: new[] { 14.8 }), new Close());
            Assert.Equal(new[] { 5, 14.175, 25 }, SpacingMath.ComputeSpacing(30, 1, 10, stations: new[] { 15.2 }), new Close());
        }

        [Fact]
        public void SpacingIsNeverBelowOneAndAHalfMarkerLengths()
        {
            // The requested spacing of 1 is raised to 1.5 × 4 = 6, starting at half that, 3, so
            // length 30 gives five positions.
            Assert.Equal(new double[] { 3, 9, 15, 21, 27 }, SpacingMath.ComputeSpacing(30, 4, 1), new Close());
        }

        /// <summary>
        /// The constant hash makes comparisons rely only on Equals, which accepts differences below
        /// 1e-9.
        /// </summary>
        private sealed class Close : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double a, double b) => System.Math.Abs(a - b) < 1e-9;
            public int GetHashCode(double value) => 0;
        }

        [Fact]
        public void SettingsFileIsReadValueByValue()
        {
            new Plant();
            MarkerSettings defaults = MarkerSettings.Load();
            // Expected defaults are spacing 0, the layer name from Labels.J(), band green 115, and
            // insulation on.
            Assert.Equal((0.0, Labels.J(), (byte)115, true), (defaults.Spacing, defaults.LayerName, defaults.BandGreen, defaults.UseInsulation));

            Directory.CreateDirectory(Path.GetDirectoryName(MarkerSettings.GetSettingsPath())!);
            // The 300 is out of byte range, so all three band components keep their defaults
            // rather than just one. The 1,2,3 line sets the arrow colour. The last two lines turn
            // ShowLabels and UseInsulation off, the latter even with its value upper-cased.
            File.WriteAllLines(MarkerSettings.GetSettingsPath(), new[]
            {
                Labels.f() + "1,300,3",
                Labels.g() + "1,2,3",
                Labels.H() + Labels.h(),
                Labels.i() + Labels.j().ToUpperInvariant(),
            });
            MarkerSettings read = MarkerSettings.Load();
            Assert.Equal((defaults.BandRed, defaults.BandGreen, defaults.BandBlue), (read.BandRed, read.BandGreen, read.BandBlue));
            Assert.Equal(((byte)1, (byte)2, (byte)3), (read.ArrowRed, read.ArrowGreen, read.ArrowBlue));
            Assert.False(read.ShowLabels);
            Assert.False(read.UseInsulation);

            // Rewriting the file with only an unreadable "x" leaves ShowLabels at its default of
            // true.
            File.WriteAllLines(MarkerSettings.GetSettingsPath(), new[] { Labels.H() + "x" });
            Assert.True(MarkerSettings.Load().ShowLabels);
        }

        [Fact]
        public void NegativeSpacingIsSavedAsZero()
        {
            new Plant();
            // Saving -5 is expected to write 0, and loading the file back gives 0.
            new MarkerSettings { Spacing = -5 }.Save();
            Assert.Contains(Labels.e() + "0", File.ReadAllLines(MarkerSettings.GetSettingsPath()));
            Assert.Equal(0, MarkerSettings.Load().Spacing);
        }
    }
}
