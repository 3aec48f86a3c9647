/*
 * Builds and manages flow-direction markers for AutoCAD drawings: coloured 3D sleeves made as
 * block definitions and placed as scaled, rotated block references along a direction vector. A
 * caller first prepares the database through EnsureLayer and EnsureRegApp, then gets a definition
 * from EnsureFlowArrowBlock, makes a reference with CreateArrowReference and tags it with
 * AttachXData. EnsureFlowArrowBlock builds its solids from small extruded outlines that Unite
 * folds into one body and that concentric shells then clip. EraseUnusedArrows undoes this by
 * finding markers through their XData or their definition name and then removing definitions that
 * nothing references.
 */
using System.Collections.Generic;

namespace AlreNex.FlowArrows.Model;

public static class FlowArrowBuilder
{
    public const string BlockNamePrefix = "CDFLOW_";
    public const string FlowArrowBlockName = "ALRENEX_FLOWARROW";
    private const string XDataMarker = "FLOW_MARKER_V1";
    /// <summary>
    /// Nominal radius the block geometry is modelled at. CreateArrowReference divides the requested
    /// size by it, so a size of 100 gives a reference scale of 1.
    /// </summary>
    public const double BaseSize = 100.0;

    /// <summary>
    /// Returns the marker layer, reusing a live layer of that name or adding a new one. wasLocked
    /// reports that this method unlocked the layer, so the caller can lock it again after drawing
    /// on it.
    /// </summary>
    public static Autodesk.AutoCAD.DatabaseServices.ObjectId EnsureLayer(Autodesk.AutoCAD.DatabaseServices.Database database, Autodesk.AutoCAD.DatabaseServices.Transaction transaction, MarkerSettings settings, out bool wasLocked)
    {
        wasLocked = false;
        Autodesk.AutoCAD.DatabaseServices.LayerTable layerTable = (Autodesk.AutoCAD.DatabaseServices.LayerTable)transaction.GetObject(database.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        if (layerTable.Has(settings.LayerName))
        {
            Autodesk.AutoCAD.DatabaseServices.ObjectId layerId = layerTable[settings.LayerName];
            if (!layerId.IsErased)
            {
                Autodesk.AutoCAD.DatabaseServices.LayerTableRecord layer = (Autodesk.AutoCAD.DatabaseServices.LayerTableRecord)transaction.GetObject(layerId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                if (layer.IsLocked)
                {
                    // The record was opened for read, so it is upgraded before any property is
                    // written. The same upgrade happens again below if the layer is also off or
                    // frozen.
                    layer.UpgradeOpen();
                    layer.IsLocked = false;
                    wasLocked = true;
                }

                if (layer.IsOff || layer.IsFrozen)
                {
                    try
                    {
                        layer.UpgradeOpen();
                        layer.IsOff = false;
                        // AutoCAD does not let the current layer be frozen or thawed, so the thaw
                        // is skipped for it. Any failure here is swallowed and the layer is still
                        // returned.
                        if (database.Clayer != layerId)
                        {
                            layer.IsFrozen = false;
                        }
                    }
                    catch
                    {
                    }
                }

                return layerId;
            }
        }

        // Reached when the name is missing or its record is erased. The new layer takes the band
        // colour and is set not to plot.
        layerTable.UpgradeOpen();
        Autodesk.AutoCAD.DatabaseServices.LayerTableRecord newLayer = new Autodesk.AutoCAD.DatabaseServices.LayerTableRecord
        {
            Name = settings.LayerName,
            Color = Autodesk.AutoCAD.Colors.Color.FromRgb(settings.BandRed, settings.BandGreen, settings.BandBlue),
            IsPlottable = false,
            Description = Labels.S()
        };
        Autodesk.AutoCAD.DatabaseServices.ObjectId newLayerId = layerTable.Add(newLayer);
        transaction.AddNewlyCreatedDBObject(newLayer, true);
        return newLayerId;
    }

    /// <summary>
    /// Registers the XData application name that AttachXData writes and IsFlowArrow reads. AutoCAD
    /// rejects XData under an unregistered name, so this must run on the database before
    /// AttachXData. A second call does nothing.
    /// </summary>
    public static void EnsureRegApp(Autodesk.AutoCAD.DatabaseServices.Database database, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
    {
        Autodesk.AutoCAD.DatabaseServices.RegAppTable regAppTable = (Autodesk.AutoCAD.DatabaseServices.RegAppTable)transaction.GetObject(database.RegAppTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        if (regAppTable.Has(Labels.s()))
        {
            return;
        }

        regAppTable.UpgradeOpen();
        Autodesk.AutoCAD.DatabaseServices.RegAppTableRecord regApp = new Autodesk.AutoCAD.DatabaseServices.RegAppTableRecord
        {
            Name = Labels.s()
        };
        regAppTable.Add(regApp);
        transaction.AddNewlyCreatedDBObject(regApp, true);
    }

    /// <summary>
    /// Builds a name that encodes every setting affecting the geometry: scale, band and arrow
    /// division counts, the spacing mode and both RGB colours. Each distinct combination therefore
    /// maps to its own block definition, and EnsureFlowArrowBlock reuses a definition only when all
    /// of these match.
    /// </summary>
    public static string BuildBlockName(MarkerSettings settings)
    {
        // The scale is formatted with the invariant culture and its '.' becomes 'p', so a text of
        // "1.5" turns into "1p5" in the name.
        string scaleText = settings.ScaleFactor.ToString(Labels.T(), System.Globalization.CultureInfo.InvariantCulture).Replace('.', 'p');
        string spacingText = settings.AutoSpacing ? Labels.U() : Labels.t();
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            Labels.u(),
            Labels.V(),
            scaleText,
            settings.BandDivisions,
            settings.ArrowDivisions,
            spacingText,
            settings.BandRed,
            settings.BandGreen,
            settings.BandBlue,
            settings.ArrowRed,
            settings.ArrowGreen,
            settings.ArrowBlue);
    }

    /// <summary>
    /// Returns the block definition for these settings, building it only when no live definition of
    /// that name exists. The band and the arrows are appended as separate solids with their own
    /// colours.
    /// </summary>
    public static Autodesk.AutoCAD.DatabaseServices.ObjectId EnsureFlowArrowBlock(Autodesk.AutoCAD.DatabaseServices.Database database, Autodesk.AutoCAD.DatabaseServices.Transaction transaction, MarkerSettings settings)
    {
        string blockName = BuildBlockName(settings);
        Autodesk.AutoCAD.DatabaseServices.BlockTable blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)transaction.GetObject(database.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        if (blockTable.Has(blockName))
        {
            Autodesk.AutoCAD.DatabaseServices.ObjectId existingId = blockTable[blockName];
            if (!existingId.IsErased)
            {
                return existingId;
            }
        }

        // The record is added to the table and the transaction before any entity is appended to
        // it.
        blockTable.UpgradeOpen();
        Autodesk.AutoCAD.DatabaseServices.BlockTableRecord block = new Autodesk.AutoCAD.DatabaseServices.BlockTableRecord
        {
            Name = blockName,
            Origin = Autodesk.AutoCAD.Geometry.Point3d.Origin,
            BlockScaling = Autodesk.AutoCAD.DatabaseServices.BlockScaling.Uniform,
            Comments = Labels.v()
        };
        Autodesk.AutoCAD.DatabaseServices.ObjectId blockId = blockTable.Add(block);
        transaction.AddNewlyCreatedDBObject(block, true);
        // Only the length follows ScaleFactor; every radius is fixed. With ScaleFactor 1 the
        // sleeve is 500 long, the band shell spans radius 100.5 to 105, and the arrows are clipped
        // to 103.5 to 107.4. The arrows therefore sink 1.5 into the band and stand 2.4 above it.
        double length = BaseSize * 5.0 * settings.ScaleFactor;
        double bandInnerRadius = BaseSize * 1.005;
        double bandOuterRadius = BaseSize * 1.05;
        double capRadius = BaseSize * 1.066;
        double arrowOuterRadius = BaseSize * 1.074;
        double textOuterRadius = BaseSize * 1.08;
        double arrowInnerRadius = BaseSize * 1.035;
        Autodesk.AutoCAD.DatabaseServices.Solid3d band = CreateBand(bandOuterRadius, bandInnerRadius, length);
        Autodesk.AutoCAD.DatabaseServices.Solid3d arrows = CreateArrows(BaseSize, length, arrowInnerRadius, capRadius, arrowOuterRadius, settings);
        if (settings.AutoSpacing)
        {
            try
            {
                // The text shell starts 0.5 inside the band's outer surface (104.5) so the union
                // fuses it into the band. It then takes the band colour. Any failure while
                // building or uniting the text leaves a band without text.
                Autodesk.AutoCAD.DatabaseServices.Solid3d text = CreateFlowText(BaseSize, length, bandOuterRadius - 0.5, textOuterRadius, settings);
                if (text is not null)
                {
                    band.BooleanOperation(Autodesk.AutoCAD.DatabaseServices.BooleanOperationType.BoolUnite, text);
                    text.Dispose();
                }
            }
            catch
            {
            }
        }

        band.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(settings.BandRed, settings.BandGreen, settings.BandBlue);
        // Entities inside the definition are placed on the layer named by Labels.h(). The
        // reference itself goes on the layer passed to CreateArrowReference.
        band.Layer = Labels.h();
        block.AppendEntity(band);
        transaction.AddNewlyCreatedDBObject(band, true);
        if (arrows is not null)
        {
            arrows.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(settings.ArrowRed, settings.ArrowGreen, settings.ArrowBlue);
            arrows.Layer = Labels.h();
            block.AppendEntity(arrows);
            transaction.AddNewlyCreatedDBObject(arrows, true);
        }

        return blockId;
    }

    /// <summary>
    /// Places the block so its local X axis, the sleeve axis, runs along direction. The block
    /// normal is chosen perpendicular to the axis, so the axis lies in the block's XY plane and can
    /// be reached by a rotation alone.
    /// </summary>
    public static Autodesk.AutoCAD.DatabaseServices.BlockReference CreateArrowReference(Autodesk.AutoCAD.DatabaseServices.ObjectId blockId, Autodesk.AutoCAD.DatabaseServices.ObjectId layerId, Autodesk.AutoCAD.Geometry.Point3d position, Autodesk.AutoCAD.Geometry.Vector3d direction, double size, Autodesk.AutoCAD.DatabaseServices.Handle pipeHandle)
    {
        Autodesk.AutoCAD.Geometry.Vector3d axis = direction.GetNormal();
        // Z is projected out unless the axis is nearly vertical (|Z| ≥ 0.9), where Y is used
        // instead so the projected vector is not close to zero. For direction (1,0,0), reference Z
        // gives normal Z. For (0,0,1), Y is used and gives normal Y.
        Autodesk.AutoCAD.Geometry.Vector3d reference = System.Math.Abs(axis.Z) < 0.9 ? Autodesk.AutoCAD.Geometry.Vector3d.ZAxis : Autodesk.AutoCAD.Geometry.Vector3d.YAxis;
        // Removing the component of reference along axis leaves a vector perpendicular to the
        // axis, which becomes the block normal.
        Autodesk.AutoCAD.Geometry.Vector3d projected = reference - (axis * reference.DotProduct(axis));
        Autodesk.AutoCAD.Geometry.Vector3d normal = projected.GetNormal();
        Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference = new Autodesk.AutoCAD.DatabaseServices.BlockReference(Autodesk.AutoCAD.Geometry.Point3d.Origin, blockId)
        {
            LayerId = layerId,
            Normal = normal
        };
        Autodesk.AutoCAD.Geometry.Vector3d xAxis = Autodesk.AutoCAD.Geometry.Vector3d.XAxis;
        // This is the block's X direction in world space for this normal at zero rotation. The
        // angle from it to the axis, measured about the normal, becomes Rotation. For direction
        // (1,0,0) with normal Z the angle is 0.
        xAxis = xAxis.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.PlaneToWorld(normal));
        Autodesk.AutoCAD.Geometry.Vector3d planeXAxis = xAxis.GetNormal();
        blockReference.Rotation = planeXAxis.GetAngleTo(axis, normal);
        blockReference.Position = position;
        // The floor of 0.0001 keeps the scale positive when size is zero or negative. A size of 50
        // gives a scale of 0.5.
        double scale = System.Math.Max(size / BaseSize, 0.0001);
        blockReference.ScaleFactors = new Autodesk.AutoCAD.Geometry.Scale3d(scale);
        return blockReference;
    }

    /// <summary>
    /// Tags the reference with the registered application name, a marker string and the pipe handle
    /// as text. EnsureRegApp must have run on the database first. IsFlowArrow treats any XData
    /// under this application name as proof of a marker.
    /// </summary>
    public static void AttachXData(Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference, Autodesk.AutoCAD.DatabaseServices.Handle pipeHandle)
    {
        using Autodesk.AutoCAD.DatabaseServices.ResultBuffer xdata = new Autodesk.AutoCAD.DatabaseServices.ResultBuffer(
            new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)Autodesk.AutoCAD.DatabaseServices.DxfCode.ExtendedDataRegAppName, Labels.s()),
            new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)Autodesk.AutoCAD.DatabaseServices.DxfCode.ExtendedDataAsciiString, Labels.W()),
            new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)Autodesk.AutoCAD.DatabaseServices.DxfCode.ExtendedDataAsciiString, pipeHandle.ToString()));
        blockReference.XData = xdata;
    }

    /// <summary>
    /// CreateFrustum builds the solid with its height along Z. A quarter turn about Y lays it along
    /// X, the axis that all other geometry here uses. The symmetric ±capOffset shifts in
    /// CreateArrows rely on it staying centred on the origin.
    /// </summary>
    private static Autodesk.AutoCAD.DatabaseServices.Solid3d CreateCylinder(double radius, double length)
    {
        Autodesk.AutoCAD.DatabaseServices.Solid3d cylinder = new Autodesk.AutoCAD.DatabaseServices.Solid3d();
        cylinder.CreateFrustum(length, radius, radius, radius);
        cylinder.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Rotation(System.Math.PI / 2.0, Autodesk.AutoCAD.Geometry.Vector3d.YAxis, Autodesk.AutoCAD.Geometry.Point3d.Origin));
        return cylinder;
    }

    /// <summary>
    /// Makes a tube along X. The core is 4% longer, 520 for a length of 500, so the subtraction
    /// cuts cleanly through both end faces instead of meeting them flush.
    /// </summary>
    private static Autodesk.AutoCAD.DatabaseServices.Solid3d CreateBand(double outerRadius, double innerRadius, double length)
    {
        Autodesk.AutoCAD.DatabaseServices.Solid3d band = CreateCylinder(outerRadius, length);
        using Autodesk.AutoCAD.DatabaseServices.Solid3d core = CreateCylinder(innerRadius, length * 1.04);
        band.BooleanOperation(Autodesk.AutoCAD.DatabaseServices.BooleanOperationType.BoolSubtract, core);
        return band;
    }

    /// <summary>
    /// Builds the arrow solid: bandDivisions rows around the circumference, each with
    /// arrowDivisions arrows pointing along +X, plus two end caps. In AutoSpacing mode it also adds
    /// divider strips between rows. Each flat outline is extruded radially and intersected with a
    /// thin shell, so the result follows the cylinder surface. The function may return null if
    /// nothing was built.
    /// </summary>
    private static Autodesk.AutoCAD.DatabaseServices.Solid3d CreateArrows(double radius, double length, double innerRadius, double capRadius, double outerRadius, MarkerSettings settings)
    {
        int bandDivisions = settings.BandDivisions;
        int arrowDivisions = settings.ArrowDivisions;
        double angleStep = 2.0 * System.Math.PI / bandDivisions;
        double capWidth = System.Math.Max(length * 0.045, 4.0);
        // Worked example at length 500 with 4 arrows: capWidth is 22.5, pitch is (500 − 45) × 0.88
        // / 4 = 100.1 and each arrow is 80.08 long. The gaps and the 12% margin keep the arrows
        // off the caps.
        double pitch = (length - (2.0 * capWidth)) * 0.88 / arrowDivisions;
        double arrowLength = pitch * 0.8;
        // The narrower factor leaves room for the dividers and text in AutoSpacing mode. With 4
        // rows the step is about 1.571 rad, giving 0.377 rad there. Otherwise 0.534 rad is capped
        // at 0.42.
        double halfAngle = settings.AutoSpacing ? angleStep * 0.24 : angleStep * 0.34;
        halfAngle = System.Math.Min(halfAngle, 0.42);
        // The head width is capped by both the angular slot (about 36.8 for 0.377 rad at radius
        // 100) and the arrow length, so heads neither touch the next row nor become longer than
        // they are wide.
        double headHalfWidth = System.Math.Min(radius * System.Math.Sin(halfAngle), arrowLength * 0.46);
        double shaftHalfWidth = headHalfWidth * 0.44;
        double headLength = System.Math.Min(arrowLength * 0.46, headHalfWidth * 1.28);
        Autodesk.AutoCAD.DatabaseServices.Solid3d arrows = null;
        for (int ringIndex = 0; ringIndex < bandDivisions; ringIndex++)
        {
            double angle = ringIndex * angleStep;
            for (int arrowIndex = 0; arrowIndex < arrowDivisions; arrowIndex++)
            {
                // Centres are spread symmetrically around 0. With 4 arrows and pitch 100.1 they
                // fall at −150.15, −50.05, 50.05 and 150.15. The slab runs from Z 55 to 125, which
                // fully spans the clip shell.
                Autodesk.AutoCAD.DatabaseServices.Solid3d arrow = ExtrudeOutline(BuildArrowOutline(((arrowIndex - ((arrowDivisions - 1) / 2.0)) * pitch), arrowLength, headLength, headHalfWidth, shaftHalfWidth), radius * 0.55, radius * 0.7);
                if (arrow is null)
                {
                    continue;
                }

                // Row 0 sits at angle 0, so the identity rotation is skipped.
                if (System.Math.Abs(angle) > 1e-9)
                {
                    arrow.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Rotation(angle, Autodesk.AutoCAD.Geometry.Vector3d.XAxis, Autodesk.AutoCAD.Geometry.Point3d.Origin));
                }

                Unite(ref arrows, arrow);
            }
        }

        Autodesk.AutoCAD.DatabaseServices.Solid3d result = null;
        if (arrows is not null)
        {
            // The clip keeps only the part of each slab inside the shell from arrowInnerRadius to
            // arrowOuterRadius.
            using (Autodesk.AutoCAD.DatabaseServices.Solid3d clip = CreateBand(outerRadius, innerRadius, length))
            {
                arrows.BooleanOperation(Autodesk.AutoCAD.DatabaseServices.BooleanOperationType.BoolIntersect, clip);
            }

            result = arrows;
        }

        // The caps are rings flush with each end of the sleeve. Their outer radius (106.6) lies
        // below the arrows' outer radius, and their inner radius matches the arrows'. If the
        // arrows produced nothing, the first cap becomes the result through Unite. Failures here
        // are swallowed and leave whatever was already built.
        try
        {
            double capOffset = (length - capWidth) / 2.0;
            Autodesk.AutoCAD.DatabaseServices.Solid3d leftCap = CreateBand(capRadius, innerRadius, capWidth);
            leftCap.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(new Autodesk.AutoCAD.Geometry.Vector3d(-capOffset, 0.0, 0.0)));
            Unite(ref result, leftCap);
            Autodesk.AutoCAD.DatabaseServices.Solid3d rightCap = CreateBand(capRadius, innerRadius, capWidth);
            rightCap.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(new Autodesk.AutoCAD.Geometry.Vector3d(capOffset, 0.0, 0.0)));
            Unite(ref result, rightCap);
        }
        catch
        {
        }

        // The dividers sit halfway between arrow rows at (i + 0.5) × step, the same angles
        // CreateFlowText uses. They run the full length and are clipped to the cap radius, so the
        // text, which reaches 108, stands above them.
        if (settings.AutoSpacing)
        {
            try
            {
                double dividerHalfAngle = System.Math.Min(angleStep * 0.18, 0.34);
                double dividerHalfWidth = radius * System.Math.Sin(dividerHalfAngle);
                double
                    stripStart = -length * 0.5,
                    stripEnd = length * 0.5;
                Autodesk.AutoCAD.Geometry.Point2d[] stripOutline =
                [
                    new(stripStart, -dividerHalfWidth), new(stripEnd, -dividerHalfWidth), new(stripEnd, dividerHalfWidth), new(stripStart, dividerHalfWidth)
                ];
                Autodesk.AutoCAD.DatabaseServices.Solid3d dividers = null;
                for (int dividerIndex = 0; dividerIndex < bandDivisions; dividerIndex++)
                {
                    double dividerAngle = (dividerIndex + 0.5) * angleStep;
                    Autodesk.AutoCAD.DatabaseServices.Solid3d divider = ExtrudeOutline(stripOutline, radius * 0.55, radius * 0.7);
                    if (divider is null)
                    {
                        continue;
                    }

                    divider.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Rotation(dividerAngle, Autodesk.AutoCAD.Geometry.Vector3d.XAxis, Autodesk.AutoCAD.Geometry.Point3d.Origin));
                    Unite(ref dividers, divider);
                }

                if (dividers is not null)
                {
                    using (Autodesk.AutoCAD.DatabaseServices.Solid3d clip = CreateBand(capRadius, innerRadius, length))
                    {
                        dividers.BooleanOperation(Autodesk.AutoCAD.DatabaseServices.BooleanOperationType.BoolIntersect, clip);
                    }

                    Unite(ref result, dividers);
                }
            }
            catch
            {
            }
        }

        return result;
    }

    /// <summary>
    /// Places the letters F, L, O and W halfway between arrow rows, one copy per row. It returns
    /// null when the letters would be shorter than 4 or nothing could be built, and the caller then
    /// keeps a plain band.
    /// </summary>
    private static Autodesk.AutoCAD.DatabaseServices.Solid3d CreateFlowText(double radius, double length, double innerRadius, double outerRadius, MarkerSettings settings)
    {
        int bandDivisions = settings.BandDivisions;
        double angleStep = 2.0 * System.Math.PI / bandDivisions;
        double halfAngle = System.Math.Min(angleStep * 0.18, 0.34);
        double halfWidth = radius * System.Math.Sin(halfAngle);
        double capWidth = System.Math.Max(length * 0.045, 4.0);
        double usableLength = (length - (2.0 * capWidth)) * 0.8;
        // The word is 3.74 heights wide: the four letter widths plus three gaps (0.72 + 0.68 +
        // 0.76 + 1.04 + 3 × 0.18). Dividing by 3.74 therefore fits it in the usable length. At
        // length 500 with 4 rows the height is min(41.3, 97.3) = 41.3.
        double letterHeight = System.Math.Min(halfWidth * 1.48, usableLength / 3.74);
        if (letterHeight < 4.0)
        {
            return null;
        }

        Autodesk.AutoCAD.DatabaseServices.Solid3d text = null;
        for (int index = 0; index < bandDivisions; index++)
        {
            double angle = (index + 0.5) * angleStep;
            // Rows where the rotation gives a negative sine have their letters turned half a turn.
            // With 4 rows these are the ones at 5π/4 and 7π/4.
            bool upsideDown = System.Math.Sin(angle) < -0.01;
            Autodesk.AutoCAD.DatabaseServices.Solid3d letters = CreateFlowLetters(letterHeight, radius * 0.55, radius * 0.75, upsideDown);
            if (letters is null)
            {
                continue;
            }

            letters.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Rotation(angle, Autodesk.AutoCAD.Geometry.Vector3d.XAxis, Autodesk.AutoCAD.Geometry.Point3d.Origin));
            Unite(ref text, letters);
        }

        if (text is null)
        {
            return null;
        }

        using Autodesk.AutoCAD.DatabaseServices.Solid3d clip = CreateBand(outerRadius, innerRadius, length);
        text.BooleanOperation(Autodesk.AutoCAD.DatabaseServices.BooleanOperationType.BoolIntersect, clip);
        return text;
    }

    /// <summary>
    /// Builds the word as flat outlines centred on x = 0 across the letter row and extrudes each
    /// from elevation by depth. Unite ignores a letter whose extrusion failed, so the result can
    /// lack letters or be null.
    /// </summary>
    private static Autodesk.AutoCAD.DatabaseServices.Solid3d CreateFlowLetters(double height, double elevation, double depth, bool upsideDown)
    {
        double widthF = 0.72 * height;
        double widthL = 0.68 * height;
        double widthO = 0.76 * height;
        double widthW = 1.04 * height;
        double gap = 0.18 * height;
        double stroke = 0.2 * height;
        // Starting at minus half the total width centres the word on the origin. Each later step
        // advances x by a letter width plus a gap.
        double x = -(widthF + gap + widthL + gap + widthO + gap + widthW) / 2.0;
        Autodesk.AutoCAD.DatabaseServices.Solid3d letters = null;
        Autodesk.AutoCAD.Geometry.Point2d[] letterF =
        [
            new(x, -height / 2.0),
            new(x + stroke, -height / 2.0),
            new(x + stroke, -stroke / 2.0),
            new(x + (widthF * 0.82), -stroke / 2.0),
            new(x + (widthF * 0.82), stroke / 2.0),
            new(x + stroke, stroke / 2.0),
            new(x + stroke, (height / 2.0) - stroke),
            new(x + widthF, (height / 2.0) - stroke),
            new(x + widthF, height / 2.0),
            new(x, height / 2.0)
        ];
        Unite(ref letters, ExtrudeOutline(letterF, elevation, depth));
        x += widthF + gap;
        Autodesk.AutoCAD.Geometry.Point2d[] letterL =
        [
            new(x, -height / 2.0),
            new(x + widthL, -height / 2.0),
            new(x + widthL, (-height / 2.0) + stroke),
            new(x + stroke, (-height / 2.0) + stroke),
            new(x + stroke, height / 2.0),
            new(x, height / 2.0)
        ];
        Unite(ref letters, ExtrudeOutline(letterL, elevation, depth));
        x += widthL + gap;
        Autodesk.AutoCAD.Geometry.Point2d[] letterOOuter =
        [
            new(x, -height / 2.0),
            new(x + widthO, -height / 2.0),
            new(x + widthO, height / 2.0),
            new(x, height / 2.0)
        ];
        Autodesk.AutoCAD.Geometry.Point2d[] letterOInner =
        [
            new(x + stroke, (-height / 2.0) + stroke),
            new(x + widthO - stroke, (-height / 2.0) + stroke),
            new(x + widthO - stroke, (height / 2.0) - stroke),
            new(x + stroke, (height / 2.0) - stroke)
        ];
        Autodesk.AutoCAD.DatabaseServices.Solid3d outer = ExtrudeOutline(letterOOuter, elevation, depth);
        // The hole starts 1 lower and is 2 deeper than the outer block, so the subtraction opens
        // both faces of the O. If either extrusion fails, both are disposed and the O is left out.
        Autodesk.AutoCAD.DatabaseServices.Solid3d hole = ExtrudeOutline(letterOInner, elevation - 1.0, depth + 2.0);
        if (outer is not null && hole is not null)
        {
            outer.BooleanOperation(Autodesk.AutoCAD.DatabaseServices.BooleanOperationType.BoolSubtract, hole);
            hole.Dispose();
            Unite(ref letters, outer);
        }
        else
        {
            outer?.Dispose();
            hole?.Dispose();
        }

        x += widthO + gap;
        double center = x + (widthW / 2.0);
        double halfW = widthW / 2.0;
        Autodesk.AutoCAD.Geometry.Point2d[] letterW =
        [
            new(center - halfW, height / 2.0),
            new(center - (0.62 * halfW), -height / 2.0),
            new(center - (0.28 * halfW), -height / 2.0),
            new(center, 0.08 * height),
            new(center + (0.28 * halfW), -height / 2.0),
            new(center + (0.62 * halfW), -height / 2.0),
            new(center + halfW, height / 2.0),
            new(center + (0.7 * halfW), height / 2.0),
            new(center + (0.45 * halfW), -0.18 * height),
            new(center + (0.14 * halfW), height / 2.0),
            new(center - (0.14 * halfW), height / 2.0),
            new(center - (0.45 * halfW), -0.18 * height),
            new(center - (0.7 * halfW), height / 2.0)
        ];
        Unite(ref letters, ExtrudeOutline(letterW, elevation, depth));
        if (letters is not null && upsideDown)
        {
            // Half a turn about Z flips the word end to end and top to bottom while keeping its
            // elevation. After the caller's rotation about X, it reads the same way as the rows on
            // the other side.
            letters.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Rotation(System.Math.PI, Autodesk.AutoCAD.Geometry.Vector3d.ZAxis, Autodesk.AutoCAD.Geometry.Point3d.Origin));
        }

        return letters;
    }

    /// <summary>
    /// Returns a closed 7-point arrow outline in the XY plane, centred on center and pointing to
    /// +X. For center 0, length 80 and headLength 30, the shaft runs from −40 to 10 and the tip
    /// sits at 40.
    /// </summary>
    private static Autodesk.AutoCAD.Geometry.Point2d[] BuildArrowOutline(
        double center,
        double length,
        double headLength,
        double headHalfWidth,
        double shaftHalfWidth)
    {
        double start = center - (length / 2.0);
        double tip = center + (length / 2.0);
        double headBase = tip - headLength;
        return
        [
            new(start, -shaftHalfWidth),
            new(headBase, -shaftHalfWidth),
            new(headBase, -headHalfWidth),
            new(tip, 0.0),
            new(headBase, headHalfWidth),
            new(headBase, shaftHalfWidth),
            new(start, shaftHalfWidth)
        ];
    }

    /// <summary>
    /// Turns a closed polyline at Z = elevation into a region and extrudes it by depth along +Z
    /// with no taper. It returns null when no region forms. Only the first region is used; any
    /// others are disposed.
    /// </summary>
    private static Autodesk.AutoCAD.DatabaseServices.Solid3d ExtrudeOutline(Autodesk.AutoCAD.Geometry.Point2d[] points, double elevation, double depth)
    {
        using Autodesk.AutoCAD.DatabaseServices.Polyline outline = new();
        for (int index = 0; index < points.Length; index++)
        {
            outline.AddVertexAt(index, points[index], 0.0, 0.0, 0.0);
        }

        outline.Closed = true;
        outline.Elevation = elevation;
        Autodesk.AutoCAD.DatabaseServices.DBObjectCollection curves = new()
        {
            outline
        };
        Autodesk.AutoCAD.DatabaseServices.DBObjectCollection regions = Autodesk.AutoCAD.DatabaseServices.Region.CreateFromCurves(curves);
        if (regions is null || regions.Count == 0)
        {
            return null;
        }

        Autodesk.AutoCAD.DatabaseServices.Solid3d solid = new();
        using (Autodesk.AutoCAD.DatabaseServices.Region region = (Autodesk.AutoCAD.DatabaseServices.Region)regions[0])
        {
            solid.Extrude(region, depth, 0.0);
        }

        for (int index = 1; index < regions.Count; index++)
        {
            regions[index].Dispose();
        }

        return solid;
    }

    /// <summary>
    /// Folds tool into target and takes ownership of tool. When target is null, tool becomes
    /// target. Otherwise tool is disposed after the union, so callers must not use it afterwards. A
    /// null tool is ignored.
    /// </summary>
    private static void Unite(ref Autodesk.AutoCAD.DatabaseServices.Solid3d target, Autodesk.AutoCAD.DatabaseServices.Solid3d tool)
    {
        if (tool is null)
        {
            return;
        }

        if (target is null)
        {
            target = tool;
            return;
        }

        target.BooleanOperation(Autodesk.AutoCAD.DatabaseServices.BooleanOperationType.BoolUnite, tool);
        tool.Dispose();
    }

    /// <summary>
    /// Erases every model-space flow-arrow reference, then removes marker definitions left with no
    /// live reference. It returns only the number of references erased. Erasures happen in the
    /// caller's transaction and take effect when it commits.
    /// </summary>
    public static int EraseUnusedArrows(Autodesk.AutoCAD.DatabaseServices.Database database, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
    {
        int erasedCount = 0;
        Autodesk.AutoCAD.DatabaseServices.BlockTable blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)transaction.GetObject(database.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        Autodesk.AutoCAD.DatabaseServices.BlockTableRecord modelSpace = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(database), Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        List<Autodesk.AutoCAD.DatabaseServices.ObjectId> arrowIds = [];
        HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId> unlockedLayerIds = [];
        // Matching ids are collected first rather than erased during the scan, so the space is not
        // modified while it is being enumerated.
        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId entityId in modelSpace)
        {
            if (entityId.IsErased)
            {
                continue;
            }

            Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference = transaction.GetObject(entityId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, false) as Autodesk.AutoCAD.DatabaseServices.BlockReference;
            if (blockReference is null || !IsFlowArrow(transaction, blockReference))
            {
                continue;
            }

            arrowIds.Add(entityId);
            // AutoCAD refuses to erase entities on a locked layer, so each such layer is unlocked
            // here. The set records each layer once so it can be locked again after the erasures.
            if (!blockReference.LayerId.IsNull && blockReference.LayerId.IsValid && transaction.GetObject(blockReference.LayerId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, false) is Autodesk.AutoCAD.DatabaseServices.LayerTableRecord layer && layer.IsLocked)
            {
                layer.UpgradeOpen();
                layer.IsLocked = false;
                unlockedLayerIds.Add(blockReference.LayerId);
            }
        }

        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId arrowId in arrowIds)
        {
            if (transaction.GetObject(arrowId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite, false) is Autodesk.AutoCAD.DatabaseServices.Entity entity && !entity.IsErased)
            {
                entity.Erase();
                erasedCount++;
            }
        }

        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId layerId in unlockedLayerIds)
        {
            if (transaction.GetObject(layerId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite, false) is Autodesk.AutoCAD.DatabaseServices.LayerTableRecord layer)
            {
                layer.IsLocked = true;
            }
        }

        List<Autodesk.AutoCAD.DatabaseServices.ObjectId> markerBlockIds = [];
        // Definitions are matched by name prefix alone, case-insensitively. A definition that
        // IsFlowArrow found only through XData is not considered here.
        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId recordId in blockTable)
        {
            if (!recordId.IsErased && transaction.GetObject(recordId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.BlockTableRecord record && record.Name.StartsWith(Labels.V(), System.StringComparison.OrdinalIgnoreCase))
            {
                markerBlockIds.Add(recordId);
            }
        }

        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId markerBlockId in markerBlockIds)
        {
            Autodesk.AutoCAD.DatabaseServices.BlockTableRecord markerBlock = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(markerBlockId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            bool inUse = false;
            // References erased above are skipped by the IsErased check, so a definition whose
            // only references were just erased counts as unused and is removed.
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId referenceId in markerBlock.GetBlockReferenceIds(true, false))
            {
                if (!referenceId.IsErased)
                {
                    inUse = true;
                    break;
                }
            }

            if (!inUse)
            {
                markerBlock.UpgradeOpen();
                markerBlock.Erase();
            }
        }

        return erasedCount;
    }

    /// <summary>
    /// A reference counts as a marker if it carries XData for the registered application or if its
    /// definition name starts with the same prefix as in EraseUnusedArrows. An exception in either
    /// test is treated as that test failing.
    /// </summary>
    private static bool IsFlowArrow(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference)
    {
        try
        {
            using Autodesk.AutoCAD.DatabaseServices.ResultBuffer xdata = blockReference.GetXDataForApplication(Labels.s());
            if (xdata is not null)
            {
                return true;
            }
        }
        catch
        {
        }

        try
        {
            // For a dynamic block the base definition is checked instead of the anonymous one the
            // reference points to.
            Autodesk.AutoCAD.DatabaseServices.ObjectId definitionId = blockReference.DynamicBlockTableRecord.IsNull ? blockReference.BlockTableRecord : blockReference.DynamicBlockTableRecord;
            if (!definitionId.IsNull && !definitionId.IsErased && transaction.GetObject(definitionId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.BlockTableRecord definition
&& definition.Name.StartsWith(Labels.V(), System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch
        {
        }

        return false;
    }
}
