/*
 * Turns a device flavor into display values for a device picker: an edition label, jitter strings
 * and a schematic image drawn from application resources. The constructor stops with only
 * ErrorMessage set when the flavor has no model. Otherwise it seeds SelectedResolution and
 * IsHighRes from the flavor and subscribes so that changes to ForceHighImpedance,
 * SelectedResolution and IsHighRes are written back into the same flavor object. Resolution
 * changes then call Refresh, which picks a schematic builder by synchronizer use and model. Each
 * builder looks up pens, geometries and drawing groups by key in Application.Current.Resources and
 * draws them into a new DrawingGroup.
 */
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Media;

namespace LorbeLix.ViewModels
{
    public class RealDeviceSelectorViewModel : ReactiveObject
    {
        private DeviceFlavor _flavor;
        private bool _forceHighImpedance;
        private Resolution _selectedResolution;
        private bool _isHighRes;
        private string _standardJitter;
        private string _highResJitter;
        private string _editionString;
        private DrawingImage _imageSource;
        private string _errorMessage;

        public DeviceFlavor Flavor
        {
            get => _flavor;
            set => this.RaiseAndSetIfChanged(ref _flavor, value);
        }


        public bool ForceHighImpedance
        {
            get => _forceHighImpedance;
            set => this.RaiseAndSetIfChanged(ref _forceHighImpedance, value);
        }

        public Resolution SelectedResolution
        {
            get => _selectedResolution;
            set => this.RaiseAndSetIfChanged(ref _selectedResolution, value);
        }

        public bool IsHighRes
        {
            get => _isHighRes;
            set => this.RaiseAndSetIfChanged(ref _isHighRes, value);
        }
        public string StandardJitter
        {
            get => _standardJitter;
            set => this.RaiseAndSetIfChanged(ref _standardJitter, value);
        }

        public string HighResJitter
        {
            get => _highResJitter;
            set => this.RaiseAndSetIfChanged(ref _highResJitter, value);
        }

        public string EditionString
        {
            get => _editionString;
            set => this.RaiseAndSetIfChanged(ref _editionString, value);
        }

        public DrawingImage ImageSource
        {
            get => _imageSource;
            set => this.RaiseAndSetIfChanged(ref _imageSource, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
        }

        /// <summary>
        /// The flavor passed in is not copied: the subscriptions below change its properties in
        /// place, so whoever holds the same object sees the user's choices.
        /// </summary>
        public RealDeviceSelectorViewModel(DeviceFlavor flavor)

        {
            Flavor = flavor;
            // With no model, no subscriptions are made and Refresh never runs, so every display
            // property except Flavor and ErrorMessage keeps its default value.
            if (Flavor.Model == Model.None)
            {
                ErrorMessage = flavor.ErrorMessage;
                return;
            }
            SelectedResolution = Flavor.Resolution;
            // Any resolution other than Standard counts as high-res mode.
            IsHighRes = Flavor.Resolution != Resolution.Standard;

            // WhenAnyValue emits the current value at once, so Flavor.ForceHighImpedance is set to
            // false during construction even if the flavor held true.
            this.WhenAnyValue(x => x.ForceHighImpedance).Subscribe(forceHighImpedance =>
            {
                Flavor.ForceHighImpedance = forceHighImpedance;
            });

            // This subscription also fires immediately with the seeded resolution, so Refresh has
            // already run once before the explicit call at the end.
            this.WhenAnyValue(x => x.SelectedResolution).Subscribe(resolution =>
            {
                Flavor.Resolution = resolution;
                Refresh();
            });

            // WhenAnyValue emits immediately. IsHighRes is seeded from the flavor above and the
            // initial emission is skipped, so the seeded resolution is kept until the user
            // changes the mode.
            this.WhenAnyValue(x => x.IsHighRes).Skip(1).Subscribe(highResMode =>
            {
                // Turning the mode on always picks HighRes, even if the flavor was seeded with
                // another non-standard resolution. SelectedResolution is not updated here, so it
                // can differ from Flavor.Resolution afterwards.
                Flavor.Resolution = highResMode ? Resolution.HighRes : Resolution.Standard;
                Refresh();
            });
            Refresh();
        }

        /// <summary>
        /// Rebuilds the display properties from the flavor's current state. A synchronized flavor
        /// sets only the label and image, and TT20 leaves HighResJitter unchanged, so values from
        /// an earlier call can remain. A non-synchronized model other than TT20, TTU or TTX throws.
        /// </summary>
        public void Refresh()
        {
            if (Flavor.IsUsingSynchronizer)
            {
                EditionString = "Synchronized";
                ImageSource = BuildSchematicForSynchronizedDevices();
            }
            else
            {
                // A null channel list counts as no licensed channels, and duplicate channel
                // numbers collapse into one.
                HashSet<int> flavorChannels = Flavor.LicensedChannels?.ToHashSet() ?? new HashSet<int>();

                switch (Flavor.Model)
                {
                    case Model.TT20:
                        // Only the Educational edition gets a label; every other edition shows an
                        // empty string.
                        EditionString = Flavor.Edition == Edition.Educational ? "EDU" : "";
                        ImageSource = BuildSchematicForTT20(flavorChannels);
                        StandardJitter = HardwareSpecification.GetSafeTT20JitterString(Flavor.Edition);
                        break;
                    default:
                        EditionString = Flavor.Edition.GetDescription();
                        switch (Flavor.Model)
                        {
                            case Model.TTU:
                                HashSet<int> highResChannels;
                                HashSet<int> standardChannels;

                                if (Flavor.Resolution == Resolution.Standard)
                                {
                                    highResChannels = new HashSet<int>();
                                    standardChannels = flavorChannels;
                                }
                                else
                                {
                                    // Only the number of licensed channels is used, not which
                                    // ones. Example: with 8 licensed channels and a high-res list
                                    // of 4, all 4 become high-res and the first 4 standard
                                    // channels fill the rest. The subtraction cannot go negative
                                    // because Take never returns more than the licensed count.
                                    highResChannels = HardwareSpecification.GetTTUltraHighResChannels(Flavor.Resolution).Take(flavorChannels.Count).ToHashSet();
                                    standardChannels = HardwareSpecification.GetTTUltraLStandardChannels(Flavor.Resolution)
                                                                            .Take(flavorChannels.Count - highResChannels.Count).ToHashSet();
                                }
                                ImageSource = BuildSchematicForTTUltra(standardChannels, highResChannels);
                                // A null jitter string is left whenever no channel of that kind is
                                // licensed.
                                StandardJitter = standardChannels.Count == 0 ? null : HardwareSpecification.GetSafeTTUJitterString(Resolution.Standard, Flavor.Edition);
                                HighResJitter = highResChannels.Count == 0 ? null : HardwareSpecification.GetSafeTTUJitterString(Flavor.Resolution, Flavor.Edition);
                                break;
                            case Model.TTX:
                                HashSet<int> highResChannelsForTTX;
                                HashSet<int> standardChannelsForTTX;
                                if (Flavor.Resolution == Resolution.Standard)
                                {
                                    highResChannelsForTTX = new HashSet<int>();
                                    standardChannelsForTTX = flavorChannels;
                                }
                                else
                                {
                                    // In high-res mode every licensed channel counts as high-res
                                    // and none as standard. Example: 16 licensed channels take the
                                    // first 16 entries of TTXHighResChannels, and StandardJitter
                                    // becomes null.
                                    highResChannelsForTTX = HardwareSpecification.TTXHighResChannels.Take(flavorChannels.Count).ToHashSet();
                                    standardChannelsForTTX = new HashSet<int>();
                                }
                                ImageSource = BuildSchematicForTTX(standardChannelsForTTX, highResChannelsForTTX);
                                // Fixed values; ToString uses the current culture, so 1.5 may show
                                // with a comma as the decimal separator.
                                StandardJitter = standardChannelsForTTX.Count == 0 ? null : 2.ToString() + " ps";
                                HighResJitter = highResChannelsForTTX.Count == 0 ? null : 1.5.ToString() + " ps";
                                break;
                            default:
                                throw Checker.NewWrongPlaceException();
                        }
                        break;

                }
            }
        }

        /// <summary>
        /// Draws two resource groups, the second on top of the first. It ignores licensed channels
        /// and reuses the TT20 curve group.
        /// </summary>
        private static DrawingImage BuildSchematicForSynchronizedDevices()
        {
            ResourceDictionary resources = Application.Current.Resources;

            DrawingImage result = new DrawingImage();
            DrawingGroup drawing = new DrawingGroup();
            // Append opens a context that adds to the group; the content is committed only when
            // the context is closed below.
            var context = drawing.Append();

            context.DrawDrawing(resources["TTV_DrawingGroup"] as DrawingGroup);
            context.DrawDrawing(resources["TT20RmsCurveGroup"] as DrawingGroup);

            context.Close();
            result.Drawing = drawing;
            return result;
        }

        /// <summary>
        /// Licensed channels get the highlight pen and all others the plain pen. Keys are built
        /// from the channel number, so channel 3 draws "TT20Input3" and "TT20Pin3".
        /// </summary>
        private static DrawingImage BuildSchematicForTT20(HashSet<int> licensedChannels)
        {
            ResourceDictionary resources = Application.Current.Resources;
            DrawingImage result = new DrawingImage();
            DrawingGroup drawing = new DrawingGroup();
            var context = drawing.Append();

            Pen highlightPen = resources["TT_HighlightPen"] as Pen;
            Pen noHighlightPen = resources["TT_NoHighlightPen"] as Pen;
            Pen greenLedPen = resources["TT_LedGreenPen"] as Pen;
            
            foreach (int channel in HardwareSpecification.TT20Channels)
            {
                Pen pen = licensedChannels.Contains(channel) ? highlightPen : noHighlightPen;
                context.DrawGeometry(Brushes.Transparent, pen, resources[$"TT20Input{channel}"] as EllipseGeometry);
                context.DrawGeometry(Brushes.Transparent, pen, resources[$"TT20Pin{channel}"] as EllipseGeometry);
            }

            // These groups are drawn after the channel circles, so they appear above them.
            context.DrawDrawing(resources["TT20RmsCurveGroup"] as DrawingGroup);
            context.DrawDrawing(resources["TT20MiscConnectorsGroup"] as DrawingGroup);
            context.DrawDrawing(resources["TT20OuterBorderGroup"] as DrawingGroup);

            // Each LED is filled with the brush of its own pen.
            context.DrawGeometry(greenLedPen.Brush, greenLedPen, resources["TT20PowerLed"] as EllipseGeometry);
            context.DrawGeometry(greenLedPen.Brush, greenLedPen, resources["TT20StatusLed"] as EllipseGeometry);

            context.Close();
            result.Drawing = drawing;
            return result;
        }

        /// <summary>
        /// Background groups and LEDs are drawn first, and the channel circles last, so the circles
        /// sit on top.
        /// </summary>
        private static DrawingImage BuildSchematicForTTUltra(HashSet<int> licensedStandardChannels, HashSet<int> licensedHighResChannels)
        {
            ResourceDictionary resources = Application.Current.Resources;
            DrawingImage result = new DrawingImage();
            DrawingGroup drawing = new DrawingGroup();
            var context = drawing.Append();

            Pen highlightPen = resources["TT_HighlightPen"] as Pen;
            Pen altHighlightPen = resources["TT_AltHighlightPen"] as Pen;
            Pen noHighlightPen = resources["TT_NoHighlightPen"] as Pen;
            Pen greenLedPen = resources["TT_LedGreenPen"] as Pen;
            
            context.DrawDrawing(resources["TTURmsCurveGroup"] as DrawingGroup);
            context.DrawDrawing(resources["TTUMiscConnectorsGroup"] as DrawingGroup);
            context.DrawDrawing(resources["TTUOuterBorderGroup"] as DrawingGroup);

            context.DrawGeometry(greenLedPen.Brush, greenLedPen, resources["TTUPowerLed"] as EllipseGeometry);
            context.DrawGeometry(greenLedPen.Brush, greenLedPen, resources["TTUStatusLed"] as EllipseGeometry);
            context.DrawGeometry(greenLedPen.Brush, greenLedPen, resources["TTUClkLed"] as EllipseGeometry);
            context.DrawGeometry(greenLedPen.Brush, greenLedPen, resources["TTUIn1Led"] as EllipseGeometry);
            context.DrawGeometry(greenLedPen.Brush, greenLedPen, resources["TTUIn2Led"] as EllipseGeometry);

            foreach (int channel in HardwareSpecification.TTUltraChannels)
            {
                // A channel found in both sets gets the high-res pen, because that set is checked
                // first.
                Pen pen = licensedHighResChannels.Contains(channel) ? altHighlightPen :
                                    licensedStandardChannels.Contains(channel) ? highlightPen :
                                    noHighlightPen;
                context.DrawGeometry(Brushes.Transparent, pen, resources[$"TTUInput{channel}"] as EllipseGeometry);
                context.DrawGeometry(Brushes.Transparent, pen, resources[$"TTUPin{channel}"] as EllipseGeometry);
            }

            context.Close();
            result.Drawing = drawing;
            return result;
        }

        /// <summary>
        /// Unlike the other builders, channel circles are placed by computed coordinates instead of
        /// resource geometries.
        /// </summary>
        private static DrawingImage BuildSchematicForTTX(HashSet<int> licensedStandardChannels, HashSet<int> licensedHighResChannels)
        {
            ResourceDictionary resources = Application.Current.Resources;
            DrawingImage result = new DrawingImage();
            DrawingGroup drawing = new DrawingGroup();
            var context = drawing.Append();

            Pen highlightPen = resources["TT_HighlightPen"] as Pen;
            Pen altHighlightPen = resources["TT_AltHighlightPen"] as Pen;
            Pen noHighlightPen = resources["TT_NoHighlightPen"] as Pen;
            Pen greenLedPen = resources["TT_LedGreenPen"] as Pen;
            Pen whiteLedPen = resources["TT_LedWhitePen"] as Pen;

            context.DrawDrawing(resources["TTXGroup"] as DrawingGroup);
            
            foreach (int channel in HardwareSpecification.TTXChannels)
            {
                Pen pen;
                if (licensedHighResChannels.Contains(channel))
                    pen = altHighlightPen;
                else if (licensedStandardChannels.Contains(channel))
                    pen = highlightPen;
                else
                    pen = noHighlightPen;

                // Channels from 19 upward are shifted right by 15. Example: channel 18 lands at x
                // = 5 + 198 = 203, channel 19 at x = 15 + 5 + 209 = 229.
                double x = channel < 19 ? 0 : 15;
                Point p = new Point(x + 5 + 11 * channel, 35);
                // An outer ring of radius 3 and an inner dot of radius 1, both in the channel's
                // pen.
                context.DrawGeometry(Brushes.Transparent, pen, new EllipseGeometry(p, 3, 3));
                context.DrawGeometry(Brushes.Transparent, pen, new EllipseGeometry(p, 1, 1));
                // Any licensed channel, of either kind, gets a green LED and an unlicensed one a
                // white LED, drawn at y = 27 above its pin.
                Pen ledPen = licensedHighResChannels.Contains(channel) ? greenLedPen :
                                    licensedStandardChannels.Contains(channel) ? greenLedPen :
                                    whiteLedPen;
                context.DrawGeometry(ledPen.Brush, ledPen, new EllipseGeometry(new Point(p.X, 27), 1, 1));
            }

            // Closing commits everything drawn into the group before it is handed to the image.
            context.Close();
            result.Drawing = drawing;
            return result;
        }
    }
}
