/*
 * Keeps the WPF app's colours and each registered window's title bar in step with the theme
 * setting. Registering a window applies the theme and tracks the window in a static list until it
 * closes. It also hooks the window's messages so that a change to the OS colour scheme reapplies
 * the setting. ApplyTheme swaps the app's merged resources for the Light or Dark XAML file, then
 * sets dark mode on every tracked title bar. An empty or "System" setting is resolved from the
 * user's registry preference on each call.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows;
using LiveryLink.Core;
using System.Windows.Interop;
using IntPtr = System.IntPtr;

namespace LiveryLink.Themes;

public static class ThemeManager
{
    [DllImport("dwmapi.dll", CharSet = CharSet.Unicode)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int WM_SETTINGCHANGE = 0x001A;
    private const string IMMERSIVE_COLORSET = "ImmersiveColorSet";
    private static readonly List<Window> _windows = [];

    public static void RegisterThemedWindow(Window window)
    {
        // The window needs its HwndSource already, as from OnSourceInitialized on; before that,
        // handle is null and the next line throws.
        var handle = (HwndSource)PresentationSource.FromVisual(window);
        UseImmersiveDarkMode(handle.Handle, !IsLightTheme(Settings.Instance.Theme));
        // The new window is not in the list yet, so the line above sets its title bar; this call
        // refreshes the resources and every window already tracked.
        ApplyTheme(Settings.Instance.Theme);

        handle.AddHook((nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) =>
        {
            // Windows sends WM_SETTINGCHANGE with a zero wParam and the string ImmersiveColorSet
            // when the light or dark preference changes. The hook never marks the message handled.
            if (msg == WM_SETTINGCHANGE
                && wParam == IntPtr.Zero
                && Marshal.PtrToStringUni(lParam) == IMMERSIVE_COLORSET)
            {
                ApplyTheme(Settings.Instance.Theme);
            }

            return IntPtr.Zero;
        });

        _windows.Add(window);

        window.Closing += Window_Closing;
    }

    public static void ApplyTheme(string themeName)
    {
        // Any name other than "Light" (case-insensitive), apart from null, empty or "System",
        // falls back to Dark.
        themeName = IsLightTheme(themeName) ? "Light" : "Dark";

        ResourceDictionary colorConfigDict = new()
        {
            Source = new Uri($"Themes/{themeName}.xaml",
                        UriKind.Relative)
        };

        // Clearing removes every merged dictionary of the application, not only the previous theme
        // file.
        Application.Current.Resources.MergedDictionaries.Clear();
        Application.Current.Resources.MergedDictionaries.Add(colorConfigDict);

        // A copy is walked, because a window without a handle is removed from the list.
        foreach (var window in _windows.ToList())
        {
            ApplyThemeToTitleBar(window, themeName);
        }
    }

    private static void ApplyThemeToTitleBar(Window window, string theme)
    {
        var handle = (HwndSource)PresentationSource.FromVisual(window);

        if (handle is null)
        {
            _windows.Remove(window);
            return;
        }

        var isLight = IsLightTheme(theme);
        UseImmersiveDarkMode(handle.Handle, !isLight);
    }

    private static bool IsLightTheme(string themeName)
    {
        // Null, empty or the settings' "System" choice means follow the OS. A missing key or a
        // non-integer value counts as dark.
        if (string.IsNullOrEmpty(themeName) || themeName.Equals("System", StringComparison.OrdinalIgnoreCase))
        {
            // We're on automatic mode. Check the OS theme.

            using var key = Registry.CurrentUser.OpenSubKey(
@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");

            return key?.GetValue("AppsUseLightTheme") is int i && i > 0;
        }
        else
        {
            return themeName.Equals("Light", StringComparison.OrdinalIgnoreCase);
        }
    }

    private static void UseImmersiveDarkMode(
        nint handle,
        bool enabled)
    {
        // From build 17763 the attribute is 19, and from build 18985 it is 20; older Windows gets
        // no title-bar change.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
        {
            var attribute = DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1;
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18985))
            {
                attribute = DWMWA_USE_IMMERSIVE_DARK_MODE;
            }

            int useImmersiveDarkMode = enabled ? 1 : 0;
            DwmSetWindowAttribute(handle, attribute, ref useImmersiveDarkMode, sizeof(int));
        }
    }

    private static void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        _windows.Remove(window);
    }
}
