/*
 * Builds or refreshes a ribbon tab holding a tools panel of three buttons and a settings panel of
 * two, and each button runs a command string through RibbonCommandHandler. Tabs, panels and
 * buttons are found by fixed ids and reconfigured in place, so repeated calls update titles,
 * images and commands without adding duplicates. Button images come from an embedded resource, or
 * else from a Resources folder beside the assembly's folder, decoded at 16 and 32 pixels.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Windows;

namespace AlreNex.FlowArrows.Ribbon
{
    /// <summary>
    /// Builds the Flow Arrows ribbon tab: a tool panel (create, check, clear) and a settings
    /// panel. Existing tabs, panels and buttons are reused instead of being added again.
    /// </summary>
    public static class RibbonCreator
    {
        /// <summary>
        /// These ids are the only link between calls; changing one makes the next call add a second
        /// tab or panel instead of reusing the old one.
        /// </summary>
        private const string TabId = "AlreNexFlowArrowsTab";
        private const string TabTitle = "CD Flow Arrows";
        private const string ToolsPanelId = "AlreNexFlowArrowsToolsPanel";
        private const string SettingsPanelId = "AlreNexFlowArrowsSettingsPanel";

        /// <summary>
        /// Creates the ribbon if it doesn't exist yet. Returns false if the ribbon isn't
        /// available so the caller can retry later.
        /// </summary>
        public static bool EnsureRibbon()
        {
            // This is null until AutoCAD has created its ribbon, and the false returned here is
            // what makes the idle handler retry.
            RibbonControl? ribbon = ComponentManager.Ribbon;
            if (ribbon == null)
                return false;

            RibbonTab? tab = FindTab(ribbon, TabId);
            if (tab == null)
            {
                tab = new RibbonTab { Id = TabId, Title = TabTitle, IsVisible = true };
                ribbon.Tabs.Add(tab);
            }
            else
            {
                // A reused tab is reset in case its title or visibility was changed after it was
                // added.
                tab.Title = TabTitle;
                tab.IsVisible = true;
            }

            RibbonPanelSource toolsSource = EnsurePanel(tab, ToolsPanelId, "TOOLS");
            EnsureButton(toolsSource, "CDFlowCreateBtn", "Create / Update\nFlow Arrows",
                "CDFLOW", "Propagate Plant 3D Flow Arrow markers along the entire pipeline and branches, placing 3D flow bands for Navisworks.", "FlowArrows.png");
            EnsureButton(toolsSource, "CDFlowCheckBtn", "Check\nUnresolved",
                "CDFLOWCHECK", "Select pipes whose flow direction could not be determined or Flow Arrow markers that could not be linked.", "CheckFlow.png");
            EnsureButton(toolsSource, "CDFlowClearBtn", "Clear\nMarkers",
                "CDFLOWCLEAR", "Remove all 3D flow direction bands created by this plug-in.", "ClearFlow.png");

            RibbonPanelSource settingsSource = EnsurePanel(tab, SettingsPanelId, "SETTINGS");
            EnsureButton(settingsSource, "CDFlowSettingsBtn", "Marker\nSettings",
                "CDFLOWSETTINGS", "Configure marker spacing, insulation surface placement, and band/arrow colors.", "FlowSettings.png");
            EnsureButton(settingsSource, "CDFlowAboutBtn", "About",
                "CDFLOWABOUT", "View version information and quick usage steps for CD Design Flow Arrows.", "Info.png");

            return true;
        }

        private static RibbonTab? FindTab(RibbonControl ribbon, string tabId)
        {
            foreach (RibbonTab t in ribbon.Tabs)
            {
                if (string.Equals(t.Id, tabId, StringComparison.Ordinal))
                    return t;
            }
            return null;
        }

        private static RibbonPanelSource EnsurePanel(RibbonTab tab, string panelId, string title)
        {
            foreach (RibbonPanel p in tab.Panels)
            {
                bool panelIdMatch = string.Equals(p.Id, panelId, StringComparison.Ordinal);
                // A panel matches by either its own id or its source's id. Both are then set to
                // panelId, so later lookups match on either.
                bool sourceIdMatch = string.Equals(p.Source?.Id, panelId, StringComparison.Ordinal);

                if (!panelIdMatch && !sourceIdMatch)
                    continue;

                // A matching panel with no source is passed over, and if nothing else matches, a
                // new panel is added beside it.
                if (p.Source != null)
                {
                    p.Id = panelId;
                    p.Source.Id = panelId;
                    p.Source.Title = title;
                    return p.Source;
                }
            }

            var source = new RibbonPanelSource { Id = panelId, Title = title };
            var panel = new RibbonPanel { Id = panelId, Source = source };
            tab.Panels.Add(panel);
            return source;
        }

        private static void EnsureButton(RibbonPanelSource panel, string buttonId, string text,
            string command, string tooltip, string imageName)
        {
            // Images are loaded before the search so that an existing button is refreshed with
            // them too.
            ImageSource? small = LoadImage(imageName, 16);
            ImageSource? large = LoadImage(imageName, 32);

            foreach (RibbonItem item in panel.Items)
            {
                if (!string.Equals(item.Id, buttonId, StringComparison.Ordinal))
                    continue;
                // An item with this id that is not a RibbonButton is left alone, and a new button
                // with the same id is added after the loop.
                if (item is RibbonButton existing)
                {
                    ConfigureButton(existing, text, command, tooltip, small, large);
                    return;
                }
            }

            var b = new RibbonButton { Id = buttonId };
            ConfigureButton(b, text, command, tooltip, small, large);
            panel.Items.Add(b);
        }

        private static void ConfigureButton(RibbonButton btn, string text, string command,
            string tooltip, ImageSource? small, ImageSource? large)
        {
            btn.Text = text;
            btn.ShowText = true;
            btn.ShowImage = small != null || large != null;
            // Each size falls back to the other, so one found image serves both; with no image at
            // all, ShowImage is false.
            btn.Image = small ?? large;
            btn.LargeImage = large ?? small;
            btn.Size = RibbonItemSize.Large;
            btn.Orientation = System.Windows.Controls.Orientation.Vertical;
            btn.CommandHandler = new RibbonCommandHandler(command);
            // The tooltip title joins the label's lines, so 'Check\nUnresolved' becomes 'Check
            // Unresolved'.
            btn.ToolTip = new RibbonToolTip { Title = text.Replace("\n", " "), Content = tooltip };
        }

        private static ImageSource? LoadImage(string imageName, int size)
        {
            try
            {
                string assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name!;
                // First tries the image compiled into this assembly under Images; any failure,
                // such as a missing resource, drops through to the disk lookup.
                var pack = new Uri(
                    "pack://application:,,,/" + assemblyName + ";component/Images/" + imageName,
                    UriKind.Absolute);
                return DecodeBitmap(pack, size);
            }
            catch { }

            try
            {
                string? dir = System.IO.Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(dir))
                {
                    // Looks in a Resources folder that sits beside the assembly's directory, one
                    // level up from it.
                    string disk = System.IO.Path.GetFullPath(
                        System.IO.Path.Combine(dir, "..", "Resources", imageName));
                    if (System.IO.File.Exists(disk))
                        return DecodeBitmap(new Uri(disk, UriKind.Absolute), size);
                }
            }
            catch { }

            return null;
        }

        private static ImageSource DecodeBitmap(Uri uri, int size)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = uri;
            // OnLoad reads the whole image during EndInit, so a missing or bad file throws inside
            // LoadImage's try blocks and no stream stays open afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Setting both decode sizes gives a square image at the requested 16 or 32 pixels,
            // whatever the source's aspect ratio.
            bitmap.DecodePixelWidth = size;
            bitmap.DecodePixelHeight = size;
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // built it.
            bitmap.Freeze();
            return bitmap;
        }
    }
}
