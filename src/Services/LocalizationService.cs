/*
 * Maps UI text keys to Turkish or English strings and formats percentages and seconds in the
 * chosen language. Every public method except AllKeys goes through IsTurkish. IsTurkish turns an
 * AppLanguageMode into a yes/no choice, and for modes other than the two explicit ones it reads
 * the current UI culture on each call. T looks the key up in one static table that holds both
 * translations side by side per entry, so a key cannot exist in one language and be missing from
 * the other. Nothing here changes after the table is built, so the methods have no call order and
 * keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace AirFlyout.Services;

/// <summary>
/// Localization table for English and Turkish.
/// Uses an ordinal Dictionary for O(1) runtime lookups during UI updates.
/// </summary>
public static class LocalizationService
{
    /// <summary>
    /// Each entry stores the Turkish text first and the English text second, and T selects between
    /// them by field name. Keys use ordinal comparison, so they are case-sensitive and
    /// culture-independent: "theme" does not match "Theme", and T would return "theme" unchanged.
    /// The initializer uses indexer assignment rather than Add, so a duplicated key would not
    /// throw; the later entry would replace the earlier one. Some values contain a {0} placeholder,
    /// for example HudAppVolTargetFmt and PerfStateBattery. T returns these as stored, so the
    /// caller must fill them with string.Format.
    /// </summary>
    private static readonly Dictionary<string, (string Tr, string En)> Table = new(StringComparer.Ordinal)
    {
        ["WinTitle"] = ("AirFlyout Ayarlar", "AirFlyout Settings"),
        ["BrandSub"] = ("Ses & Medya", "Volume & Media"),
        ["StatusActive"] = ("Arka planda aktif", "Running in background"),
        ["LivePreview"] = ("Canlı Önizleme", "Live Preview"),
        ["TabAppearance"] = ("Görünüm", "Appearance"),
        ["TabPosition"] = ("Konum & Ekran", "Position & Display"),
        ["TabMotion"] = ("Animasyon & His", "Motion & Feel"),
        ["TabSound"] = ("Ses & Medya", "Sound & Media"),
        ["TabHotkeys"] = ("Kısayollar & Oyun", "Hotkeys & Gaming"),
        ["TabAbout"] = ("Hakkında", "About"),
        ["PresetsHeader"] = ("TEK TIK HAZIR PROFİLLER", "ONE-CLICK PRESETS"),
        ["PresetMinimal"] = ("Minimal Cam", "Minimal Glass"),
        ["PresetMusic"] = ("Müzik Stüdyosu", "Music Studio"),
        ["PresetGamer"] = ("Oyuncu Modu", "Gamer Mode"),
        ["PresetWinter"] = ("Kış Masalı", "Winter Glow"),
        ["DevicesManagerHeader"] = ("BAĞLI SES ÇIKIŞLARI & FAVORİLER", "OUTPUT DEVICES & FAVORITES"),
        ["DevicesManagerSub"] = ("Yıldızlı cihazlar Ctrl+Alt+S döngüsüne alınır; gizlenenler atlanır", "Starred devices join Ctrl+Alt+S cycle; hidden ones are skipped"),
        ["RefreshDevicesBtn"] = ("Yenile", "Refresh"),
        ["RestoreHiddenBtn"] = ("Gizlileri Göster", "Restore Hidden"),
        ["SetActiveBtn"] = ("Seç", "Use"),
        ["ActiveTag"] = ("Aktif", "Active"),
        ["ResetHotkeysBtn"] = ("Kısayolları Sıfırla", "Reset Hotkeys"),
        ["FullscreenRulesHeader"] = ("UYGULAMA BAZLI TAM EKRAN KURALLARI", "PER-APP FULLSCREEN RULES"),
        ["FullscreenRulesSub"] = ("Belirli oyun veya tarayıcılar için özel görünürlük kuralı belirle (ör. cs2, valorant, chrome)", "Set custom visibility per game or browser (e.g. cs2, valorant, chrome)"),
        ["RuleAddBtn"] = ("Kural Ekle", "Add Rule"),
        ["RuleAlwaysShow"] = ("Her Zaman Göster", "Always Show"),
        ["RuleMiniPill"] = ("Oyun Mini-Hapı", "Game Mini-Pill"),
        ["RuleHide"] = ("Gizle", "Hide"),
        ["RuleEmpty"] = ("Özel kural yok (Tarayıcılar ve VLC otomatik gösterilir)", "No custom rules (Browsers & VLC stay visible automatically)"),
        ["PlatformsHeader"] = ("ENTEGRE PLATFORM & OYNATICILAR", "INTEGRATED PLATFORMS & PLAYERS"),
        ["Theme"] = ("Tema", "Theme"),
        ["ThemeAuto"] = ("Otomatik (Windows)", "Auto (Windows)"),
        ["ThemeDark"] = ("Koyu Cam", "Dark Glass"),
        ["ThemeLight"] = ("Açık Cam", "Light Glass"),
        ["Size"] = ("Boyut", "Size"),
        ["SizeCompact"] = ("Kompakt", "Compact"),
        ["SizeNormal"] = ("Normal", "Normal"),
        ["SizeLarge"] = ("Büyük", "Large"),
        ["AccentTitle"] = ("Vurgu Rengi (Ses Çubuğu & Işıltı)", "Accent Color (Volume Bar & Glow)"),
        ["AccentPure"] = ("Saf Beyaz", "Pure"),
        ["AccentAdaptive"] = ("Albüm Rengi", "Album Art"),
        ["AccentSapphire"] = ("Safir", "Sapphire"),
        ["AccentViolet"] = ("Mor", "Violet"),
        ["AccentEmerald"] = ("Zümrüt", "Emerald"),
        ["SeasonTitle"] = ("Mevsim Teması", "Seasonal Theme"),
        ["SeasonAuto"] = ("Otomatik", "Auto"),
        ["SeasonWinter"] = ("Kış", "Winter"),
        ["SeasonSpring"] = ("İlkbahar", "Spring"),
        ["SeasonSummer"] = ("Yaz", "Summer"),
        ["SeasonAutumn"] = ("Sonbahar", "Autumn"),
        ["SeasonOff"] = ("Kapalı", "Off"),
        ["SeasonSubOff"] = ("Mevsim efektleri devre dışı", "Seasonal effects disabled"),
        ["SeasonSubAutoPrefix"] = ("Aya göre otomatik — şu an aktif:", "Auto by month — currently active:"),
        ["SeasonSubManualPrefix"] = ("Aktif mevsim efekti:", "Active seasonal effect:"),
        ["CornerRadius"] = ("Köşe Yuvarlaklığı", "Corner Radius"),
        ["Opacity"] = ("Görünürlük / Opaklık", "Opacity"),
        ["ShowPercent"] = ("Ses Yüzdesini Göster", "Show Volume Number"),
        ["ShowPercentSub"] = ("Sağdaki 0–100 sayısal göstergesini aç/kapat", "Display the numeric 0–100 value on the right"),
        ["ShowAlbumBackdrop"] = ("Albüm Kapağı Buzlu Arka Planı", "Frosted Album Art Backdrop"),
        ["ShowAlbumBackdropSub"] = ("Şarkı kapağını sağ üste doğru yumuşak buzlu geçişle gösterir", "Subtle diagonal frosted album artwork behind the HUD"),
        ["ShowLiveLyrics"] = ("Canlı Şarkı Sözleri (LRCLIB)", "Live Synced Lyrics (LRCLIB)"),
        ["ShowLiveLyricsSub"] = ("İsteğe bağlı: açıldığında yalnızca parça adı, sanatçı ve süreyi lrclib.net üzerinden sorgular", "Optional: when enabled, queries only track title, artist & duration via lrclib.net"),
        ["LiveSpectrum"] = ("Gerçek Ses Tepkili Ekolayzer", "Real-Time Audio Visualizer"),
        ["LiveSpectrumSub"] = ("Ekolayzer çubukları müziğin gerçek bas ve ritmine tepki verir", "Reacts to live WASAPI audio instead of synthetic waves"),
        ["ShowBluetoothBattery"] = ("Bluetooth Pil Yüzdesi", "Bluetooth Battery Indicator"),
        ["ShowBluetoothBatterySub"] = ("Kablosuz kulaklıkların pilini cihaz adının yanında gösterir", "Shows wireless headset battery % next to device name"),
        ["TaskbarScroll"] = ("Görev Çubuğunda Tekerlekle Ses", "Taskbar Mouse-Wheel Volume"),
        ["TaskbarScrollSub"] = ("Görev çubuğunun her yerinde fare tekerleğiyle sesi ayarlar", "Scroll anywhere over the Windows taskbar to adjust volume"),
        ["ShowLockKeys"] = ("CapsLock / NumLock Bildirimi", "CapsLock / NumLock Pill"),
        ["ShowLockKeysSub"] = ("Kilit tuşlarına basınca şık mini cam kapsül gösterir", "Shows a clean mini frosted pill when toggling lock keys"),
        ["GameMiniPill"] = ("Oyun İçi Mini-Hap Modu", "Fullscreen Game Mini-Pill"),
        ["GameMiniPillSub"] = ("Tam ekran oyunlarda tıklamayı geçiren minik köşe göstergesi açar", "Click-through tiny corner capsule during borderless fullscreen games"),
        ["SkipMonitorAudio"] = ("Kısayolda Monitör/HDMI Atla", "Skip Monitor/HDMI on Cycle"),
        ["SkipMonitorAudioSub"] = ("Ses çıkışı değiştirirken monitör hoparlörlerini atlar", "Skips HDMI/DisplayPort monitor audio when cycling outputs"),
        ["HotkeysHeader"] = ("ÖZEL KISAYOLLAR (ANTI-CHEAT GÜVENLİ)", "GLOBAL HOTKEYS (ANTI-CHEAT SAFE)"),
        ["EnableHotkeys"] = ("Özel Kısayol Tuşlarını Etkinleştir", "Enable Global Hotkeys"),
        ["EnableHotkeysSub"] = ("Ctrl+Alt+S (Çıkış), M (Mikrofon), ↑/↓/End (Aktif Uygulama), A (HUD)", "Ctrl+Alt+S (Output), M (Mic), Up/Down/End (Active App), A (HUD)"),
        ["HotkeyCycleOutput"] = ("Ses Çıkışı Değiştir", "Cycle Output Device"),
        ["HotkeyMicMute"] = ("Mikrofonu Sustur / Aç", "Toggle Mic Mute"),
        ["HotkeySummonHud"] = ("HUD'ı Hızlı Çağır", "Quick-Summon HUD"),
        ["HotkeyAppVolUp"] = ("Aktif Uygulama Sesi +", "Active App Volume +"),
        ["HotkeyAppVolDown"] = ("Aktif Uygulama Sesi -", "Active App Volume -"),
        ["HotkeyAppMute"] = ("Aktif Uygulamayı Sustur", "Mute Active App"),
        ["HotkeyConflict"] = ("Çakışma", "Conflict"),
        ["HotkeyPressKeys"] = ("Tuşlara bas...", "Press keys..."),
        ["HudFavoriteTip"] = ("Kısayol döngüsüne sabitle / kaldır", "Pin / unpin for output cycling"),
        ["HudHideDeviceTip"] = ("Cihazı gizle", "Hide device from list"),
        ["HudMicMuted"] = ("Mikrofon Kapalı", "Mic Muted"),
        ["HudMicLive"] = ("Mikrofon Açık", "Mic Live"),
        ["HudCapsLock"] = ("Caps Lock", "Caps Lock"),
        ["HudNumLock"] = ("Num Lock", "Num Lock"),
        ["HudScrollLock"] = ("Scroll Lock", "Scroll Lock"),
        ["HudStateOn"] = ("Açık", "On"),
        ["HudStateOff"] = ("Kapalı", "Off"),
        ["ScreenPos"] = ("Ekrandaki Konum", "Screen Position"),
        ["PosTopLeft"] = ("Sol-Üst", "Top-Left"),
        ["PosTopCenter"] = ("Üst-Orta", "Top-Center"),
        ["PosTopRight"] = ("Sağ-Üst", "Top-Right"),
        ["PosBottomLeft"] = ("Sol-Alt", "Bottom-Left"),
        ["PosBottomCenter"] = ("Alt-Orta", "Bottom-Center"),
        ["PosBottomRight"] = ("Sağ-Alt", "Bottom-Right"),
        ["MonitorTarget"] = ("Hangi Ekranda Açılır", "Display Monitor"),
        ["MonPrimary"] = ("Ana Ekran", "Primary Monitor"),
        ["MonCursor"] = ("Farenin Olduğu Ekran", "Cursor Monitor"),
        ["MonActive"] = ("Aktif Pencere Ekranı", "Active Window Monitor"),
        ["EdgeMargin"] = ("Kenar Boşluğu", "Edge Margin"),
        ["AnimStyle"] = ("Açılış / Kapanış Efekti", "Animation Style"),
        ["AnimSmooth"] = ("Yumuşak (Yaylı)", "Smooth (Spring)"),
        ["AnimFast"] = ("Hızlı (Seri)", "Fast"),
        ["AnimInstant"] = ("Anlık (Efektsiz)", "Instant"),
        ["HideDelay"] = ("Ekranda Kalma Süresi", "Auto-Hide Duration"),
        ["Equalizer"] = ("Canlı Mini Ekolayzer", "Live Mini Equalizer"),
        ["EqualizerSub"] = ("Müzik çalarken üst köşede hareketli ses çubukları", "Animated audio bars while music is playing"),
        ["VolumeStep"] = ("Ses Artış Adımı", "Volume Step"),
        ["Step1"] = ("%1 (Hassas)", "1% (Fine)"),
        ["Step2"] = ("%2 (Standart)", "2% (Standard)"),
        ["Step5"] = ("%5 (Hızlı)", "5% (Fast)"),
        ["Language"] = ("Uygulama Dili", "Language"),
        ["LangAuto"] = ("Otomatik (Sistem)", "Auto (System)"),
        ["ShowMedia"] = ("Müzik Kontrolünü Göster", "Show Media Controls"),
        ["ShowMediaSub"] = ("Spotify, YouTube vb. albüm kapağı ve oynatma tuşları", "Album art & playback controls for Spotify, YouTube, etc."),
        ["ShowDevice"] = ("Aktif Ses Cihazı Seçici", "Audio Output Device Switcher"),
        ["ShowDeviceSub"] = ("Tıklayınca bağlı ses çıkışları arasında anında geçiş yapar", "Click the device label on the HUD to switch audio output"),
        ["HideFullscreen"] = ("Tam Ekran Oyun/Videoda Gizle", "Hide in Fullscreen Games/Videos"),
        ["HideFullscreenSub"] = ("Oyun oynarken ekranın üstüne çıkmasını engeller", "Prevents overlay from appearing over fullscreen apps"),
        ["AutoStart"] = ("Windows ile Otomatik Başlat", "Start with Windows"),
        ["AutoStartSub"] = ("Bilgisayar açıldığında otomatik arka planda başlar", "Launch silently in the system tray at sign-in"),
        ["AboutSubtitle"] = ("Windows 10 ve 11 için modern, akıcı ses ve medya göstergesi", "Modern frosted glass volume & media flyout for Windows 10 & 11"),
        ["UpdatesHeader"] = ("UYGULAMA İÇİ GÜNCELLEME", "IN-APP UPDATES"),
        ["StoreUpdatesHeader"] = ("MICROSOFT STORE", "MICROSOFT STORE"),
        ["StoreRateBtn"] = ("Microsoft Store'da Değerlendir", "Rate on Microsoft Store"),
        ["WelcomeTitle"] = ("AirFlyout'a Hoş Geldin", "Welcome to AirFlyout"),
        ["WelcomeBody"] = ("Ses tuşlarına basarak veya görev çubuğunda tekerleği kaydırarak cam HUD'ı hemen dene. Bu pencereyi kapattığında AirFlyout sağ alttaki sistem tepsisinde (^) sessizce çalışmaya devam eder.", "Press your volume keys or scroll over the taskbar to try the frosted HUD. When you close this window, AirFlyout keeps running quietly in the bottom-right system tray (^)."),
        ["WelcomeDismiss"] = ("Anladım", "Got it"),
        ["AutoStartDisabledByUser"] = ("Windows Başlangıç Uygulamaları'ndan kapatılmış. Açmak için Windows Ayarları'nı kullan.", "Disabled in Windows Startup Apps. Enable it from Windows Settings."),
        ["AutoStartDisabledByPolicy"] = ("Sistem ilkesi tarafından devre dışı bırakılmış.", "Disabled by system policy."),
        ["OpenStartupSettingsBtn"] = ("Windows Ayarlarını Aç", "Open Windows Settings"),
        ["AutoCheckUpdates"] = ("Açılışta Güncelleme Kontrol Et", "Check for Updates on Startup"),
        ["AutoCheckUpdatesSub"] = ("Yeni sürüm çıkınca tek tıkla uygulama içinden indirip yeniler", "Automatically checks GitHub Releases for new versions"),
        ["CheckUpdatesBtn"] = ("Güncellemeleri Kontrol Et", "Check for Updates"),
        ["InstallUpdateBtn"] = ("İndir ve Güncelle", "Download & Install"),
        ["OpenReleaseBtn"] = ("GitHub Sayfasını Aç", "Open GitHub Release"),
        ["Checking"] = ("GitHub kontrol ediliyor...", "Checking GitHub..."),
        ["UpToDate"] = ("Güncel sürümü kullanıyorsunuz.", "You are up to date."),
        ["NoReleaseYet"] = ("Henüz yayınlanmış bir GitHub sürümü yok.", "No public GitHub release published yet."),
        ["RateLimited"] = ("GitHub istek sınırına ulaşıldı, biraz sonra tekrar deneyin.", "GitHub API rate limit reached, please try again shortly."),
        ["CheckFailed"] = ("Güncelleme kontrol edilemedi (bağlantı hatası).", "Could not check for updates (network error)."),
        ["Downloading"] = ("İndiriliyor...", "Downloading..."),
        ["ApplyingUpdate"] = ("Güncelleme uygulanıyor, uygulama yeniden başlatılacak...", "Applying update, restarting AirFlyout..."),
        ["UpdateFailed"] = ("Güncelleme indirilemedi.", "Update download failed."),
        ["UpdateBadgeFeature"] = ("Yeni Özellikler", "New Features"),
        ["UpdateBadgeBugfix"] = ("Hata & Güvenlik Düzeltmesi", "Bugfix & Security"),
        ["UpdateNotesHeader"] = ("BU SÜRÜMDE NELER VAR?", "WHAT'S IN THIS UPDATE"),
        ["UpdateFileMetaPrefix"] = ("İndirilecek dosya:", "File to download:"),
        ["UpdateShaActive"] = ("SHA-256 doğrulama zorunlu", "SHA-256 verification enforced"),
        ["StoreManagedNote"] = ("Güncellemeler Microsoft Store üzerinden otomatik yönetilir.", "Updates are automatically managed by Microsoft Store."),
        ["PrivacyLegalHeader"] = ("GİZLİLİK, GÜVENLİK & LİSANS", "PRIVACY, SECURITY & LICENSES"),
        ["PrivacyLegalBody"] = ("AirFlyout varsayılan olarak tamamen çevrimdışı, sıfır telemetri ve sıfır takip ile çalışır. Ses, medya ve tuş dinleme işlemleri yalnızca cihaz belleğinde yerel olarak gerçekleşir. Canlı Sözler isteğe bağlı olarak açılırsa yalnızca çalan parça adı, sanatçı ve süresi HTTPS ile lrclib.net üzerinden sorgulanır.", "AirFlyout operates fully offline by default with zero telemetry and zero tracking. Audio, media, and key handling run strictly locally in memory. If you optionally enable Live Lyrics, only the active track title, artist, and duration are queried via HTTPS from lrclib.net."),
        ["MonitorsHeader"] = ("ALGILANAN MONİTÖRLER", "DETECTED MONITORS"),
        ["ResetDefaults"] = ("Varsayılan Ayarlara Sıfırla", "Reset to Defaults"),
        ["TraySettings"] = ("Ayarlar...", "Settings..."),
        ["TrayPreview"] = ("Göster / Önizle", "Show / Preview"),
        ["TrayMute"] = ("Sesi Kapat / Aç", "Toggle Mute"),
        ["TrayCheckUpdate"] = ("Güncellemeleri Kontrol Et", "Check for Updates"),
        ["TrayExit"] = ("Çıkış", "Exit"),
        ["UpdateBalloonTitle"] = ("AirFlyout Güncellemesi Hazır", "AirFlyout Update Available"),
        ["UpdateBalloonBody"] = ("Ayarlar → Hakkında ekranından tek tıkla güncelleyebilirsin.", "Open Settings → About to update in one click."),
        ["HudPrevTip"] = ("Önceki", "Previous"),
        ["HudPlayPauseTip"] = ("Oynat / Duraklat", "Play / Pause"),
        ["HudNextTip"] = ("Sonraki", "Next"),
        ["HudMuteTip"] = ("Sesi Kapat / Aç", "Mute / Unmute"),
        ["HudSwitchDeviceTip"] = ("Ses çıkışını değiştir / Karıştırıcı", "Switch audio output / Mixer"),
        ["HudSwitchMediaTip"] = ("Aktif medya kaynağını değiştir", "Switch active media source"),
        ["HudMicMuteTip"] = ("Mikrofonu Sustur / Aç", "Mute / Unmute Microphone"),
        ["HudAlbumFocusTip"] = ("Müzik penceresine geç", "Focus media player window"),
        ["HudSeekTip"] = ("Şarkıyı sarmak için tıkla", "Click to seek track"),
        ["HudShuffleTip"] = ("Karışık Çal", "Shuffle"),
        ["HudRepeatTip"] = ("Tekrarla", "Repeat"),
        ["HudDeckPrevTip"] = ("Önceki medya kaynağı", "Previous media source"),
        ["HudDeckNextTip"] = ("Sonraki medya kaynağı", "Next media source"),
        ["HudAppVolReturnTip"] = ("Genel sistem sesine dön", "Return to Master Volume"),
        ["HudAppVolTargetFmt"] = ("{0} sesi", "{0} volume"),
        ["HudAppVolReturnLabel"] = ("Genel ses", "System vol"),
        ["PerfModeLabel"] = ("Performans & Güç Modu", "Performance & Power Mode"),
        ["PerfAutoItem"] = ("Otomatik (Akıllı Güç)", "Auto (Power-Aware)"),
        ["PerfFullItem"] = ("Tam Performans (60 FPS)", "Full Performance (60 FPS)"),
        ["PerfEcoItem"] = ("Düşük Güç / Pil (30 FPS)", "Eco / Battery Saver (30 FPS)"),
        ["PerfStateAc"] = ("Şarjda / Masaüstü • Sabit 60 FPS", "Plugged In / Desktop • Locked 60 FPS"),
        ["PerfStateBattery"] = ("Pilde (%{0}) • Dengeli 45 FPS", "On Battery ({0}%) • Balanced 45 FPS"),
        ["PerfStateEco"] = ("Pil Tasarrufu • Ultra Hafif 30 FPS", "Battery Saver • Ultra-Light 30 FPS"),
        ["PerfStateForcedFull"] = ("Manuel • Sabit 60 FPS Tam Performans", "Manual • Locked 60 FPS Performance"),
        ["PerfStateForcedEco"] = ("Manuel • Sabit 30 FPS Düşük Güç", "Manual • Locked 30 FPS Eco Mode"),
        ["HudDrawerOutputs"] = ("Ses Çıkışları", "Outputs"),
        ["HudDrawerApps"] = ("Uygulamalar", "Apps"),
        ["HudNoDevices"] = ("Aktif ses cihazı bulunamadı", "No active audio devices"),
        ["HudNoApps"] = ("Şu an ses çalan uygulama yok", "No active audio apps"),
        ["HudMediaFallback"] = ("Medya", "Media")
    };

    /// <summary>
    /// Exposes the table's key collection typed as read-only, so callers can enumerate every
    /// defined key without reaching the translations or changing the table. It is a view over the
    /// dictionary's keys. Its count always equals the number of entries in Table.
    /// </summary>
    public static IReadOnlyCollection<string> AllKeys => Table.Keys;

    /// <summary>
    /// Turkish and English are fixed answers and ignore the operating system. Any other mode value
    /// falls through to the current UI culture's two-letter language name, compared with "tr"
    /// ignoring case. For example, tr-TR gives "tr" and returns true, while de-DE gives "de" and
    /// returns false. That makes English the fallback for every non-Turkish culture. The result is
    /// not cached, so a change to the thread's UI culture affects the next call.
    /// </summary>
    public static bool IsTurkish(AppLanguageMode mode) => mode switch
    {
        AppLanguageMode.Turkish => true,
        AppLanguageMode.English => false,
        _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("tr", StringComparison.OrdinalIgnoreCase)
    };

    /// <summary>
    /// Retrieves localized string for the given key; unknown keys are returned as-is.
    /// </summary>
    public static string T(AppLanguageMode mode, string key)
    {
        // A key missing from the table comes back unchanged, so an absent entry shows its raw
        // identifier in the UI instead of failing. For example, T(mode, "Foo") returns "Foo". A
        // null key is not caught here, and Dictionary.TryGetValue throws ArgumentNullException for
        // it.
        if (!Table.TryGetValue(key, out var pair)) return key;
        // The language decision is made per call through IsTurkish, after the lookup succeeds. For
        // example, the key "TabAbout" returns "About" when the mode resolves to English and
        // "Hakkında" when it resolves to Turkish. Placeholder text such as "{0} volume" is
        // returned with the placeholder still in place.
        return IsTurkish(mode) ? pair.Tr : pair.En;
    }

    /// <summary>
    /// Turkish places the percent sign before the number and English places it after, so 42 becomes
    /// "%42" in Turkish and "42%" in English. The value is not clamped or checked. A negative or
    /// over-100 number is formatted the same way, for example 150 gives "%150" or "150%".
    /// </summary>
    public static string FormatPercent(AppLanguageMode mode, int percent)
        => IsTurkish(mode) ? $"%{percent}" : $"{percent}%";

    /// <summary>
    /// Both branches round to one decimal place with the "0.0" pattern, but they differ in
    /// separator and suffix. The tr-TR culture uses a comma as the decimal separator and adds " sn"
    /// with a space. The invariant culture uses a dot and adds "s" with no space. For example, 2.46
    /// becomes "2,5 sn" in Turkish and "2.5s" in English, and 0 becomes "0,0 sn" or "0.0s".
    /// </summary>
    public static string FormatSeconds(AppLanguageMode mode, double seconds)
        => IsTurkish(mode) ? seconds.ToString("0.0", CultureInfo.GetCultureInfo("tr-TR")) + " sn"
                           : seconds.ToString("0.0", CultureInfo.InvariantCulture) + "s";
}
