using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuabeLio;

/// <summary>Puts the brushes and styles of the chosen theme into the application's resources.</summary>
internal static class ThemeApplier
{
	private const string PersonalizeKeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

	/// <summary>
	/// Applies the theme of <see cref="AppSettingsData.Theme"/>; System follows the Windows app
	/// theme.
	/// </summary>
	internal static void ApplyEffectiveTheme()
	{
		var resources = Application.Current?.Resources;
		if (resources is null)
			return;

		var dark = AppSettingsStore.Current.Theme switch
		{
			UiThemePreference.Dark => true,
			UiThemePreference.Light => false,
			_ => WindowsAppsUseDarkTheme(),
		};

		// The dark muted, accent and finalizing colours are the views' own fallbacks.
		resources["WindowBackgroundBrush"] = Frozen(dark ? Color.FromRgb(0x0D, 0x11, 0x17) : Colors.White);
		resources["WindowForegroundBrush"] = Frozen(dark ? Color.FromRgb(0xE6, 0xED, 0xF3) : Color.FromRgb(0x1F, 0x23, 0x28));
		resources["FgMutedBrush"] = Frozen(dark ? Color.FromRgb(0x9A, 0x9E, 0xAA) : Color.FromRgb(0x59, 0x63, 0x6E));
		resources["AccentPrimaryBrush"] = Frozen(dark ? Color.FromRgb(0x58, 0xA6, 0xFF) : Color.FromRgb(0x09, 0x69, 0xDA));
		resources["ProgressBarFinalizingBrush"] = Frozen(dark ? Color.FromRgb(0x42, 0xD6, 0x6B) : Color.FromRgb(0x1A, 0x7F, 0x37));

		var danger = new Style(typeof(Button));
		danger.Setters.Add(new Setter(Control.ForegroundProperty, Frozen(dark ? Color.FromRgb(0xF8, 0x51, 0x49) : Color.FromRgb(0xCF, 0x22, 0x2E))));
		resources["DangerToolbarButtonStyle"] = danger;

		// Check boxes and expander headers take their text colour from the system colours, not
		// from the window, so they would stay dark on a dark window.
		foreach (var type in new[] { typeof(CheckBox), typeof(Expander) })
		{
			var style = new Style(type);
			style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("WindowForegroundBrush")));
			resources[type] = style;
		}
	}

	/// <summary>
	/// AppsUseLightTheme 0 means dark; a value that cannot be read means light.
	/// </summary>
	private static bool WindowsAppsUseDarkTheme()
	{
		if (!OperatingSystem.IsWindows())
			return false;

		try
		{
			return Microsoft.Win32.Registry.GetValue(PersonalizeKeyPath, "AppsUseLightTheme", null) is int light && light == 0;
		}
		catch (Exception ex)
		{
			Logger.Warn("Could not read the Windows app theme; using the light theme.", ex);
			return false;
		}
	}

	private static SolidColorBrush Frozen(Color color)
	{
		var brush = new SolidColorBrush(color);
		brush.Freeze();
		return brush;
	}
}
