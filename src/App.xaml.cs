/*
 * Starts the WPF application by hooking process-wide exception logging, then taking one of two
 * paths. An installer stop-wait argument signals other running instances to close and exits.
 * Otherwise the process claims single-instance ownership, migrates stored profiles, loads
 * settings, applies the theme and shows the main window. A failure while creating or showing the
 * window is logged, shown in a message box when possible, and ends the process with exit code 1.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace QuabeLio;

public partial class App : System.Windows.Application
{
	internal const string InstallerStopWaitArg = "--installer-stop-wait";

	private void App_OnStartup(object sender, StartupEventArgs e)
	{
		System.Windows.Forms.Application.EnableVisualStyles();
		System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

		// Handlers go in first so that failures in every startup path below are logged.
		HookGlobalExceptionHandlers();

		if (Array.Exists(e.Args, static a => string.Equals(a, InstallerStopWaitArg, StringComparison.OrdinalIgnoreCase)))
		{
			Logger.Info("Installer stop-wait mode: signalling other instances to close, then exiting.");
			// No window exists in this mode, so the application ends only through the Shutdown
			// call below.
			ShutdownMode = ShutdownMode.OnExplicitShutdown;
			InstallerShutdownHelper.SignalRunningInstancesToClose();
			Shutdown(0);
			return;
		}

		if (!SingleInstanceStartup.TryEnterSingleInstanceOrBringExistingToForeground())
		{
			Logger.Info(
				"Another IronSync instance is already running; brought it to the foreground and exiting.");
			Shutdown(0);
			return;
		}

		// The release is registered only after this process owns the single-instance mutex; the
		// early-exit paths above never reach it.
		Exit += (_, _) => SingleInstanceStartup.ReleaseOwnedMutexOnExit();


		ProfilesPersistence.TryMigrateLegacyJoessyncToIronSync();
		ProfilesPersistence.TryMigrateLegacyFolderSyncLocalToIronSync();
		AppSettingsStore.Load();
		ThemeApplier.ApplyEffectiveTheme();

		Logger.Info($"IronSync starting (pid {Environment.ProcessId}, args: [{string.Join(' ', e.Args)}])");
		try
		{
			MainWindow = new MainWindow();
			MainWindow.Show();
		}
		catch (Exception ex)
		{
			Logger.Error("Fatal: failed to create or show the main window.", ex);
			try
			{
				MessageBox.Show(
					$"IronSync could not start.{Environment.NewLine}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}" +
					$"If this keeps happening, check:{Environment.NewLine}- {Logger.LogDirectory}",
					"IronSync — startup failed",
					MessageBoxButton.OK, MessageBoxImage.Error);
			}
			catch { /* no UI - nothing else we can do */ }

			// Exit code 1 separates a failed start from the code-0 exits above.
			Shutdown(1);
		}
	}

	private void HookGlobalExceptionHandlers()
	{
		// These handlers only log: none marks the exception handled or observed, so the default
		// outcome of each event is unchanged.
		DispatcherUnhandledException += (_, ev) =>
			Logger.Error("DispatcherUnhandledException (UI thread)", ev.Exception);

		AppDomain.CurrentDomain.UnhandledException += (_, ev) =>
			Logger.Error($"AppDomain.UnhandledException (terminating={ev.IsTerminating})", ev.ExceptionObject as Exception);

		System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ev) =>
			Logger.Warn("TaskScheduler.UnobservedTaskException", ev.Exception);
	}
}
