using System;
using System.Collections.Generic;

namespace AlreNex.FlowArrows.Model;

/// <summary>Çizgi boyunca eşit aralıklı ok konumları.</summary>
public static class SpacingMath
{
    /// <summary>
    /// Returns distances from the line start. It is empty for zero lengths, zero marker lengths, or
    /// lines shorter than factor times the marker length.
    /// </summary>
    public static List<double> ComputeSpacing(double lineLength, double markerLength, double spacing, double factor = 1.3,
        IList<double>? stations = null)
    {
        var result = new List<double>();
        if (lineLength <= 0 || markerLength <= 0)
        {
            return result;
        }

        if (lineLength < markerLength * factor)
        {
            return result;
        }

        // Spacing never drops below 1.5 marker lengths, so markers placed next to each other cannot
        // overlap.
        if (spacing < markerLength * 1.5)
        {
            spacing = markerLength * 1.5;
        }

        int count = (int)Math.Floor(lineLength / spacing);
        if (count < 1)
        {
            count = 1;
        }

        // The line is split into equal cells with one arrow in the middle of each, e.g. length 10
        // and spacing 3 gives 3 cells of 3.33 with arrows at 1.67, 5, 8.33.
        double step = lineLength / count;
        double margin = markerLength * 0.6;
        double clearance = markerLength * 0.75;

        for (int i = 0; i < count; i++)
        {
            double position = step * (i + 0.5);
            if (stations is { Count: > 0 })
            {
                // An arrow closer than the clearance to a station moves up or down by 1.1 times
                // the clearance if that spot is clear.
                position = AvoidStations(position, margin, lineLength - margin, clearance, stations);
            }
            // Arrows within 0.6 marker length of either end are dropped, including any that were moved.
            if (position < margin || position > lineLength - margin)
            {
                continue;
            }
            result.Add(position);
        }

        return result;
    }

    private static double AvoidStations(double position, double min, double max, double clearance, IList<double> stations)
    {
        if (!IsNearAny(position, clearance, stations))
        {
            return position;
        }
        double up = clearance * 1.1;
        double shiftedUp = position + up;
        if (shiftedUp <= max && !IsNearAny(shiftedUp, clearance, stations))
        {
            return shiftedUp;
        }
        double shiftedDown = position - up;
        if (shiftedDown >= min && !IsNearAny(shiftedDown, clearance, stations))
        {
            return shiftedDown;
        }
        // If neither shifted spot is clear, the arrow stays where it was and may still sit on a
        // station.
        return position;
    }

    private static bool IsNearAny(double value, double tolerance, IList<double> stations)
    {
        for (int i = 0; i < stations.Count; i++)
        {
            if (Math.Abs(value - stations[i]) < tolerance)
            {
                return true;
            }
        }
        return false;
    }

    public static double MarkerLength(double radius, double scaleFactor)
    {
        // Example: radius 2 and scale factor 1.3 give 13.
        return radius * 5.0 * scaleFactor;
    }
}
