/*
 * Keeps the application's theme resource dictionary in step with the OS light/dark setting stored
 * in the current user's registry. Initialize applies the current setting and then subscribes to
 * system preference changes, whose handler re-reads the registry on the UI dispatcher, and Dispose
 * removes that subscription. ApplyTheme swaps the merged theme dictionary and raises ThemeChanged
 * with true meaning dark. ApplyDarkTitleBar separately asks DWM to draw a window's title bar to
 * match.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace SwitchBotWin.Services;

/// <summary>
/// アプリケーションのテーマ（ダーク/ライト）を管理するサービス。
/// OSのテーマ変更を検知し、リソースディクショナリを差し替えて反映させる。
/// </summary>
public class ThemeManager : IDisposable
{
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    private const string RegistryKeyPath   = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string RegistryValueName = "AppsUseLightTheme";

    private static readonly Uri DarkThemeUri  = new("Themes/DarkTheme.xaml",  UriKind.Relative);
    private static readonly Uri LightThemeUri = new("Themes/LightTheme.xaml", UriKind.Relative);

    /// <summary>
    /// Kept so Dispose can detach the same delegate; SystemEvents is static and would otherwise
    /// keep this instance reachable.
    /// </summary>
    private UserPreferenceChangedEventHandler? _handler;

    /// <summary>
    /// テーマが変更されたときに発生するイベント。
    /// true: ダークモード, false: ライトモード
    /// </summary>
    public event Action<bool>? ThemeChanged;

    /// <summary>
    /// マネージャーを初期化し、現在のテーマを適用する。
    /// </summary>
    public void Initialize()
    {
        ApplyTheme(GetCurrentOsTheme());

        _handler = OnUserPreferenceChanged;
        SystemEvents.UserPreferenceChanged += _handler;
    }

    public void Dispose()
    {
        if (_handler is not null)
        {
            SystemEvents.UserPreferenceChanged -= _handler;
            _handler = null;
        }
    }

    /// <summary>
    /// Dispatcher.Invoke blocks the system event thread until the theme is applied; with no
    /// Application present nothing happens.
    /// </summary>
    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // General設定（テーマ変更を含む）が変更された時
        if (e.Category == UserPreferenceCategory.General)
        {
            // UIスレッドで適用（SystemEventsはバックグラウンドスレッドから呼ばれる）
            Application.Current?.Dispatcher.Invoke(() => ApplyTheme(GetCurrentOsTheme()));
        }
    }

    /// <summary>
    /// OSがダークモードかどうかを返す。
    /// </summary>
    public static bool IsCurrentOsDarkMode() => !GetCurrentOsTheme();

    /// <summary>
    /// タイトルバーをOSのテーマに合わせてダークモード化する。
    /// </summary>
    public static void ApplyDarkTitleBar(Window window)
    {
        // EnsureHandle creates the native window if needed, so this works before the window has
        // been shown.
        var hwnd       = new WindowInteropHelper(window).EnsureHandle();
        var useDark    = IsCurrentOsDarkMode() ? 1 : 0;
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, sizeof(int));
    }

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    /// <summary>
    /// OSのテーマ設定（レジストリ）を読み取る。
    /// </summary>
    /// <returns>true: ライトモード, false: ダークモード</returns>
    private static bool GetCurrentOsTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
            var val = key?.GetValue(RegistryValueName);
            // Only an integer value of 1 means light; a missing key, a missing value or any other
            // type counts as dark.
            return val is int i && i == 1;
        }
        catch
        {
            return false; // デフォルトはダーク
        }
    }

    /// <summary>
    /// 指定されたテーマをアプリケーションに適用する。
    /// </summary>
    private void ApplyTheme(bool isLight)
    {
        var app = Application.Current;
        if (app == null) return;

        var dicts = app.Resources.MergedDictionaries;
        // If the target URI is already merged, the method returns without raising ThemeChanged.
        // Otherwise the new dictionary is added before old ones are removed, so a theme dictionary
        // stays merged throughout. The removal loop runs over a ToList snapshot because changing
        // the live collection while enumerating it would throw. Only the two theme URIs are
        // removed, and other merged dictionaries stay.
        var newUri = isLight ? LightThemeUri : DarkThemeUri;

        // すでに目的のテーマが適用済みならスキップ
        if (dicts.Any(d => d.Source != null && d.Source == newUri))
            return;

        // 新しいテーマを追加
        dicts.Add(new ResourceDictionary { Source = newUri });

        // 古いテーマを削除
        foreach (var d in dicts.Where(d => d.Source != null && d.Source != newUri &&
                    (d.Source == DarkThemeUri || d.Source == LightThemeUri)).ToList())
        {
            dicts.Remove(d);
        }

        // イベントを発生させて他のウィンドウに通知
        ThemeChanged?.Invoke(!isLight);
    }
}
