/*
 * Bindable view-model for one batch tile. Every property setter goes through SetField, which
 * raises PropertyChanged with that property's name only when the value actually changes. A new
 * tile starts indeterminate, with the Copy accent and a "Starting…" summary, until progress
 * updates arrive.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QuabeLio;

/// <summary>Declarative progress affordance per batch tile (bound in XAML).</summary>
public enum BatchJobProgressBarAccent
{
	Copy,
	Success,
	Warning,
	Failed,
	Pending,
	Finalizing,
}

/// <summary>Observable per-profile progress for the batch run window.</summary>
public sealed class BatchJobProgressItem : INotifyPropertyChanged
{
	private string _summaryText = "Starting…";
	private string _percentText = string.Empty;
	private double _progressValue;
	private bool _isIndeterminate = true;
	private BatchJobProgressBarAccent _barAccent = BatchJobProgressBarAccent.Copy;

	public BatchJobProgressItem(Guid jobId, string displayName)
	{
		JobId = jobId;
		DisplayName = displayName;
	}

	/// <summary>
	/// Fixed at construction, so it stays a stable key for matching progress updates to this tile.
	/// </summary>
	public Guid JobId { get; }

	public string DisplayName { get; }

	public string SummaryText
	{
		get => _summaryText;
		set => SetField(ref _summaryText, value);
	}

	public string PercentText
	{
		get => _percentText;
		set => SetField(ref _percentText, value);
	}

	public double ProgressValue
	{
		get => _progressValue;
		set => SetField(ref _progressValue, value);
	}

	public bool IsIndeterminate
	{
		get => _isIndeterminate;
		set => SetField(ref _isIndeterminate, value);
	}

	public BatchJobProgressBarAccent BarAccent
	{
		get => _barAccent;
		set => SetField(ref _barAccent, value);
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// CallerMemberName fills in the calling property's name, so setters need not pass it; equal
	/// values return early, so bound controls are not refreshed when nothing changed.
	/// </summary>
	private void SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
			return;
		field = value;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
}
