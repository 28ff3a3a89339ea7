using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using AirFlyout.Services;

namespace AirFlyout
{
    public partial class HudWindow : Window
    {
        /// <summary>
        /// Builds one per-app volume card and returns null when captured is null. If absoluteVol is
        /// given, it replaces captured.Volume as the starting level. isAppMuted, curVol and
        /// draggingApp are locals captured by the handlers below, so each card keeps its own state
        /// after this method returns.
        /// </summary>
        internal FrameworkElement? BuildTrackItem(AppAudioSessionInfo captured, bool visibleInLists, int? absoluteVol, AppIconExtractor extractor)
        {
            if (captured == null) return null;
            
            bool isAppMuted = captured.IsMuted;
            var curVol = absoluteVol ?? captured.Volume;
            bool draggingApp = false;
            
            // In the light theme the accent is always Emerald. The ?? fallbacks apply only when
            // the chosen brush is null.
            var accentBrush = ((_isDark ? _VolumeAccentBrush : EmeraldBrush) ?? DarkMutedFill)!;
            var secondaryBrush = (_isDark ? DarkSecondaryText : LightSecondaryText) ?? DarkPrimaryText;

            // Track
            var pctBrush = _isDark ? DarkSecondaryText : LightSecondaryText;
            var av = extractor.GetIconForProcess(captured.ProcessId);
            // Without an icon the tile gets the theme's art background. With an icon the
            // background is transparent, so the icon's own edges show.
            var artBorder = new Border {
                Width = 44, Height = 44, CornerRadius = new CornerRadius(8),
                Background = av == null ? ((_isDark ? DarkArtBg : LightArtBg) ?? DarkArtBg)! : new SolidColorBrush(Colors.Transparent),
                Child = av
            };
            var (trimStart, trimEnd, poolKey) = TrimCache(captured.Title, 12);
            // An empty or reversed range from TrimCache gives an empty title instead of a
            // Substring exception.
            var trimmedTitle = trimEnd > trimStart ? captured.Title.Substring(trimStart, trimEnd - trimStart) : "";
            var nameTxt = new TextBlock { Text = trimmedTitle };
            ContentCache.TryAdd(poolKey, nameTxt);
            nameTxt.FontSize = 14; nameTxt.FontWeight = FontWeights.Medium;
            nameTxt.Foreground = _isDark ? DarkSecondaryText : LightSecondaryText;
            
            // These resources must hold boxed doubles, because any other type throws
            // InvalidCastException on unboxing. A missing key gives the default 214 by 160 card.
            double cardW = App.Current.Resources.Contains("AudioCardWidth") ? (double)App.Current.Resources["AudioCardWidth"] : 214;
            double cardH = App.Current.Resources.Contains("AudioCardHeight") ? (double)App.Current.Resources["AudioCardHeight"] : 160;

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });

            var topGrid = new Grid();
            // The top area splits its height 4:6 between the art, which sits in row 0 by default,
            // and the text below it.
            topGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
            topGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6, GridUnitType.Star) });
            
            topGrid.Children.Add(artBorder);
            
            var textWrap = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Margin = new Thickness(8, 6, 8, 0) };
            textWrap.Children.Add(nameTxt);
            Grid.SetRow(textWrap, 1);
            topGrid.Children.Add(textWrap);
            
            grid.Children.Add(topGrid);

            // Volume Bar Layout: [Speaker] [Bar] 100
            var volRow = new Grid { Height = 32, Margin = new Thickness(12, 0, 12, 16) };
            // Column widths: 20 for the mute icon, the remaining space for the bar, and 26 for the
            // percentage (up to three digits).
            volRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            volRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            volRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });

            // Mute icon button (lightweight — just an icon, no hover border)
            var mutePath = new System.Windows.Shapes.Path {
                Fill = isAppMuted ? MicMutedIconBrush : secondaryBrush,
                Width = 14, Height = 14, Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Data = isAppMuted ? SpeakerMutedGeom : SpeakerIconGeom
            };
            // This brush is unfrozen and created per card because AnimateBrushColor is handed this
            // very instance; hovering one card must not tint the others.
            var muteHoverBrush = new SolidColorBrush(Colors.Transparent);
            // The negative margins stretch the hit area 6 units past the icon on the left, top and
            // bottom.
            var muteHit = new Grid { 
                Background = muteHoverBrush, 
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand, 
                Margin = new Thickness(-6,-6,0,-6) 
            };
            muteHit.MouseEnter += (sa, ea) => AnimateBrushColor(muteHoverBrush, Color.FromArgb(0x28, 0x80, 0x80, 0x80), 130);
            muteHit.MouseLeave += (sa, ea) => AnimateBrushColor(muteHoverBrush, Colors.Transparent, 170);
            muteHit.Children.Add(mutePath);
            Grid.SetColumn(muteHit, 0);
            volRow.Children.Add(muteHit);

            var barTrack = new Border {
                Height = 5, CornerRadius = new CornerRadius(2.5),
                Background = (_isDark ? _VolumeTrackBg : (System.Windows.Media.Brush?)LightTrackBg) ?? DarkMutedText,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Tag = accentBrush 
            };

            var fillBar = new Border {
                CornerRadius = new CornerRadius(2.5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                Background = accentBrush,
                Tag = accentBrush
            };
            barTrack.Child = fillBar;
            Grid.SetColumn(barTrack, 1);
            volRow.Children.Add(barTrack);

            var pctText = new TextBlock {
                Text = curVol.ToString(),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 12, Foreground = (pctBrush ?? DarkPrimaryText)!
            };
            Grid.SetColumn(pctText, 2);
            volRow.Children.Add(pctText);

            void UpdateAppAudioVisual() {
                double w = barTrack.ActualWidth; double h = barTrack.Height;
                if (w > 0 && h > 0) {
                    // Clipping the track to a rounded rectangle with radius h/2 keeps the fill's
                    // square right end inside the pill shape. This is skipped while the track has
                    // no size; SizeChanged calls back once layout has run.
                    var clipGeom = new RectangleGeometry(new Rect(0, 0, w, h), h/2, h/2);
                    clipGeom.Freeze();
                    barTrack.Clip = clipGeom;
                    // Example: w = 180 and curVol = 40 give a fill 72 wide. Muting draws zero
                    // width and shows 0 but leaves curVol untouched, so unmuting restores the
                    // previous level.
                    fillBar.Width = isAppMuted ? 0 : w * (curVol / 100.0);
                }
                fillBar.Background = isAppMuted ? (_isDark ? DarkMutedFill : LightMutedFill) : accentBrush;
                mutePath.Data = isAppMuted ? SpeakerMutedGeom : SpeakerIconGeom;
                mutePath.Fill = isAppMuted ? MicMutedIconBrush : secondaryBrush;
                pctText.Text = isAppMuted ? "0" : curVol.ToString();
            }

            barTrack.SizeChanged += (sa, ea) => UpdateAppAudioVisual();
            // On hover the track grows from 5 to 7 high. The radius stays at half the height to
            // keep the ends round, and the visual update rebuilds the clip because the clip uses
            // Height.
            barTrack.MouseEnter += (sa, ea) => { barTrack.Height = 7; barTrack.CornerRadius = new CornerRadius(3.5); fillBar.CornerRadius = new CornerRadius(3.5); UpdateAppAudioVisual(); };
            barTrack.MouseLeave += (sa, ea) => { barTrack.Height = 5; barTrack.CornerRadius = new CornerRadius(2.5); fillBar.CornerRadius = new CornerRadius(2.5); UpdateAppAudioVisual(); };

            var barHit = new Grid { Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
            void ApplyAppDragX(double x) {
                var w = barTrack.ActualWidth;
                if (w <= 0) return;
                // The pointer position is clamped to 0..1 of the width before scaling, so dragging
                // past either end pins the value at 0 or 100. Math.Round sends halves to even: w =
                // 200 and x = 97 give 48.5, which becomes 48.
                var v = (int)Math.Round(Math.Clamp(x / w, 0, 1) * 100.0);
                curVol = v;
                // Dragging above zero clears the local mute; dragging to zero leaves the mute
                // state as it was.
                if (curVol > 0) isAppMuted = false;
                UpdateAppAudioVisual();
                // This callback fires on every move during a drag, not only when the button is
                // released.
                UserSetAppVolume?.Invoke(captured.AppKey, curVol, true);
            }

            void EndAppDrag() {
                draggingApp = false; _isDraggingAppSlider = false;
                if (barHit.IsMouseCaptured) barHit.ReleaseMouseCapture();
                // The hide timer, stopped when the drag began, restarts only if the pointer is off
                // the window and the HUD is still visible.
                if (!_isHovering && _isVisibleHud) _hideTimer.Start();
            }
            barHit.MouseLeftButtonDown += (sa, args) => {
                draggingApp = true; _isDraggingAppSlider = true;
                // Stopping the hide timer keeps the flyout open during the drag, and the capture
                // keeps mouse events coming to barHit while the button is held.
                _hideTimer.Stop(); barHit.CaptureMouse();
                // A press alone, with no movement, already sets the level at the pressed point.
                ApplyAppDragX(args.GetPosition(barTrack).X);
            };
            barHit.MouseMove += (sa, args) => {
                if (!draggingApp) return;
                // If the button was released where barHit did not receive the up event, the next
                // move ends the drag.
                if (args.LeftButton != MouseButtonState.Pressed) { EndAppDrag(); return; }
                ApplyAppDragX(args.GetPosition(barTrack).X);
            };
            barHit.MouseLeftButtonUp += (sa, args) => { if (draggingApp) EndAppDrag(); };
            barHit.MouseLeave += (sa, args) => { if (draggingApp) EndAppDrag(); };

            muteHit.MouseLeftButtonDown += (sa, args) => {
                // Marking the press as handled stops it bubbling further up through the card.
                args.Handled = true;
                // The callback returns the new mute state. With no handler attached, the local
                // flag simply flips.
                isAppMuted = UserToggleAppMute?.Invoke(captured.AppKey) ?? !isAppMuted;
                UpdateAppAudioVisual();
            };

            volRow.Children.Add(barHit);
            grid.Children.Add(volRow);

            var leftBtn = new Button
            {
                Content = "<",
                Width = 28, Height = 72,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromRgb(0x9E, 0x9E, 0x9E)), // Standard muted grey
                FontFamily = new System.Windows.Media.FontFamily("Consolas"), // Classic monospaced symbol font
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Opacity = 0,
                Template = (ControlTemplate)FindResource("SuttleNavBtnTemplate")
            };
            leftBtn.Click += (s, e) => {
                if (_audioMarquee != null) _audioMarquee.PreviousPageCommand.Execute(null);
            };
            grid.Children.Add(leftBtn);

            var rightBtn = new Button
            {
                Content = ">",
                Width = 28, Height = 72,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromRgb(0x9E, 0x9E, 0x9E)), // Standard muted grey
                FontFamily = new System.Windows.Media.FontFamily("Consolas"), // Classic monospaced symbol font
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Opacity = 0
            };
            rightBtn.Click += (s, e) => {
                if (_audioMarquee != null) _audioMarquee.NextPageCommand.Execute(null);
            };
            grid.Children.Add(rightBtn);

            // The card has a fixed size with ClipToBounds, so anything that overflows is cut at
            // the card edge.
            var col = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, VerticalAlignment = System.Windows.VerticalAlignment.Stretch, Width = cardW, Height = cardH, ClipToBounds = true };
            col.Children.Add(grid);
            
            // Per-item tag lets the marquee diff match items.
            col.Tag = captured.AppKey;

            return col;
        }

        private double CalculateMarqueeItemWidth() {
            // Falls back to 204 when the resource is missing, zero, negative, NaN or infinite. A
            // resource that is present must be a boxed double, or the cast throws.
            double iw = App.Current.Resources.Contains("AudioCardInnerWidth") ? (double)App.Current.Resources["AudioCardInnerWidth"] : 204.0;
            return iw > 0 && double.IsFinite(iw) ? iw : 204.0;
        }

        internal int GetMarqueeItemsPerPage() { return 4; }

        internal List<FrameworkElement> BuildMarqueePage(int page) {
            // With no items, every page is an empty list.
            if (_marqueeItems.Count == 0) return new List<FrameworkElement>();
            
            // The first container wider than 300 supplies the width, minus that container's own
            // margin. The value 860 applies when none of them has been laid out yet.
            double containerW = 860;
            if (AudioMarqueeScroll != null && AudioMarqueeScroll.ActualWidth > 300) {
                containerW = AudioMarqueeScroll.ActualWidth;
            } else if (MarqueeOverlay != null && MarqueeOverlay.ActualWidth > 300) {
                containerW = MarqueeOverlay.ActualWidth - 80;
            } else if (WindowContent != null && WindowContent.ActualWidth > 300) {
                containerW = WindowContent.ActualWidth - 24;
            } else if (RootBorder != null && RootBorder.ActualWidth > 300) {
                containerW = RootBorder.ActualWidth - 24;
            }

            const double cardW = 214;
            const double gap = 18;
            // Each card takes 214 plus an 18 gap, and the last card needs no trailing gap, hence
            // the added gap. Example: 860 gives 878 / 232 = 3.78, so 3 cards per page. Math.Max
            // keeps at least one card per page.
            int n = Math.Max(1, (int)Math.Floor((containerW + gap) / (cardW + gap)));
            
            // A page past the end returns an empty list, and the last page may hold fewer than n
            // items.
            int start = page * n;
            var page_items = new List<FrameworkElement>();
            for (int j = 0; j < n; j++) {
                if (start + j < _marqueeItems.Count) {
                    page_items.Add(_marqueeItems[start + j]);
                }
            }
            return page_items;
        }
    }
}
