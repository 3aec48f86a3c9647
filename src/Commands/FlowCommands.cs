/*
 * Registers the AutoCAD commands that draw, check, clear and configure flow arrows on pipe
 * segments. CDFLOW runs FlowArrowBuilder's erase step in a committed transaction of its own. In a
 * second transaction it asks Analyze for a flow vector per segment and inserts block references at
 * the distances SpacingMath returns, passing each one the segment's handle for its XData. Analyze
 * is shared with CDFLOWCHECK, which draws nothing and selects what could not be resolved instead.
 * Each command loads the settings afresh through MarkerSettings.Load, and RunCommandLineSettings
 * writes them back with Save.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AlreNex.FlowArrows.Model;
using AlreNex.FlowArrows.Windows;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AlreNex.FlowArrows.Commands;

public class FlowCommands
{
    // ── Çalıştırma: CDFLOW ──────────────────────────────────────────────────

    [CommandMethod("CDFLOW")]
    public void RunFlowArrows()
    {
        // Without an active drawing the command returns silently, because there is no editor to
        // write to.
        var document = AcadApp.DocumentManager.MdiActiveDocument;
        if (document == null)
        {
            return;
        }

        var editor = document.Editor;
        var database = document.Database;
        var settings = MarkerSettings.Load();
        // A positive Spacing from the settings is used as it is; zero or less falls back to a
        // value that GetDefaultSpacing picks from the drawing's INSUNITS. The value is also
        // printed in the final report.
        double spacing = GetDefaultSpacing(database, settings);

        try
        {
            // One lock covers both transactions. RunFlowArrows is also called directly from
            // ShowSettings after a modal window closes, not only as a command.
            using (document.LockDocument())
            {
                int erased;
                // The erase step runs in its own transaction and is committed before analysis
                // starts, so the second transaction begins from the drawing as it is after
                // erasing. If anything later throws, the erase stays committed, while the second
                // transaction is disposed without Commit and so is aborted.
                using (var transaction = database.TransactionManager.StartTransaction())
                {
                    erased = FlowArrowBuilder.EraseUnusedArrows(database, transaction);
                    transaction.Commit();
                }

                // This is a using declaration, so the transaction is disposed when the lock block
                // ends, after Commit on both the early-return path and the normal path.
                using var transaction2 = database.TransactionManager.StartTransaction();
                var result = Analyze(database, transaction2, settings);
                var network = result.Network;
                // A zero ArrowCount means nothing was found to analyse; the erase above has
                // already been committed.
                if (network.ArrowCount == 0)
                {
                    transaction2.Commit();
                    editor.WriteMessage(Labels.y());
                    return;
                }

                // The application name is registered before any marker receives XData, because
                // AutoCAD rejects XData whose application is not in the drawing's RegAppTable.
                FlowArrowBuilder.EnsureRegApp(database, transaction2);
                // relockLayer reports whether the layer has to be locked again once drawing is
                // done; that happens just before Commit.
                ObjectId layerId = FlowArrowBuilder.EnsureLayer(database, transaction2, settings, out bool relockLayer);
                // The block definition is only ensured when at least one segment has a direction.
                // Otherwise blockId stays Null and the loop below does not run.
                ObjectId blockId = result.Arrows.Count > 0
                    ? FlowArrowBuilder.EnsureFlowArrowBlock(database, transaction2, settings)
                    : ObjectId.Null;
                var model = (BlockTableRecord)transaction2.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);

                int placed = 0;
                foreach (var item in result.Arrows)
                {
                    var segment = item.Key;
                    var flow = item.Value;
                    double lineLength = segment.StartPoint.DistanceTo(segment.EndPoint);
                    double markerLength = SpacingMath.MarkerLength(segment.Radius, settings.ScaleFactor);

                    // Analyze returns flow as the segment vector or its negation, so the sign of
                    // this dot product tells which end the flow leaves from. A zero-length segment
                    // gives 0 and counts as running from the start.
                    bool fromStart = flow.DotProduct(segment.EndPoint - segment.StartPoint) >= 0;

                    // Stations are measured from StartPoint. When flow runs from EndPoint they are
                    // mirrored so they share an origin with the spacing positions. Example: with
                    // line length 100, station 30 becomes 70.
                    List<double>? stations = null;
                    if (segment.Stations.Count > 0)
                    {
                        stations = new List<double>(segment.Stations.Count);
                        foreach (double station in segment.Stations)
                        {
                            stations.Add(fromStart ? station : lineLength - station);
                        }
                    }

                    // Distances come back measured from the flow's starting end. An empty list
                    // means the segment is too short for a marker, so it gets none.
                    var positions = SpacingMath.ComputeSpacing(lineLength, markerLength, spacing, stations: stations);
                    if (positions.Count == 0)
                    {
                        continue;
                    }

                    // flow is parallel to the segment, so its unit vector times a distance from
                    // the starting end lands on the segment. Example: from end (10,0,0) with
                    // direction (-1,0,0) and distance 4, the marker goes at (6,0,0).
                    var startPoint = fromStart ? segment.StartPoint : segment.EndPoint;
                    var direction = flow.GetNormal();
                    foreach (double distance in positions)
                    {
                        var position = startPoint + direction * distance;
                        // The marker is appended to model space and registered with the
                        // transaction before XData is attached, so it is already database-resident
                        // when the XData is written.
                        var marker = FlowArrowBuilder.CreateArrowReference(blockId, layerId, position, direction, segment.Radius, segment.EntityId.Handle);
                        model.AppendEntity(marker);
                        transaction2.AddNewlyCreatedDBObject(marker, add: true);
                        FlowArrowBuilder.AttachXData(marker, segment.EntityId.Handle);
                        placed++;
                    }
                }

                // The layer is locked again only after every marker has been appended, inside the
                // same transaction, so the lock is committed together with the markers.
                if (relockLayer)
                {
                    var layerTableRecord = (LayerTableRecord)transaction2.GetObject(layerId, OpenMode.ForWrite);
                    layerTableRecord.IsLocked = true;
                }

                transaction2.Commit();
                // Reports are written only after Commit, so a throw while drawing reaches the
                // catch before any of these counts is printed.
                editor.WriteMessage(Labels.Z(), network.ArrowCount, network.UnassignedArrowIds.Count);
                editor.WriteMessage(Labels.z(), network.Segments.Count, result.Arrows.Count, result.Unmatched.Count);
                editor.WriteMessage(Labels.aA(), network.LinkCount, network.NearbyLinkCount, network.Graph.ConflictCount);
                editor.WriteMessage(Labels.aa(), placed, erased, spacing, settings.LayerName);

                foreach (string warning in network.Warnings)
                {
                    editor.WriteMessage(Labels.aB() + warning);
                }

                // A hint is printed when any segment has no direction or any arrow found no group;
                // CDFLOWCHECK selects those same objects.
                if (result.Unmatched.Count > 0 || network.UnassignedArrowIds.Count > 0)
                {
                    editor.WriteMessage(Labels.ab());
                }

                if (network.Graph.ConflictCount > 0)
                {
                    editor.WriteMessage(Labels.aC());
                }
            }
        }
        catch (System.Exception ex)
        {
            // Any exception is reported by its message only. The using blocks still dispose the
            // transaction and release the lock.
            editor.WriteMessage(Labels.ac() + ex.Message);
        }
    }

    // ── Toplama (okla çizim yapmadan) ───────────────────────────────────────

    private static FlowResult Analyze(Database database, Transaction transaction, MarkerSettings settings)
    {
        // IsoGraphBuilder supplies the segments and a FlowGraph. Each segment's direction is then
        // read from the graph between its StartNode and its EndNode.
        var result = new FlowResult
        {
            Network = IsoGraphBuilder.BuildGraph(database, transaction, settings)
        };

        foreach (var segment in result.Network.Segments)
        {
            // GetFlowDirection gives null when the two nodes coincide, when neither role is known,
            // or when the roles contradict each other; such segments go to Unmatched.
            var flow = result.Network.Graph.GetFlowDirection(segment.StartNode, segment.EndNode);
            if (flow.HasValue)
            {
                // Only the sign is taken from the graph, converted by hand from its Vector3, so
                // the vector keeps the segment's own length. Example: a segment from (0,0,0) to
                // (10,0,0) with graph axis (-1,0,0) gives dot -10, so the stored flow is
                // (-10,0,0).
                var direction = segment.EndPoint - segment.StartPoint;
                var axis = flow.Value;
                if (direction.DotProduct(new Vector3d(axis.X, axis.Y, axis.Z)) < 0)
                {
                    direction = -direction;
                }

                result.Arrows.Add(new KeyValuePair<PipeSegment, Vector3d>(segment, direction));
            }
            else
            {
                result.Unmatched.Add(segment.EntityId);
            }
        }

        return result;
    }

    /// <summary>
    /// The fallback follows INSUNITS: 120 for inches, 10 for feet, 3 for meters, 300 for
    /// centimeters, and 3000 for every other value, including millimeters and unitless drawings.
    /// Example: Spacing 0 in a drawing in meters gives 3.
    /// </summary>
    public static double GetDefaultSpacing(Database database, MarkerSettings settings)
    {
        if (settings.Spacing > 0)
        {
            return settings.Spacing;
        }
        switch (database.Insunits)
        {
            case UnitsValue.Inches:
                return 120;
            case UnitsValue.Feet:
                return 10;
            case UnitsValue.Meters:
                return 3;
            case UnitsValue.Centimeters:
                return 300;
            default:
                return 3000;
        }
    }

    // ── Kontrol: CDFLOWCHECK (çizmeden, seçim listesi ile) ────────

    [CommandMethod("CDFLOWCHECK", CommandFlags.Redraw)]
    public void CheckFlowArrows()
    {
        var document = AcadApp.DocumentManager.MdiActiveDocument;
        if (document == null)
        {
            return;
        }

        var editor = document.Editor;
        var database = document.Database;

        try
        {
            FlowResult result;
            // The lock is held only while the analysis transaction is open. The messages and the
            // selection below run after it is released.
            using (document.LockDocument())
            {
                using (var transaction = database.TransactionManager.StartTransaction())
                {
                    result = Analyze(database, transaction, MarkerSettings.Load());
                    transaction.Commit();
                }
            }

            // Unmatched segments and arrows that found no group are selected together for the user
            // to inspect.
            var selection = new List<ObjectId>(result.Unmatched);
            selection.AddRange(result.Network.UnassignedArrowIds);
            editor.WriteMessage(Labels.aD(), result.Network.ArrowCount, result.Arrows.Count, result.Unmatched.Count, result.Network.UnassignedArrowIds.Count, result.Network.Graph.ConflictCount);
            if (selection.Count == 0)
            {
                editor.WriteMessage(Labels.ad());
                return;
            }

            // The command carries CommandFlags.Redraw, which keeps AutoCAD from clearing the
            // pickfirst set when the command ends, so these objects stay selected for the user.
            editor.SetImpliedSelection(selection.ToArray());
            editor.WriteMessage(Labels.aE(), selection.Count);
        }
        catch (System.Exception ex)
        {
            editor.WriteMessage(Labels.ac() + ex.Message);
        }
    }

    /// <summary>
    /// The alias carries the same Redraw flag, because the flags of the running command are what
    /// apply to the selection set by CheckFlowArrows.
    /// </summary>
    [CommandMethod("CDFLOWKONTROL", CommandFlags.Redraw)]
    public void CheckFlowArrowsAlias()
    {
        CheckFlowArrows();
    }

    // ── Temizleme: CDFLOWCLEAR ──────────────────────────────────────

    [CommandMethod("CDFLOWCLEAR")]
    public void ClearFlowArrows()
    {
        var document = AcadApp.DocumentManager.MdiActiveDocument;
        if (document == null)
        {
            return;
        }

        try
        {
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // This is the same erase step that CDFLOW runs first, committed on its own; the
                // count it returns is printed.
                int erased = FlowArrowBuilder.EraseUnusedArrows(document.Database, transaction);
                transaction.Commit();
                document.Editor.WriteMessage(Labels.ae(), erased);
            }
        }
        catch (System.Exception ex)
        {
            document.Editor.WriteMessage(Labels.ac() + ex.Message);
        }
    }

    [CommandMethod("CDFLOWSIL")]
    public void ClearFlowArrowsAlias()
    {
        ClearFlowArrows();
    }

    // ── Ayarlar penceresi: CDFLOWSETTINGS ──────────────────────────

    [CommandMethod("CDFLOWSETTINGS")]
    public void ShowSettings()
    {
        try
        {
            // When the named system variable reads 0, the prompts of RunCommandLineSettings
            // replace the window. Convert.ToInt16 accepts the boxed value whatever integer type
            // GetSystemVariable returns.
            if (Convert.ToInt16(AcadApp.GetSystemVariable(Labels.aF())) == 0)
            {
                RunCommandLineSettings();
                return;
            }

            var window = new FlowSettingsWindow();
            AcadApp.ShowModalWindow(window);
            if (!window.Saved)
            {
                return; // vazgeçildi
            }

            Document document = AcadApp.DocumentManager.MdiActiveDocument;
            document?.Editor.WriteMessage(Labels.af());
            // RunFlowArrows loads its settings itself through MarkerSettings.Load; nothing is
            // passed to it from the window.
            if (window.ApplyNow && document != null)
            {
                RunFlowArrows();
            }
        }
        catch (System.Exception ex)
        {
            AcadApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(Labels.aG() + ex.Message);
        }
    }

    // ── Hakkında penceresi: CDFLOWABOUT ──────────────────────────

    [CommandMethod("CDFLOWABOUT")]
    public void ShowAbout()
    {
        try
        {
            AcadApp.ShowModalWindow(new AboutWindow());
        }
        catch (System.Exception ex)
        {
            AcadApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(Labels.ag() + ex.Message);
        }
    }

    // ── Komut satırı üzerinden ayarlar ───────────────

    [CommandMethod("CDFLOWCLI")]
    public void RunCommandLineSettings()
    {
        var document = AcadApp.DocumentManager.MdiActiveDocument;
        if (document == null)
        {
            return;
        }

        var editor = document.Editor;
        var settings = MarkerSettings.Load();

        // The hint is computed from a new MarkerSettings, not the loaded one, so it shows what
        // GetDefaultSpacing gives for a fresh instance. The loaded Spacing is the answer taken
        // when the user presses Enter.
        var spacingOptions = new PromptDoubleOptions(Labels.aH() + GetDefaultSpacing(document.Database, new MarkerSettings()).ToString(Labels.X()) + Labels.Y())
        {
            // A 0 answer is accepted and stored; GetDefaultSpacing then falls back to the
            // unit-based value.
            AllowNegative = false,
            AllowZero = true,
            DefaultValue = settings.Spacing,
            UseDefaultValue = true
        };
        var spacingResult = editor.GetDouble(spacingOptions);
        // Cancelling here leaves the settings unsaved.
        if (spacingResult.Status != PromptStatus.OK)
        {
            return;
        }

        settings.Spacing = spacingResult.Value;

        var insulationOptions = new PromptKeywordOptions(Labels.ah())
        {
            AllowNone = true
        };
        insulationOptions.Keywords.Add(Labels.aI());
        insulationOptions.Keywords.Add(Labels.ai());
        insulationOptions.Keywords.Default = settings.UseInsulation ? Labels.aI() : Labels.ai();
        var insulationResult = editor.GetKeywords(insulationOptions);
        // Any status other than OK leaves UseInsulation as it was loaded; the new spacing is still
        // saved below.
        if (insulationResult.Status == PromptStatus.OK)
        {
            settings.UseInsulation = insulationResult.StringResult == Labels.aI();
        }

        settings.Save();
        editor.WriteMessage(Labels.aJ());
    }

    [CommandMethod("CDFLOWAYAR")]
    public void RunCommandLineSettingsAlias()
    {
        RunCommandLineSettings();
    }

    // Analiz sonuçları
    private sealed class FlowResult
    {
        public PipelineNetwork Network;
        /// <summary>
        /// Each segment is paired with its flow vector: the segment's own vector, flipped when the
        /// graph says flow runs the other way.
        /// </summary>
        public readonly List<KeyValuePair<PipeSegment, Vector3d>> Arrows = new List<KeyValuePair<PipeSegment, Vector3d>>();
        /// <summary>
        /// These are the EntityIds of segments for which the graph gave no direction.
        /// </summary>
        public readonly List<ObjectId> Unmatched = new List<ObjectId>();
    }
}
