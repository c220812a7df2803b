using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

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
	/// Saves on every close, the user's and the one the installer asks for.
	/// </summary>
	private void MainWindow_OnClosing(object? sender, CancelEventArgs e)
	{
		ProfilesPersistence.Save(_jobs);
	}
}
