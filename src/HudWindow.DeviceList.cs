/*
 * Builds the HUD drawer's list of audio output devices as WPF rows and wires up each row's hover,
 * favorite and select actions. PopulateDeviceList takes a preloaded list or asks
 * RequestOutputDevices for one. It drops hidden devices, orders the rest by a saved snapshot of
 * ids, and adds one bordered row per device to DeviceListStack. Clicking a row or its star raises
 * the matching callback and then calls PopulateDeviceList again, so the whole list is rebuilt from
 * state. AnimateBrushColor fades each row's own background brush on hover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using AirFlyout.Services;

namespace AirFlyout;

public partial class HudWindow : Window
{
    /// <summary>
    /// When preloaded is given, it is used as is. Otherwise the device list comes from
    /// RequestOutputDevices.
    /// </summary>
    private void PopulateDeviceList(IReadOnlyList<AudioDeviceInfo>? preloaded = null)
    {
        // Every call rebuilds all rows from scratch, including the calls made from inside the row
        // and star click handlers.
        DeviceListStack.Children.Clear();

        // If there is no preloaded list and the callback is missing or returns null, the list is
        // empty, which leads to the no-devices message below.
        var devices = preloaded ?? RequestOutputDevices?.Invoke() ?? Array.Empty<AudioDeviceInfo>();
        _cachedDrawerDevices = devices;
        // The cache tick is refreshed only for a fresh fetch, so a preloaded list keeps the time
        // of the earlier fetch.
        if (preloaded == null) _cachedDrawerDevicesTick64 = Environment.TickCount64;

        // The default device is always kept, even if its id is in HiddenOutputIds. Id matching
        // ignores case.
        var visible = devices
            .Where(d => d.IsDefault || !_settings.HiddenOutputIds.Contains(d.Id, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // The snapshot is taken only when none exists or it is empty. Later rebuilds reuse that
        // first order, so rows keep their positions when the selection or default changes.
        if (_drawerDeviceOrderSnapshot is null || _drawerDeviceOrderSnapshot.Count == 0)
        {
            _drawerDeviceOrderSnapshot = visible.Select(d => d.Id).ToList();
        }
        else
        {
            // Maps each snapshot id to its position. ToDictionary needs the ids to be unique,
            // ignoring case.
            var orderMap = _drawerDeviceOrderSnapshot
                .Select((id, idx) => (id, idx))
                .ToDictionary(x => x.id, x => x.idx, StringComparer.OrdinalIgnoreCase);

            visible.Sort((a, b) =>
            {
                // Ids missing from the snapshot get int.MaxValue, so they sort after known ones
                // and among themselves by ShortName. For example, snapshot [A,B] and visible
                // [C,B,A] give A(0), B(1), C(max).
                var ia = orderMap.TryGetValue(a.Id, out var va) ? va : int.MaxValue;
                var ib = orderMap.TryGetValue(b.Id, out var vb) ? vb : int.MaxValue;
                if (ia != ib) return ia.CompareTo(ib);
                return string.Compare(a.ShortName, b.ShortName, StringComparison.CurrentCultureIgnoreCase);
            });
        }

        // Theme brushes are picked once per rebuild, so a theme change only shows after the list
        // is populated again.
        var primaryText  = _isDark ? DarkPrimaryText  : LightPrimaryText;
        var secondaryText = _isDark ? DarkSecondaryText : LightSecondaryText;
        var rowSelectedBg = _isDark ? DarkRowSelectedBg : LightRowSelectedBg;
        var hoverBg       = _isDark ? DarkRowHoverBg     : LightRowHoverBg;
        var trackBg       = _isDark ? DarkTrackBg       : LightTrackBg;
        // Sapphire uses its fixed brush, and every other accent mode uses the cached accent brush.
        var accentBrush   = _settings.Accent == HudAccentMode.Sapphire ? SapphireBrush : _cachedAccentBrush;

        if (visible.Count == 0)
        {
            DeviceListStack.Children.Add(new TextBlock
            {
                Text = LocalizationService.T(_settings.Language, "HudNoDevices"),
                Foreground = secondaryText,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(10, 8, 10, 8)
            });
            return;
        }

        foreach (var device in visible)
        {
            // A pending optimistic id takes priority over IsDefault. A row that was just clicked
            // therefore shows as selected before the device list reports the new default.
            bool isSelected = !string.IsNullOrEmpty(_optimisticSelectedDeviceId)
                ? string.Equals(device.Id, _optimisticSelectedDeviceId, StringComparison.OrdinalIgnoreCase)
                : device.IsDefault;

            // Three columns: the icon sized to content, the text filling the remaining width, and
            // the actions sized to content.
            var rowGrid = new Grid { Margin = new Thickness(6, 5, 8, 5) };
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Unknown kinds fall back to the speaker icon. A selected icon always uses
            // DarkPrimaryText because it sits on the accent-colored circle.
            var iconPath = new Path
            {
                Data = device.Kind switch
                {
                    AudioDeviceKind.Headphones => HeadphonesIconGeom,
                    AudioDeviceKind.Monitor    => MonitorIconGeom,
                    AudioDeviceKind.Bluetooth  => BluetoothIconGeom,
                    _                          => SpeakerIconGeom
                },
                Width = 11.0, Height = 11.0, Stretch = Stretch.Uniform,
                Fill = isSelected ? DarkPrimaryText : primaryText,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var iconBorder = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                Background = isSelected ? accentBrush : trackBg,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 9, 0),
                Child = iconPath
            };
            Grid.SetColumn(iconBorder, 0);
            rowGrid.Children.Add(iconBorder);

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textStack.Children.Add(new TextBlock
            {
                Text = device.ShortName,
                Foreground = primaryText,
                FontSize = 12, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis
            });
            // The second line appears only when DetailName has non-whitespace text.
            if (!string.IsNullOrWhiteSpace(device.DetailName))
            {
                textStack.Children.Add(new TextBlock
                {
                    Text = device.DetailName,
                    Foreground = secondaryText,
                    FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0.5, 0, 0)
                });
            }
            Grid.SetColumn(textStack, 1);
            rowGrid.Children.Add(textStack);

            var actionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };

            // Only a cached battery value is read here, and only when the setting is on and the
            // device has a non-empty ContainerId. A null result shows nothing.
            if (_settings.ShowBluetoothBattery && device.ContainerId != Guid.Empty)
            {
                byte? batt = RequestCachedBattery?.Invoke(device.ContainerId);
                if (batt is not null)
                {
                    var critBrush = _isDark ? MicMutedIconBrush : LightDangerBrush;
                    var warnBrush = _isDark ? BatteryWarnBrush : LightWarnBrush;
                    // Color rules: 15 or below uses the critical brush, 16 to 25 uses the warning
                    // brush, and higher values use the secondary text color. For example, 20 shows
                    // in the warning color.
                    actionsPanel.Children.Add(new TextBlock
                    {
                        Text = LocalizationService.FormatPercent(_settings.Language, batt.Value),
                        Foreground = batt.Value <= 15 ? critBrush : batt.Value <= 25 ? warnBrush : secondaryText,
                        FontSize = 10.5, FontWeight = FontWeights.Bold,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 6, 0)
                    });
                }
            }

            // Favorite ids are matched ignoring case, as with hidden ids.
            bool isFavDrawer = _settings.FavoriteOutputIds.Contains(device.Id, StringComparer.OrdinalIgnoreCase);
            var favStarDrawer = new Path
            {
                Data = isFavDrawer ? StarFilledGeom : StarOutlineGeom,
                Width = 11, Height = 11, Stretch = Stretch.Uniform,
                Fill = isFavDrawer ? (_isDark ? FavoriteStarBrush : LightStarBrush) : secondaryText,
                Opacity = isFavDrawer ? 0.96 : 0.62
            };

            var favButtonDrawer = new Border
            {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(5),
                Background = Brushes.Transparent, Cursor = Cursors.Hand,
                ToolTip = LocalizationService.T(_settings.Language, "HudFavoriteTip"),
                Child = favStarDrawer
            };
            // Marking both mouse events handled stops them from reaching the row's
            // MouseLeftButtonUp handler. A star click toggles the favorite without also selecting
            // the device.
            favButtonDrawer.MouseLeftButtonDown += (_, args) => args.Handled = true;
            favButtonDrawer.MouseLeftButtonUp += (_, args) =>
            {
                args.Handled = true;
                UserToggleFavoriteOutput?.Invoke(device.Id);
                // The list is rebuilt so the star redraws from the settings after the toggle.
                PopulateDeviceList();
            };
            actionsPanel.Children.Add(favButtonDrawer);

            // The accent dot is an extra marker shown only on the selected row.
            if (isSelected)
            {
                actionsPanel.Children.Add(new Ellipse
                {
                    Width = 8, Height = 8, Fill = accentBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(5, 0, 2, 0)
                });
            }

            Grid.SetColumn(actionsPanel, 2);
            rowGrid.Children.Add(actionsPanel);

            // Each row gets its own brush so hover animations never change a shared theme brush.
            // baseColor is captured so MouseLeave can fade back to it.
            Color baseColor = isSelected ? rowSelectedBg.Color : Colors.Transparent;
            var rowBgBrush = new SolidColorBrush(baseColor);

            var rowBorder = new Border
            {
                CornerRadius = new CornerRadius(7),
                Margin = new Thickness(0, 1, 0, 1),
                Cursor = Cursors.Hand,
                Background = rowBgBrush,
                Child = rowGrid
            };

            // Selected rows skip the hover tint. MouseLeave still animates them back to baseColor,
            // which is already their selected color.
            rowBorder.MouseEnter += (_, _) => { if (!isSelected) AnimateBrushColor(rowBgBrush, hoverBg.Color, 160); };
            rowBorder.MouseLeave += (_, _) => AnimateBrushColor(rowBgBrush, baseColor, 200);

            rowBorder.MouseLeftButtonUp += (_, args) =>
            {
                args.Handled = true;
                // Clicking the row that is already selected skips the select and rebuild, but it
                // still arms the drawer to close.
                if (!isSelected)
                {
                    _optimisticSelectedDeviceId = device.Id;
                    UserSelectOutputDevice?.Invoke(device.Id);
                    PopulateDeviceList();
                }
                // The timer restarts with 650 ms only when the pointer is outside the drawer.
                // While the pointer is over the drawer, the timer stays stopped here.
                _drawerCloseArmed = true;
                _drawerAutoCloseTimer.Stop();
                if (!_isHoveringDrawer)
                {
                    _drawerAutoCloseTimer.Interval = TimeSpan.FromMilliseconds(650);
                    _drawerAutoCloseTimer.Start();
                }
            };

            DeviceListStack.Children.Add(rowBorder);
        }
    }

    /// <summary>
    /// BeginAnimation replaces any running color animation, starting from the brush's current
    /// animated color. A quick hover-in then hover-out therefore fades smoothly instead of jumping.
    /// </summary>
    private static void AnimateBrushColor(SolidColorBrush brush, Color toColor, int durationMs)
    {
        var anim = new ColorAnimation(toColor, TimeSpan.FromMilliseconds(durationMs))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
    }
}
