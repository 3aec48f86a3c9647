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
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
        {
            return;
        }

        var editor = document.Editor;
        var database = document.Database;
        var rules = MarkerSettings.Load();
        double scale = GetDefaultSpacing(database, rules);

        try
        {
            using (document.LockDocument())
            {
                int number;
                using (var transaction = database.TransactionManager.StartTransaction())
                {
                    // Earlier arrows are erased and committed in a separate transaction before the
                    // analysis, so a failure later does not bring them back.
                    number = FlowArrowBuilder.EraseUnusedArrows(database, transaction);
                    transaction.Commit();
                }

                using var transaction2 = database.TransactionManager.StartTransaction();
                var buffer = Analyze(database, transaction2, rules);
                var closure = buffer.Plan;
                // A zero ArrowCount means nothing was found to analyse; the erase above has
                // already been committed.
                if (closure.ArrowCount == 0)
                {
                    transaction2.Commit();
                    editor.WriteMessage(Labels.y());
                    return;
                }

                FlowArrowBuilder.EnsureRegApp(database, transaction2);
                ObjectId layerId = FlowArrowBuilder.EnsureLayer(database, transaction2, rules, out bool layer);
                // The arrow block is only defined when at least one segment has a direction.
                ObjectId blockId = buffer.Arrows.Count > 0
                    ? FlowArrowBuilder.EnsureFlowArrowBlock(database, transaction2, rules)
                    : ObjectId.Null;
                var model = (BlockTableRecord)transaction2.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);

                int brightness = 0;
                foreach (var item in buffer.Arrows)
                {
                    var edge = item.Key;
                    var closure1 = item.Value;
                    double lineLength = edge.StartPoint.DistanceTo(edge.EndPoint);
                    double scale0 = SpacingMath.MarkerLength(edge.Radius, rules.ScaleFactor);

                    // The arrows run from StartPoint when the flow points toward EndPoint, and
                    // from EndPoint otherwise.
                    bool isClosed = closure1.DotProduct(edge.EndPoint - edge.StartPoint) >= 0;

                    List<double>? rangeFrom = null;
                    if (edge.Stations.Count > 0)
                    {
                        rangeFrom = new List<double>(edge.Stations.Count);
                        foreach (double j in edge.Stations)
                        {
                            // Station distances are measured from StartPoint, so they are mirrored
                            // when the arrows start from EndPoint.
                            rangeFrom.Add(isClosed ? j : lineLength - j);
                        }
                    }

                    var positions = SpacingMath.ComputeSpacing(lineLength, scale0, scale, stations: rangeFrom);
                    if (positions.Count == 0)
                    {
                        continue;
                    }

                    var startPoint = isClosed ? edge.StartPoint : edge.EndPoint;
                    var closureVector = closure1.GetNormal();
                    foreach (double item2 in positions)
                    {
                        // Each position is a distance along the unit flow vector from the chosen
                        // start point.
                        var position = startPoint + closureVector * item2;
                        var insertedBlock = FlowArrowBuilder.CreateArrowReference(blockId, layerId, position, closureVector, edge.Radius, edge.EntityId.Handle);
                        model.AppendEntity(insertedBlock);
                        transaction2.AddNewlyCreatedDBObject(insertedBlock, add: true);
                        FlowArrowBuilder.AttachXData(insertedBlock, edge.EntityId.Handle);
                        brightness++;
                    }
                }

                // The layer is only locked when EnsureLayer reports that it asked for this, and
                // the lock happens after the arrows are placed.
                if (layer)
                {
                    var layerTableRecord = (LayerTableRecord)transaction2.GetObject(layerId, OpenMode.ForWrite);
                    layerTableRecord.IsLocked = true;
                }

                transaction2.Commit();
                editor.WriteMessage(Labels.Z(), closure.ArrowCount, closure.UnassignedArrowIds.Count);
                editor.WriteMessage(Labels.z(), closure.Segments.Count, buffer.Arrows.Count, buffer.Unmatched.Count);
                editor.WriteMessage(Labels.aA(), closure.LinkCount, closure.NearbyLinkCount, closure.Graph.ConflictCount);
                editor.WriteMessage(Labels.aa(), brightness, number, scale, rules.LayerName);

                foreach (string item3 in closure.Warnings)
                {
                    editor.WriteMessage(Labels.aB() + item3);
                }

                if (buffer.Unmatched.Count > 0 || closure.UnassignedArrowIds.Count > 0)
                {
                    editor.WriteMessage(Labels.ab());
                }

                if (closure.Graph.ConflictCount > 0)
                {
                    editor.WriteMessage(Labels.aC());
                }
            }
        }
        catch (System.Exception ex)
        {
            editor.WriteMessage(Labels.ac() + ex.Message);
        }
    }

    // ── Toplama (okla çizim yapmadan) ───────────────────────────────────────

    private static FlowResult Analyze(Database database, Transaction transaction, MarkerSettings settings)
    {
        var buffer = new FlowResult
        {
            Plan = IsoGraphBuilder.BuildGraph(database, transaction, settings)
        };

        foreach (var edge in buffer.Plan.Segments)
        {
            // A segment gets an arrow only when its end roles give a single direction; otherwise
            // it goes into the unmatched list.
            var closure = buffer.Plan.Graph.GetFlowDirection(edge.StartNode, edge.EndNode);
            if (closure.HasValue)
            {
                var direction = edge.EndPoint - edge.StartPoint;
                var separation = closure.Value;
                // The segment vector is flipped to point with the flow, keeping its length.
                if (direction.DotProduct(new Vector3d(separation.X, separation.Y, separation.Z)) < 0)
                {
                    direction = -direction;
                }

                buffer.Arrows.Add(new KeyValuePair<PipeSegment, Vector3d>(edge, direction));
            }
            else
            {
                buffer.Unmatched.Add(edge.EntityId);
            }
        }

        return buffer;
    }

    public static double GetDefaultSpacing(Database database, MarkerSettings settings)
    {
        // A positive saved spacing overrides the unit-based defaults; zero means use the defaults.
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
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
        {
            return;
        }

        var editor = document.Editor;
        var database = document.Database;

        try
        {
            FlowResult closure;
            using (document.LockDocument())
            {
                using (var transaction = database.TransactionManager.StartTransaction())
                {
                    closure = Analyze(database, transaction, MarkerSettings.Load());
                    // Analysis only reads the drawing; the commit just closes the transaction.
                    transaction.Commit();
                }
            }

            // Unmatched segments and arrows that found no group are selected together for the user
            // to inspect.
            var list = new List<ObjectId>(closure.Unmatched);
            list.AddRange(closure.Plan.UnassignedArrowIds);
            editor.WriteMessage(Labels.aD(), closure.Plan.ArrowCount, closure.Arrows.Count, closure.Unmatched.Count, closure.Plan.UnassignedArrowIds.Count, closure.Plan.Graph.ConflictCount);
            if (list.Count == 0)
            {
                editor.WriteMessage(Labels.ad());
                return;
            }

            editor.SetImpliedSelection(list.ToArray());
            editor.WriteMessage(Labels.aE(), list.Count);
        }
        catch (System.Exception ex)
        {
            editor.WriteMessage(Labels.ac() + ex.Message);
        }
    }

    [CommandMethod("CDFLOWKONTROL", CommandFlags.Redraw)]
    public void CheckFlowArrowsAlias()
    {
        CheckFlowArrows();
    }

    // ── Temizleme: CDFLOWCLEAR ──────────────────────────────────────

    [CommandMethod("CDFLOWCLEAR")]
    public void ClearFlowArrows()
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
        {
            return;
        }

        try
        {
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                int number = FlowArrowBuilder.EraseUnusedArrows(document.Database, transaction);
                transaction.Commit();
                document.Editor.WriteMessage(Labels.ae(), number);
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
            // When the system variable read here is 0, the command-line prompts are used instead
            // of the window.
            if (System.Convert.ToInt16(AcadApp.GetSystemVariable(Labels.aF())) == 0)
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

            Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            document?.Editor.WriteMessage(Labels.af());
            if (window.ApplyNow && document != null)
            {
                this.RunFlowArrows();
            }
        }
        catch (System.Exception ex)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(Labels.aG() + ex.Message);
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
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
        {
            return;
        }

        var editor = document.Editor;
        var rules = MarkerSettings.Load();

        // The default shown in the prompt is worked out with fresh settings, so it is the unit
        // default and ignores the saved spacing.
        var options = new PromptDoubleOptions(Labels.aH() + GetDefaultSpacing(document.Database, new MarkerSettings()).ToString(Labels.X()) + Labels.Y())
        {
            AllowNegative = false,
            AllowZero = true,
            DefaultValue = rules.Spacing,
            UseDefaultValue = true
        };
        var done = editor.GetDouble(options);
        if (done.Status != PromptStatus.OK)
        {
            return;
        }

        rules.Spacing = done.Value;

        var options2 = new PromptKeywordOptions(Labels.ah())
        {
            AllowNone = true
        };
        options2.Keywords.Add(Labels.aI());
        options2.Keywords.Add(Labels.ai());
        options2.Keywords.Default = rules.UseInsulation ? Labels.aI() : Labels.ai();
        var done2 = editor.GetKeywords(options2);
        // Escaping the keyword prompt keeps the previous insulation choice, but the new spacing is
        // still saved.
        if (done2.Status == PromptStatus.OK)
        {
            rules.UseInsulation = done2.StringResult == Labels.aI();
        }

        rules.Save();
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
        public PipelineNetwork Plan;
        public readonly List<KeyValuePair<PipeSegment, Vector3d>> Arrows = new List<KeyValuePair<PipeSegment, Vector3d>>();
        public readonly List<ObjectId> Unmatched = new List<ObjectId>();
    }
}
