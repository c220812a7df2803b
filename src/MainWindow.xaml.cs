using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace QuabeLio;

/// <summary>Lists the saved profiles and edits the selected one in a <see cref="SyncJobEditor"/>.</summary>
public partial class MainWindow : Window
{
	private readonly ObservableCollection<SyncJobModel> _jobs;

	public MainWindow()
	{
		InitializeComponent();
		_jobs = new ObservableCollection<SyncJobModel>(
			ProfilesPersistence.LoadOrDefault().Profiles.Select(p => p.ToRuntime()));
		ProfilesList.ItemsSource = _jobs;
		ProfilesList.SelectedIndex = 0;
	}

	/// <summary>
	/// Saves on every close, the user's and the one the installer asks for. Focus first leaves the
	/// editor, so the box being typed in hands its value to the profile before the save.
	/// </summary>
	private void MainWindow_OnClosing(object? sender, CancelEventArgs e)
	{
		FocusManager.SetFocusedElement(this, ProfilesList);
		ProfilesPersistence.Save(_jobs);
	}
}
