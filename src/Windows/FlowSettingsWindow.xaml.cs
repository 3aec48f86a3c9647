/*
 * Edits the saved marker settings in a dialog: the constructor loads them, fills the spacing box,
 * insulation check box and colour swatches, and draws a preview. The colour buttons write the
 * chosen values straight into the loaded settings fields and redraw, while Reset swaps in fresh
 * defaults without saving. Save and Save & Apply both parse the spacing, write the file and close
 * the dialog with Saved set, differing only in ApplyNow for the caller to read. Fields with no
 * control here, such as LayerName and ShowLabels, are saved as loaded.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using AlreNex.FlowArrows.Model;
using AcColor = Autodesk.AutoCAD.Colors.Color;

namespace AlreNex.FlowArrows.Windows
{
    public partial class FlowSettingsWindow : Window
    {
        /// <summary>
        /// Not readonly because Reset replaces it and PickRgb edits its colour fields through ref
        /// arguments.
        /// </summary>
        private MarkerSettings _settings;

        /// <summary>True when the user pressed Save (also set after Save &amp; Apply).</summary>
        public bool Saved { get; private set; }

        /// <summary>True when the user asked to apply the saved settings right away.</summary>
        public bool ApplyNow { get; private set; }

        public FlowSettingsWindow()
        {
            InitializeComponent();
            WindowIconLoader.SetIcon(this);
            _settings = MarkerSettings.Load();
            PopulateControls();
            RenderPreview();
        }

        private void PopulateControls()
        {
            // '0.###' shows up to three decimals, so 2.5 appears as '2.5' and 1.23456 as '1.235'.
            // Saving without editing therefore stores the rounded value.
            SpacingBox.Text = _settings.Spacing.ToString("0.###", CultureInfo.InvariantCulture);
            UseInsulationCheck.IsChecked = _settings.UseInsulation;
            UpdateSwatches();
        }

        private void UpdateSwatches()
        {
            BandSwatch.Background = new SolidColorBrush(Color.FromRgb(_settings.BandRed, _settings.BandGreen, _settings.BandBlue));
            BandColorText.Text = $"{_settings.BandRed}, {_settings.BandGreen}, {_settings.BandBlue}";
            ArrowSwatch.Background = new SolidColorBrush(Color.FromRgb(_settings.ArrowRed, _settings.ArrowGreen, _settings.ArrowBlue));
            ArrowColorText.Text = $"{_settings.ArrowRed}, {_settings.ArrowGreen}, {_settings.ArrowBlue}";
        }

        private void SelectBandColor_Click(object sender, RoutedEventArgs e)
        {
            // The swatches and preview are redrawn only when a colour was accepted.
            if (PickRgb(ref _settings.BandRed, ref _settings.BandGreen, ref _settings.BandBlue))
            {
                UpdateSwatches();
                RenderPreview();
            }
        }

        private void SelectArrowColor_Click(object sender, RoutedEventArgs e)
        {
            if (PickRgb(ref _settings.ArrowRed, ref _settings.ArrowGreen, ref _settings.ArrowBlue))
            {
                UpdateSwatches();
                RenderPreview();
            }
        }

        private bool PickRgb(ref byte r, ref byte g, ref byte b)
        {
            var dialog = new Autodesk.AutoCAD.Windows.ColorDialog
            {
                IncludeByBlockByLayer = false,
                Color = AcColor.FromRgb(r, g, b)
            };

            // Cancel or a null colour returns false and leaves r, g and b as they were.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK || dialog.Color == null)
                return false;

            AcColor c = dialog.Color;
            r = c.Red;
            g = c.Green;
            b = c.Blue;
            // Brings this window back to the foreground once the AutoCAD colour dialog has closed.
            Activate();
            return true;
        }

        private void RenderPreview()
        {
            // Returns without drawing if the canvas field from the XAML isn't set.
            if (PreviewCanvas == null)
                return;

            // Cleared first because each colour change or reset redraws every shape; children
            // added later paint over earlier ones.
            PreviewCanvas.Children.Clear();

            var insulation = new LinearGradientBrush(
                Color.FromRgb(0xCB, 0xD5, 0xE1),
                Color.FromRgb(0x47, 0x55, 0x69),
                new Point(0, 0), new Point(0, 1));
            var outlineBrush = new SolidColorBrush(Color.FromRgb(0x1E, 0x29, 0x3B));
            var armature = new LinearGradientBrush(
                Color.FromRgb(0x94, 0xA3, 0xB8),
                Color.FromRgb(0x33, 0x41, 0x55),
                new Point(0, 0), new Point(0, 1));

            // The shell and hose use fixed sizes and colours; only the band, end markers, arrows,
            // strip and label take the user's colours.
            var pipeShell = new Rectangle
            {
                Width = 380,
                Height = 64,
                Fill = insulation,
                Stroke = outlineBrush,
                StrokeThickness = 1.5
            };
            Canvas.SetLeft(pipeShell, 20);
            Canvas.SetTop(pipeShell, 36);
            PreviewCanvas.Children.Add(pipeShell);

            var pipeHose = new Rectangle
            {
                Width = 18,
                Height = 96,
                RadiusX = 2,
                RadiusY = 2,
                Fill = armature,
                Stroke = outlineBrush,
                StrokeThickness = 1.5
            };
            Canvas.SetLeft(pipeHose, 54);
            Canvas.SetTop(pipeHose, 20);
            PreviewCanvas.Children.Add(pipeHose);

            double bandX = 112;
            double bandTop = 32;
            double bandWidth = 205;
            double bandHeight = 72;
            var bandBrush = new SolidColorBrush(Color.FromRgb(_settings.BandRed, _settings.BandGreen, _settings.BandBlue));
            var arrowBrush = new SolidColorBrush(Color.FromRgb(_settings.ArrowRed, _settings.ArrowGreen, _settings.ArrowBlue));

            var band = new Rectangle
            {
                Width = bandWidth,
                Height = bandHeight,
                Fill = bandBrush,
                Stroke = outlineBrush,
                StrokeThickness = 1.2
            };
            Canvas.SetLeft(band, bandX);
            Canvas.SetTop(band, bandTop);
            PreviewCanvas.Children.Add(band);

            double endWidth = 9;
            var startMarker = new Rectangle { Width = endWidth, Height = bandHeight, Fill = arrowBrush };
            Canvas.SetLeft(startMarker, bandX);
            Canvas.SetTop(startMarker, bandTop);
            PreviewCanvas.Children.Add(startMarker);

            var endMarker = new Rectangle { Width = endWidth, Height = bandHeight, Fill = arrowBrush };
            Canvas.SetLeft(endMarker, bandX + bandWidth - endWidth);
            Canvas.SetTop(endMarker, bandTop);
            PreviewCanvas.Children.Add(endMarker);

            double glyphY = bandTop + 5;
            double glyphHeight = bandHeight * 0.54;
            int count = 3;
            // This is the width left after the two end markers and 16 units of margin, split three
            // ways: (205 - 18 - 16) / 3 = 57, which makes each glyph 57 × 0.78 ≈ 44.46 wide.
            double spacing = (bandWidth - endWidth * 2 - 16) / count;
            double glyphLength = spacing * 0.78;
            double midY = glyphY + glyphHeight / 2.0;
            double halfHeight = glyphHeight * 0.4;
            double notch = halfHeight * 0.44;
            double shaft = glyphLength * 0.46;

            for (int i = 0; i < count; i++)
            {
                // Centres the glyphs about the band's middle at 112 + 102.5 = 214.5, so i = 0, 1,
                // 2 gives 157.5, 214.5 and 271.5.
                double centerX = bandX + bandWidth / 2.0 + (i - (count - 1) / 2.0) * spacing;
                double left = centerX - glyphLength / 2.0;
                double right = centerX + glyphLength / 2.0;
                double notchX = right - shaft;

                // Seven points trace a right-pointing arrow: a shaft 2 × notch high from left to
                // notchX, then a head 2 × halfHeight high that ends at right on midY.
                var arrow = new Polygon
                {
                    Fill = arrowBrush,
                    Points = new PointCollection
                    {
                        new Point(left, midY - notch),
                        new Point(notchX, midY - notch),
                        new Point(notchX, midY - halfHeight),
                        new Point(right, midY),
                        new Point(notchX, midY + halfHeight),
                        new Point(notchX, midY + notch),
                        new Point(left, midY + notch)
                    }
                };
                PreviewCanvas.Children.Add(arrow);
            }

            double posStripHeight = bandHeight * 0.34;
            // The strip sits 3 units above the band's bottom edge: 32 + 72 - 24.48 - 3 = 76.52.
            // That is below the glyphs, whose lowest point is midY + halfHeight ≈ 72.
            double posStripY = bandTop + bandHeight - posStripHeight - 3;
            var posStrip = new Rectangle
            {
                Width = bandWidth,
                Height = posStripHeight,
                Fill = arrowBrush
            };
            Canvas.SetLeft(posStrip, bandX);
            Canvas.SetTop(posStrip, posStripY);
            PreviewCanvas.Children.Add(posStrip);

            var posLabel = new TextBlock
            {
                Text = "FLOW",
                FontWeight = FontWeights.ExtraBold,
                FontSize = 16,
                Foreground = bandBrush
            };
            // Measuring with unlimited space fills DesiredSize, which the next two lines use to
            // centre the text on the strip; the text is band-coloured on an arrow-coloured strip.
            posLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(posLabel, bandX + (bandWidth - posLabel.DesiredSize.Width) / 2.0);
            Canvas.SetTop(posLabel, posStripY + (posStripHeight - posLabel.DesiredSize.Height) / 2.0);
            PreviewCanvas.Children.Add(posLabel);
        }

        private void ResetDefaults_Click(object sender, RoutedEventArgs e)
        {
            // Only the window's copy changes; the file keeps its old values unless Save follows.
            _settings = new MarkerSettings();
            PopulateControls();
            RenderPreview();
        }

        private bool ReadAndSave()
        {
            // A comma is read as the decimal point, so '1,5' gives 1.5. Unparsable or negative
            // input shows a warning, saves nothing and keeps the dialog open.
            if (!double.TryParse(SpacingBox.Text.Trim().Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double spacing) || spacing < 0)
            {
                MessageBox.Show(this, "Please enter a valid marker spacing (0 for automatic, or a positive number).",
                    "Invalid Spacing", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            _settings.Spacing = spacing;
            _settings.UseInsulation = UseInsulationCheck.IsChecked == true;
            // The pickers already changed the colour fields in place, so this single call writes
            // them along with spacing and insulation.
            _settings.Save();
            return true;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!ReadAndSave())
                return;
            Saved = true;
            ApplyNow = false;
            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }

        private void SaveAndApply_Click(object sender, RoutedEventArgs e)
        {
            if (!ReadAndSave())
                return;
            Saved = true;
            ApplyNow = true;
            DialogResult = true;
        }
    }
}
