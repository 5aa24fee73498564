/*
 * Builds a WPF audio card in code: a cover disc, a round play button, a seeded bar waveform with
 * elapsed and total times, an optional slider and an optional subtitle list, all driven by one
 * hidden MediaElement. Build creates the controls and keeps per-card state (playing flag,
 * duration, seeking flag) in local variables that its event handlers capture. A 200 ms
 * DispatcherTimer copies the media position into the time text, the bar colours, the slider and,
 * through a registered callback, the subtitle highlight. Two static fields record the last card
 * that started playing and a callback that resets its UI, so starting any card pauses the previous
 * one. BuildSubtitle adds a sentence list that loads from a cache or an async loader the first
 * time it opens, and a click on a sentence seeks there and plays.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using AIAssistantClient.Models;
using Brushes = System.Windows.Media.Brushes;

namespace AIAssistantClient.Views;

/// <summary>
/// Inline audio player shared by the voice conversation bubble and the
/// AudioGenerator detail card:
///   [cover disc] | [play pill] | [ waveform / time / trackbar column ]
/// audioDisc-purple/blue/orange/teal per-theme assets.
/// MediaElement + timer are owned here; border chrome is owned by the host.
/// </summary>
internal static class AudioInlinePlayer
{
    // ---- single active media guard ------------------------------------
    private static MediaElement? _active;
    // Resets the active card's playing flag, glyph and timer when another card takes over.
    private static Action? _pauseActive;

    /// <summary>
    /// Path markup for the play glyph. PauseGeom below replaces it on the same Path while media is
    /// playing, and each swap parses the string again through Geometry.Parse.
    /// </summary>
    private const string PlayGeom = "M4.167 4.166C4.167 3.5 4.88 3.08 5.46 3.42L16.67 9.25C17.25 9.58 17.25 10.42 16.67 10.75L5.46 16.58C4.88 16.92 4.167 16.5 4.167 15.83Z";
    private const string PauseGeom = "M11.5 5C11.5 3.9 12.4 3 13.5 3C14.6 3 15.5 3.9 15.5 5V15C15.5 16.1 14.6 17 13.5 17C12.4 17 11.5 16.1 11.5 15Z M4.5 5C4.5 3.9 5.4 3 6.5 3C7.6 3 8.5 3.9 8.5 5V15C8.5 16.1 7.6 17 6.5 17C5.4 17 4.5 16.1 4.5 15Z";
    /// <summary>
    /// Outline for the subtitle section header icon, which is stroked rather than filled.
    /// </summary>
    private const string SubBubbleGeom = "M2.058 11.673C2.115 11.413 2.093 11.142 1.995 10.895C1.313 9.480 1.153 7.869 1.542 6.347C1.932 4.825 2.847 3.489 4.125 2.576C5.404 1.663 6.964 1.230 8.530 1.355C10.096 1.480 11.568 2.154 12.686 3.258C13.804 4.362 14.495 5.826 14.639 7.390C14.783 8.955 14.370 10.520 13.472 11.809C12.575 13.099 11.250 14.030 9.733 14.438C8.216 14.847 6.603 14.706 5.180 14.041C4.946 13.952 4.692 13.931 4.447 13.980L2.172 14.645C2.062 14.674 1.947 14.675 1.837 14.647C1.727 14.619 1.625 14.563 1.543 14.485C1.460 14.407 1.399 14.310 1.365 14.201C1.331 14.093 1.325 13.978 1.348 13.866L2.058 11.673Z";

    // ---- bubble themes (AI / user covers) ------------------------------
    internal readonly record struct Theme(Color CardBg, Color Disc, Color DiscEdge, string DiscImage);

    // Asset names in order: audioDiscPurple / audioDiscBlue / audioDiscOrange / audioDiscTeal.
    internal static Theme ThemeFor(string seed)
    {
        // The array is rebuilt on every call. Its order fixes which theme each hash bucket maps
        // to, so reordering the entries changes the cover that every existing seed gets.
        Theme[] themes =
        {
            new()
            {
                CardBg    = Color.FromRgb(253, 245, 255),
                Disc      = Color.FromRgb(198, 182, 245),
                DiscEdge  = Color.FromRgb(169, 143, 238),
                DiscImage = "pack://application:,,,/Resources/audio/audioDiscPurple.png"
            },
            new()
            {
                CardBg    = Color.FromRgb(239, 244, 255),
                Disc      = Color.FromRgb(174, 197, 247),
                DiscEdge  = Color.FromRgb(136, 168, 242),
                DiscImage = "pack://application:,,,/Resources/audio/audioDiscBlue.png"
            },
            new()
            {
                CardBg    = Color.FromRgb(255, 243, 238),
                Disc      = Color.FromRgb(248, 195, 172),
                DiscEdge  = Color.FromRgb(240, 166, 132),
                DiscImage = "pack://application:,,,/Resources/audio/audioDiscOrange.png"
            },
            new()
            {
                CardBg    = Color.FromRgb(234, 253, 253),
                Disc      = Color.FromRgb(169, 228, 224),
                DiscEdge  = Color.FromRgb(126, 210, 204),
                DiscImage = "pack://application:,,,/Resources/audio/audioDiscTeal.png"
            }
        };
        // String hash that wraps on overflow, so the same seed always picks the same theme. A null
        // seed hashes like an empty one to 0 and gets the first (purple) entry. Example: seed "ab"
        // gives 97, then 97*31+98 = 3105, and 3105 % 4 = 1 selects the blue theme.
        int h = 0;
        foreach (char c in seed ?? "") h = unchecked(h * 31 + c);
        return themes[Math.Abs(h) % themes.Length];
    }

    // ---- deterministic pseudo waveform (no speech data available) ------
    private static double[] Waveform(string src, int count, double min, double max)
    {
        // Seeds a per-source hash the same way as ThemeFor, so a given URL produces the same bar
        // heights every time the card is rebuilt.
        int h = 0;
        foreach (char c in src ?? "") h = unchecked(h * 31 + c);
        var bars = new double[count];
        double span = max - min;
        for (int i = 0; i < count; i++)
        {
            // A linear congruential step, wrapping on overflow, derives each bar's pseudo-random
            // value from the previous one.
            h = unchecked(h * 1103515245 + 12345);
            // Heights are quantised to 0.1 and fall in [min, max - 0.1], because the remainder
            // modulo span*10 is divided by 10 before min is added. With the bubble values min 3
            // and max 28 the modulus is 250, so bars range from 3.0 to 27.9.
            bars[i] = min + Math.Abs(h) % (int)(span * 10) / 10.0;
        }
        return bars;
    }

    /// <summary>Record cover (disc image asset with vector fallback).</summary>
    internal static FrameworkElement BuildDisc(Theme theme, double size)
    {
        // The pack URI must resolve to a resource compiled into the application.
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(theme.DiscImage, UriKind.Absolute);
            // OnLoad reads the whole image while EndInit runs, so a missing or unreadable asset
            // throws here inside the try. The vector fallback is then used instead of an empty
            // Image.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            // Fill stretches the bitmap to the square size, whatever its pixel size.
            return new Image { Width = size, Height = size, Source = img, Stretch = Stretch.Fill };
        }
        catch
        {
            return BuildDiscVector(theme, size);
        }
    }

    // Vector fallback: coloured pastel disc, tinted rings and
    // white hub with a grey centre dot.
    private static FrameworkElement BuildDiscVector(Theme theme, double size)
    {
        // Layers are stacked in one Grid cell, with later children drawn on top and each one
        // centred: base disc, rings, hub, dot.
        var g = new Grid { Width = size, Height = size };
        // The base disc has no explicit size, so it fills the grid. The gradient end colour lifts
        // R, G and B by 18, 12 and 8, clamped at 255; for example, purple 198,182,245 becomes
        // 216,194,253.
        g.Children.Add(new Ellipse
        {
            Fill = new LinearGradientBrush(
                Color.FromArgb(255, theme.Disc.R, theme.Disc.G, theme.Disc.B),
                Color.FromArgb(255,
                    (byte)Math.Min(255, theme.Disc.R + 18),
                    (byte)Math.Min(255, theme.Disc.G + 12),
                    (byte)Math.Min(255, theme.Disc.B + 8)),
                new Point(0, 0), new Point(1, 1))
        });
        // Two concentric rings at 80% and 58% of the diameter are stroked in the edge colour at
        // alpha 85 of 255, so they show as faint grooves.
        foreach (double ratio in new[] { 0.80, 0.58 })
            g.Children.Add(new Ellipse
            {
                Width = size * ratio,
                Height = size * ratio,
                Stroke = new SolidColorBrush(Color.FromArgb(85, theme.DiscEdge.R, theme.DiscEdge.G, theme.DiscEdge.B)),
                StrokeThickness = 1,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
        // White hub at 30% of the diameter.
        g.Children.Add(new Ellipse
        {
            Width = size * 0.30,
            Height = size * 0.30,
            Fill = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        // Centre dot at 6% of the diameter, in the same grey as the play glyph.
        g.Children.Add(new Ellipse
        {
            Width = size * 0.06,
            Height = size * 0.06,
            Fill = new SolidColorBrush(Color.FromRgb(0x43, 0x43, 0x43)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        return g;
    }

    /// <param name="detail">true = AudioGenerator detail card metrics
    /// (disc 150, play 64, wave 56, slider, main 24 padding); false = bubble
    /// (disc 91, play 46, wave 28, wave-column time only).</param>
    internal static FrameworkElement Build(string url, string prompt, string modeLabel, Theme theme,
        FrameworkElement? fontOwner = null, bool detail = false,
        bool showSubtitle = false, string? taskId = null,
        Func<string, Task<AudioSubtitle?>>? subtitleLoader = null,
        bool subtitleExpanded = false,
        Action<bool>? onSubtitleToggle = null,
        Func<string, AudioSubtitle?>? subtitleCache = null)
    {
        // Every size below has a detail value and a bubble value, chosen by the detail flag.
        // Paddings and margins further down follow the same split.
        double discSize = detail ? 150 : 91;
        double playSize = detail ? 64 : 46;
        double glyphSize = detail ? 24 : 16;
        double waveH = detail ? 56 : 28;
        // Bars can reach the full height of the waveform row, so waveH and waveMax move together.
        double waveMax = detail ? 56 : 28;        // spec: waveform cap = available height
        double timeSize = detail ? 13 : 12;
        double mainPad = detail ? 24 : 16;

        // ---- media + timer ------------------------------------------
        var media = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            Volume = 1.0,
            Width = 0,
            Height = 0
        };
        // Manual loaded and unloaded behaviour means nothing plays until this code calls Play, and
        // the zero size keeps the element invisible. A string that Uri cannot parse leaves Source
        // unset, and the card still builds.
        try { media.Source = new Uri(url); } catch { /* invalid url */ }

        // Three columns: the disc and play pill take their natural widths, and the waveform column
        // takes the remaining width.
        var row = new Grid { Margin = new Thickness(mainPad) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        FrameworkElement disc = BuildDisc(theme, discSize);
        disc.VerticalAlignment = VerticalAlignment.Center;
        // The right margin separates the disc from the play pill.
        disc.Margin = new Thickness(0, 0, detail ? 24 : 12, 0);
        Grid.SetColumn(disc, 0);
        row.Children.Add(disc);

        // ---- play pill (white, grey glyph) ---------------------------
        var playGlyph = new Path
        {
            Fill = new SolidColorBrush(Color.FromRgb(0x43, 0x43, 0x43)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform,
            Width = glyphSize,
            Height = glyphSize,
            Data = Geometry.Parse(PlayGeom)
        };
        // A CornerRadius of half the side turns the square Border into a circle. The Border itself
        // is the click target for play and pause.
        var playPill = new Border
        {
            Width = playSize,
            Height = playSize,
            CornerRadius = new CornerRadius(playSize / 2.0),
            Background = new SolidColorBrush(Color.FromRgb(0xFE, 0xFE, 0xFE)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE1, 0xE0, 0xE1)),
            BorderThickness = new Thickness(1.5),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 0, detail ? 24 : 20, 0),
            Child = playGlyph
        };
        Grid.SetColumn(playPill, 1);
        row.Children.Add(playPill);

        // ---- wave column: waveform (+slider) + times (space-between) --
        var waveCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        // Bars are seeded from the URL, 62 in both layouts. The minimum height is 8 in detail mode
        // and 3 in bubbles.
        double[] bars = Waveform(url, detail ? 62 : 62, detail ? 8.0 : 3.0, waveMax);
        // A Transparent background, unlike a null one, makes the gaps between bars hit-testable,
        // so a click anywhere in the row seeks.
        var waveGrid = new Grid
        {
            Height = waveH,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,     // seek target
            Cursor = System.Windows.Input.Cursors.Hand
        };
        var waveBars = new Rectangle[bars.Length];
        // One row of equal-width cells puts the start of bar i's cell at i/62 of the width.
        // SetRatio and the click handler use the same fraction, so the colours and the seek
        // position line up.
        var wrap = new UniformGrid { Rows = 1, Columns = bars.Length };
        // All bars share these two brushes. SetRatio swaps each bar's Fill between these instances
        // instead of creating new ones.
        var unplayedBrush = new SolidColorBrush(Color.FromRgb(0xB6, 0xBC, 0xCA));   // #B6BCCA
        var playedBrush = new SolidColorBrush(Color.FromRgb(0x41, 0x76, 0xE6));     // #4176E6
        for (int i = 0; i < bars.Length; i++)
        {
            var bar = new Rectangle
            {
                Width = 3,
                Height = bars[i],
                RadiusX = 1.5,
                RadiusY = 1.5,
                Fill = unplayedBrush,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Bars are kept in order so SetRatio can recolour them by index.
            waveBars[i] = bar;
            wrap.Children.Add(bar);
        }
        waveGrid.Children.Add(wrap);
        waveCol.Children.Add(waveGrid);

        // Set while the slider is pressed, so the timer does not pull the thumb back to the
        // playback position in the middle of a drag.
        bool seeking = false;
        Slider? slider = null;
        if (detail)
        {
            // Maximum starts at 1 and becomes the duration in seconds once the media opens, so
            // slider values are in seconds. IsMoveToPointEnabled lets a click on the track jump
            // the thumb to that point.
            slider = new Slider { Minimum = 0, Maximum = 1, Value = 0, IsMoveToPointEnabled = true, Margin = new Thickness(0, 16, 0, 0) };
            waveCol.Children.Add(slider);
        }

        var curText = new TextBlock
        {
            Text = "00:00",
            FontSize = timeSize,
            Foreground = new SolidColorBrush(Color.FromRgb(0x42, 0x3D, 0x41))
        };
        var totText = new TextBlock
        {
            Text = "00:00",
            FontSize = timeSize,
            Foreground = new SolidColorBrush(Color.FromRgb(0x42, 0x3D, 0x41)),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var timeRow = new Grid
        {
            Margin = new Thickness(0, detail ? 12 : 8, 0, 0)
        };
        timeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        timeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Two equal star columns: elapsed time sits left in the first column and total time is
        // right-aligned in the second, which pushes them to opposite ends.
        Grid.SetColumn(totText, 1); // right-aligned text inside the full-width column ⇒ space-between
        timeRow.Children.Add(curText);
        timeRow.Children.Add(totText);
        waveCol.Children.Add(timeRow);

        Grid.SetColumn(waveCol, 2);
        row.Children.Add(waveCol);

        // ---- assemble the card (border chrome owned by host) ---------
        var card = new StackPanel();
        // The mode badge row is added above the player only when a label is given.
        if (!string.IsNullOrEmpty(modeLabel))
        {
            var headRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(mainPad, detail ? 16 : 12, mainPad, 0)
            };
            // The badge background is the played-bar blue at alpha 34 of 255, with the text in the
            // same blue at full strength.
            headRow.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Color.FromArgb(34, 0x41, 0x76, 0xE6)),
                Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = modeLabel,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x41, 0x76, 0xE6))
                }
            });
            card.Children.Add(headRow);
        }
        card.Children.Add(row);
        // The invisible MediaElement is placed in the card after the visible row.
        card.Children.Add(media);

        // Per-card state captured by the handlers below. playing drives the glyph and which branch
        // the toggle takes. durationSec stays 0 until MediaOpened reports a length. onTick is
        // filled in by the subtitle section when one is built.
        bool playing = false;
        double durationSec = 0;
        Action<double>? onTick = null;

        void SetRatio(double ratio)
        {
            // A bar counts as played when its start fraction i/length is at most ratio. With 62
            // bars and ratio 0.5, bars 0 to 31 are coloured, 32 in all; at ratio 0, bar 0 is still
            // coloured.
            for (int i = 0; i < waveBars.Length; i++)
                waveBars[i].Fill = ((i / (double)waveBars.Length) <= ratio) ? playedBrush : unplayedBrush;
        }

        // Runs only while this card is playing. A play toggle or a subtitle click starts it;
        // pause, end of media, or another card taking over stops it.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };

        media.MediaOpened += (_, _) =>
        {
            // Duration is known only when NaturalDuration has a TimeSpan. Without one, durationSec
            // stays 0, so waveform clicks are ignored and the bars stay at ratio 0.
            if (media.NaturalDuration.HasTimeSpan)
            {
                durationSec = media.NaturalDuration.TimeSpan.TotalSeconds;
                totText.Text = Fmt(durationSec);
                if (slider != null) slider.Maximum = durationSec;
            }
        };
        media.MediaEnded += (_, _) =>
        {
            // At the end, Stop rewinds and the card returns to its initial look: play glyph,
            // 00:00, no played bars and the slider at 0. The static active slot is cleared only if
            // it still points at this card's media.
            try { media.Stop(); } catch { /* ignore */ }
            playing = false;
            playGlyph.Data = Geometry.Parse(PlayGeom);
            timer.Stop();
            curText.Text = "00:00";
            SetRatio(0);
            if (slider != null) slider.Value = 0;
            if (_active == media) _active = null;
        };
        timer.Tick += (_, _) =>
        {
            // Each tick copies the media position into the text, the bar colours, the slider
            // (unless a drag is in progress) and the subtitle callback.
            double sec = media.Position.TotalSeconds;
            curText.Text = Fmt(sec);
            // Uses ratio 0 while the duration is still unknown (0).
            SetRatio(durationSec > 0 ? sec / durationSec : 0);
            if (slider != null && !seeking) slider.Value = sec;
            onTick?.Invoke(sec);
        };

        // Seek updates the text and bars at once because the timer does not run while the card is
        // paused. Without this, a seek on a paused card would not show until playback resumes.
        void Seek(double sec)
        {
            try { media.Position = TimeSpan.FromSeconds(sec); } catch { /* ignore */ }
            curText.Text = Fmt(sec);
            SetRatio(durationSec > 0 ? sec / durationSec : 0);
        }

        // click on waveform / bar cell → seek
        waveGrid.MouseLeftButtonDown += (_, e) =>
        {
            // No seeking before the duration is known.
            if (durationSec <= 0) return;
            double x = e.GetPosition(waveGrid).X;
            // Divides the click x by the width and clamps the result to 0..1; Math.Max(1, ...)
            // avoids dividing by a zero width before layout. Example: a 310 px wide row clicked at
            // 155 px with a 40 s track gives ratio 0.5 and seeks to 20 s.
            double ratio = Math.Min(1.0, Math.Max(0.0, x / Math.Max(1, waveGrid.ActualWidth)));
            Seek(ratio * durationSec);
        };
        // Marking the release handled keeps it from bubbling up to ancestors of the card.
        waveGrid.MouseLeftButtonUp += (_, e) => e.Handled = true;

        // trackbar: finer seek while dragging
        if (slider != null)
        {
            // Preview events tunnel, so these fire before the slider's own handling. On release,
            // the card seeks to the thumb's value and then lets the timer move the thumb again.
            slider.PreviewMouseDown += (_, _) => seeking = true;
            slider.PreviewMouseUp += (_, _) => { Seek(slider.Value); seeking = false; };
        }

        // Resets this card's UI to paused without touching the media. The card that takes over
        // calls this through _pauseActive after pausing this MediaElement itself.
        void ShowPaused() { playing = false; playGlyph.Data = Geometry.Parse(PlayGeom); timer.Stop(); }

        void ToggleMedia()
        {
            // In the pause branch, the active slot is cleared only if it still refers to this
            // media.
            if (playing)
            {
                try { media.Pause(); } catch { /* ignore */ }
                playing = false;
                playGlyph.Data = Geometry.Parse(PlayGeom);
                timer.Stop();
                if (_active == media) _active = null;
            }
            else
            {
                // Only one card plays at a time: starting this one pauses whichever other
                // MediaElement is recorded as active and resets that card's playing flag, glyph and
                // timer.
                if (_active != null && _active != media)
                {
                    try { _active.Pause(); } catch { /* ignore */ }
                    _pauseActive?.Invoke();
                }
                // The slot and its reset callback are replaced only after the previous card's
                // callback has run. Reversing the order would leave the old card stuck showing its
                // pause glyph.
                _active = media;
                _pauseActive = ShowPaused;
                // Exceptions from Play are swallowed, and the card is marked as playing either
                // way.
                try { media.Play(); } catch { /* ignore */ }
                playing = true;
                playGlyph.Data = Geometry.Parse(PauseGeom);
                timer.Start();
            }
        }

        // Marking the click handled keeps it from bubbling to ancestors of the card.
        playPill.MouseLeftButtonUp += (_, e) => { ToggleMedia(); e.Handled = true; };

        // ---- subtitle section (AudioGenerator detail cards only) ----
        if (showSubtitle)
        {
            // The subtitle section receives three things. Seek jumps to a position. A play-from
            // callback starts playback and claims the active slot as ToggleMedia does. A
            // registration hook stores the section's highlight callback in onTick for the timer to
            // call.
            BuildSubtitle(card, detail, taskId, subtitleLoader, fontOwner,
                Seek, /* playFrom */ sec =>
                {
                    // Playback starts first; then any other active card is paused and reset, and
                    // then this card records itself as active.
                    try { media.Play(); playing = true; playGlyph.Data = Geometry.Parse(PauseGeom); timer.Start();
                        if (_active != null && _active != media) { try { _active.Pause(); } catch { } _pauseActive?.Invoke(); }
                        _active = media; _pauseActive = ShowPaused; }
                    catch { /* ignore */ }
                },
                register => onTick = register,
                subtitleExpanded, onSubtitleToggle, subtitleCache);
        }

        // initial paint at 0
        SetRatio(0);
        return card;
    }

    // ---- subtitle section --------------------------------------------
    // Subtitle palette, shared by all rows.
    private static readonly SolidColorBrush SubTitle = new(Color.FromRgb(0x45, 0x46, 0x4F));
    /// <summary>
    /// These static brushes are shared by every subtitle section and are only ever assigned to
    /// controls, never modified.
    /// </summary>
    private static readonly SolidColorBrush SubToggle = new(Color.FromRgb(0x41, 0x44, 0x4D));
    private static readonly SolidColorBrush SubChevron = new(Color.FromRgb(0x6C, 0x6F, 0x78));
    private static readonly SolidColorBrush SubTimeIdle = new(Color.FromRgb(0x99, 0xA1, 0xAF));
    private static readonly SolidColorBrush SubTimeActive = new(Color.FromRgb(0x41, 0x76, 0xE6));
    private static readonly SolidColorBrush SubTextIdle = new(Color.FromRgb(0x4A, 0x55, 0x65));
    private static readonly SolidColorBrush SubTextActive = new(Color.FromRgb(0x2F, 0x62, 0xD0));
    private static readonly SolidColorBrush SubActiveRowBg = new(Color.FromRgb(0xEF, 0xF6, 0xFF));
    private static readonly SolidColorBrush SubStatus = new(Color.FromRgb(0xA4, 0xAC, 0xB9));

    /// <summary>
    /// Appends a bordered subtitle section to root. registerTick hands Build the highlight callback
    /// that its timer calls. initialExpanded and onToggle let the host restore and track the open
    /// state. syncCache is checked before the async loader.
    /// </summary>
    private static void BuildSubtitle(StackPanel root, bool detail, string? taskId,
        Func<string, Task<AudioSubtitle?>>? loader, FrameworkElement? fontOwner,
        Action<double> onSeek, Action<double> onPlayFrom, Action<Action<double>> registerTick,
        bool initialExpanded = false, Action<bool>? onToggle = null,
        Func<string, AudioSubtitle?>? syncCache = null)
    {
        // Detail cards use 24 px horizontal padding to match the player row; bubbles use 16.
        double pad = detail ? 24 : 16;

        // Section card
        var card = new Border
        {
            Margin = new Thickness(pad, 0, pad, detail ? 20 : 14),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF2)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromRgb(0xFD, 0xFD, 0xFF))
        };
        var panel = new StackPanel(); card.Child = panel;

        // Header: "字幕" + right-side toggle
        var header = new Grid
        {
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = Brushes.Transparent,
            Height = 36,
            Margin = new Thickness(detail ? 20 : 14, 0, detail ? 20 : 14, 0)
        };
        // The title group sits in the star column and the expand/collapse control in the auto
        // column on the right. The header's transparent background lets the whole 36 px strip take
        // clicks.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new Path
        {
            Data = Geometry.Parse(SubBubbleGeom),
            Stroke = new SolidColorBrush(Color.FromRgb(0x45, 0x46, 0x4F)),
            StrokeThickness = 1.2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        // Section title, reading "Subtitles".
        left.Children.Add(new TextBlock
        {
            Text = "字幕",
            FontSize = 14,
            Foreground = SubTitle,
            VerticalAlignment = VerticalAlignment.Center
        });
        header.Children.Add(left);

        var right = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // SetExpanded switches this label between the expand and collapse captions.
        var toggleText = new TextBlock
        {
            Text = "展开",
            FontSize = 12,
            Foreground = SubToggle,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // Down-pointing chevron. SetExpanded rotates it 180 degrees about its centre when open,
        // and does so by casting RenderTransform back to RotateTransform, so the transform set
        // here must stay of that type.
        var chevron = new Path
        {
            Data = Geometry.Parse("M3 4.5L6 7.5L9 4.5"),
            Stroke = SubChevron,
            StrokeThickness = 1.3,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(0)
        };
        right.Children.Add(toggleText);
        right.Children.Add(chevron);
        Grid.SetColumn(right, 1);
        header.Children.Add(right);
        panel.Children.Add(header);

        // List
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = detail ? 260 : 240,
            Padding = new Thickness(detail ? 12 : 8, 0, detail ? 12 : 8, 8),
            Visibility = Visibility.Collapsed
        };
        // Sentence rows go into this panel. It sits inside a scroll viewer that starts collapsed
        // and is capped at 260 px tall in detail mode or 240 px in bubbles.
        var list = new StackPanel();
        scroll.Content = list;
        panel.Children.Add(scroll);
        root.Children.Add(card);

        // Render fills sentences, lineRows, lineTexts and lineTimes so they share one index, and
        // replaces them together each time. lastActive is the highlighted index, with -1 meaning
        // none. loaded limits loading to at most once.
        AudioSentence[] sentences = Array.Empty<AudioSentence>();
        Border[] lineRows = Array.Empty<Border>();
        TextBlock[] lineTexts = Array.Empty<TextBlock>();
        TextBlock[] lineTimes = Array.Empty<TextBlock>();
        int lastActive = -1;
        bool loaded = false;

        void HighlightAt(int idx)
        {
            // Skips repainting when the index has not changed, which is the usual case between 200
            // ms ticks.
            if (idx == lastActive) return;
            for (int i = 0; i < lineTexts.Length; i++)
            {
                bool on = (i == idx);
                lineRows[i].Background = on ? SubActiveRowBg : Brushes.Transparent;
                lineTexts[i].Foreground = on ? SubTextActive : SubTextIdle;
                lineTimes[i].Foreground = on ? SubTimeActive : SubTimeIdle;
            }
            lastActive = idx;
            // BringIntoView asks the enclosing ScrollViewer to scroll the active row into sight.
            // The bounds check lets -1 clear every row without scrolling.
            if (idx >= 0 && idx < lineRows.Length)
                lineRows[idx].BringIntoView();
        }

        registerTick(sec =>
        {
            // Nothing to highlight until subtitles have rendered.
            if (sentences.Length == 0) return;
            long ms = (long)(sec * 1000);
            int idx = 0;
            // Picks the last sentence whose start is at or before the position; the early break
            // relies on sentences sorted by StartMs. Before the first start, idx stays 0, so the
            // first row lights up. Example: starts of 0, 2500 and 6000 ms at 3.1 s give ms 3100
            // and idx 1.
            for (int i = 0; i < sentences.Length; i++)
            {
                if (ms < sentences[i].StartMs) break;
                idx = i;
            }
            HighlightAt(idx);
        });

        void Render(AudioSubtitle? sub)
        {
            // Rebuilds the list from the given subtitle. A null subtitle, or null or empty
            // Sentences, shows a placeholder instead.
            list.Children.Clear();
            sentences = sub?.Sentences?.ToArray() ?? Array.Empty<AudioSentence>();
            if (sentences.Length == 0)
            {
                // Placeholder reading "no subtitles". The arrays are emptied so HighlightAt loops
                // over nothing.
                list.Children.Add(new TextBlock
                {
                    Text = "暂无字幕",
                    FontSize = 12,
                    Foreground = SubStatus,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 16, 0, 16)
                });
                lineRows = Array.Empty<Border>();
                lineTexts = Array.Empty<TextBlock>();
                lineTimes = Array.Empty<TextBlock>();
                return;
            }
            lineRows = new Border[sentences.Length];
            lineTexts = new TextBlock[sentences.Length];
            lineTimes = new TextBlock[sentences.Length];
            for (int i = 0; i < sentences.Length; i++)
            {
                var s = sentences[i];
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // The time column shows start and end as mm:ss through FormatTime; for example,
                // 2500 to 6000 ms shows 00:02 – 00:06.
                var time = new TextBlock
                {
                    Text = $"{FormatTime(s.StartMs)} – {FormatTime(s.EndMs)}",
                    FontSize = 12,
                    Foreground = SubTimeIdle,
                    Margin = new Thickness(0, 0, 14, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                var text = new TextBlock
                {
                    Text = s.Text,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 20.8,
                    Foreground = SubTextIdle,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Reads the host element's FontFamily value, which a FrameworkElement inherits
                // from its ancestors, and applies it to the sentence text only when one resolves.
                var fontFamily = fontOwner?.GetValue(TextBlock.FontFamilyProperty) as FontFamily;
                if (fontFamily != null) text.FontFamily = fontFamily;
                Grid.SetColumn(text, 1);
                row.Children.Add(time);
                row.Children.Add(text);

                var border = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8, 8, 8, 8),
                    Background = Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Child = row
                };
                // The start time is taken per sentence, so each closure keeps its own value.
                var startSec = s.StartMs / 1000.0;
                border.MouseLeftButtonUp += (_, e) =>
                {
                    // Seeks first so playback starts from the sentence start, then plays. Marking
                    // the click handled stops it from reaching the header or host.
                    onSeek(startSec);
                    onPlayFrom(startSec);
                    e.Handled = true;
                };
                lineRows[i] = border;
                lineTexts[i] = text;
                lineTimes[i] = time;
                list.Children.Add(border);
            }
            // Resetting lastActive makes the next tick repaint, even if it picks the same index as
            // before the re-render.
            lastActive = -1;
        }

        // When called from the UI thread, the await resumes there, so Render can update controls
        // directly afterwards.
        async void EnsureLoaded()
        {
            if (loaded) return;
            // The flag is set before any await, so a second expand during loading does not start
            // another load. A failed or empty load is not retried later.
            loaded = true;
            if (syncCache != null && !string.IsNullOrEmpty(taskId))
            {
                // A cached subtitle renders synchronously, without the loading placeholder.
                var cached = syncCache(taskId);
                if (cached != null) { Render(cached); return; }
            }
            list.Children.Clear();
            // Loading placeholder, shown until the await below completes and Render clears it.
            list.Children.Add(new TextBlock
            {
                Text = "加载中...",
                FontSize = 12,
                Foreground = SubStatus,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 16, 0, 16)
            });
            AudioSubtitle? sub = null;
            if (loader != null && !string.IsNullOrEmpty(taskId))
            {
                // Loader exceptions are swallowed and leave sub null, which renders as the
                // no-subtitles placeholder. A missing loader or task id gives the same result.
                try { sub = await loader(taskId); } catch { /* ignore */ }
            }
            Render(sub);
        }

        bool expanded = false;
        // Passing notify false restores an initial open state without reporting it back to the
        // host through onToggle.
        void SetExpanded(bool value, bool notify = true)
        {
            expanded = value;
            scroll.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            toggleText.Text = expanded ? "收起" : "展开";
            ((RotateTransform)chevron.RenderTransform).Angle = expanded ? 180 : 0;
            // Opening triggers the one-time load.
            if (expanded) EnsureLoaded();
            if (notify) onToggle?.Invoke(expanded);
        }

        // Detail mode sets expanded directly instead of calling SetExpanded, so onToggle is never
        // invoked and initialExpanded has no effect.
        if (detail)
        {
            // Always open in the detail card, no toggle.
            expanded = true;
            // Hides the toggle text and chevron and gives the header a plain cursor, because no
            // click handler is attached in this branch.
            right.Visibility = Visibility.Collapsed;
            header.Cursor = System.Windows.Input.Cursors.Arrow;
            scroll.Visibility = Visibility.Visible;
            EnsureLoaded();
        }
        else
        {
            if (initialExpanded)
                SetExpanded(true, false);
            // In bubbles, each header click flips the state and reports the new value through
            // onToggle.
            header.MouseLeftButtonUp += (_, e) =>
            {
                SetExpanded(!expanded);
                e.Handled = true;
            };
        }
    }

    internal static string Fmt(double sec)
    {
        // NaN and negative inputs show as 00:00. Minutes are not capped, so 3725 s gives 62:05.
        if (double.IsNaN(sec) || sec < 0) sec = 0;
        int m = (int)(sec / 60), s = (int)(sec % 60);
        return $"{m:D2}:{s:D2}";
    }

    internal static string FormatTime(int ms)
    {
        // Integer division drops the milliseconds, and negative values clamp to 0. Example: 125900
        // ms gives 125 s, shown as 02:05.
        int total = Math.Max(0, ms / 1000);
        return $"{total / 60:D2}:{total % 60:D2}";
    }
}
