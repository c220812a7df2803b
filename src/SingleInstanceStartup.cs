using System.Diagnostics;
using System.Runtime.InteropServices;

namespace QuabeLio;

/// <summary>Keeps one running instance per user session and brings it forward when the program is started again.</summary>
internal static class SingleInstanceStartup
{
	/// <summary>
	/// The Local\ prefix scopes the mutex to the user's session.
	/// </summary>
	private const string MutexName = @"Local\QuabeLio.SingleInstance";

	private const int SwRestore = 9;

	/// <summary>
	/// Held for the life of the instance that created the mutex; null in every other instance.
	/// </summary>
	private static Mutex? _ownedMutex;

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool ShowWindow(IntPtr windowHandle, int command);

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool SetForegroundWindow(IntPtr windowHandle);

	/// <summary>
	/// True for the instance that takes the mutex. Otherwise the running instance's main window is
	/// restored and brought to the foreground, and the result is false.
	/// </summary>
	internal static bool TryEnterSingleInstanceOrBringExistingToForeground()
	{
		var mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
		if (createdNew)
		{
			_ownedMutex = mutex;
			return true;
		}

		mutex.Dispose();
		BringExistingToForeground();
		return false;
	}

	internal static void ReleaseOwnedMutexOnExit()
	{
		if (_ownedMutex is null)
			return;

		_ownedMutex.ReleaseMutex();
		_ownedMutex.Dispose();
		_ownedMutex = null;
	}

	/// <summary>
	/// Other running processes of this program: the same process name, another id. The caller
	/// disposes them.
	/// </summary>
	internal static IEnumerable<Process> OtherInstances()
	{
		using var current = Process.GetCurrentProcess();
		return Process.GetProcessesByName(current.ProcessName).Where(p => p.Id != current.Id).ToList();
	}

	private static void BringExistingToForeground()
	{
		if (!OperatingSystem.IsWindows())
			return;

		foreach (var process in OtherInstances())
		{
			using (process)
			{
				var window = process.MainWindowHandle;
				if (window == IntPtr.Zero)
					continue;

				ShowWindow(window, SwRestore);
				SetForegroundWindow(window);
				return;
			}
		}
	}
}
