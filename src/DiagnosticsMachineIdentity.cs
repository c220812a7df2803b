namespace QuabeLio;

/// <summary>Names this machine in diagnostics file names, so machines that share a log folder write separate files.</summary>
internal static class DiagnosticsMachineIdentity
{
	private static string? _label;

	/// <summary>The machine name with every character but letters, digits, '-' and '_' replaced by '_'.</summary>
	internal static string GetOrCreateLabel() =>
		_label ??= new string(Environment.MachineName
			.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_')
			.ToArray());
}
