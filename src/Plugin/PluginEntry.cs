/*
 * Registered as the AutoCAD extension application, it hooks the Idle event at load and retries
 * building the ribbon on idle, at most every 2.5 seconds. Once RibbonCreator reports success it
 * unhooks, and Terminate unhooks as well.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AlreNex.FlowArrows.Plugin
{
    public class PluginEntry : IExtensionApplication
    {
        /// <summary>
        /// Starts at MinValue so the first idle event always attempts the ribbon.
        /// </summary>
        private DateTime _lastRibbonEnsure = DateTime.MinValue;

        public void Initialize()
        {
            try
            {
                Application.Idle += OnApplicationIdle;
            }
            catch { /* ignore */ }

            try
            {
                Document? doc = Application.DocumentManager.MdiActiveDocument;
                doc?.Editor.WriteMessage(Labels.K());
            }
            catch { /* ignore */ }
        }

        private void OnApplicationIdle(object? sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            if ((now - _lastRibbonEnsure).TotalSeconds < 2.5)
                return;

            _lastRibbonEnsure = now;
            try
            {
                // A false result means the ribbon isn't available yet; the handler stays attached
                // and tries again after the interval.
                if (Ribbon.RibbonCreator.EnsureRibbon())
                    Application.Idle -= OnApplicationIdle;
            }
            catch { /* ignore */ }
        }

        public void Terminate()
        {
            try
            {
                Application.Idle -= OnApplicationIdle;
            }
            catch { /* ignore */ }
        }
    }
}
