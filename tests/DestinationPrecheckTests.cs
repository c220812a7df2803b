/*
 * Builds a small source tree of excluded, temp-named, reserved, linked and allowlist-relevant
 * files, then checks which relative paths the sync's scan yields and that the destination
 * pre-check passes where no file size limit applies.
 */
using System.IO;

namespace QuabeLio.Tests;

public sealed class DestinationPrecheckTests : IDisposable
{
	private static readonly IReadOnlyList<string> StockExcludes =
		SyncJobEditorParsing.SplitPatternLines(new DortatecSyncPersistedJob(Guid.Empty).ExcludePatternsText);

	private readonly string _source = Directory.CreateTempSubdirectory("quabelio-source-").FullName;

	public DestinationPrecheckTests()
	{
		foreach (var file in new[]
		{
			"a.txt", "b.TMP", "thumbs.db", "node_modules/x.js", "Temp/t.txt", "~TRASH~/old.txt", "~MANIFEST~/m.json",
			"sub/c.JPG", "sub/d.png", "sub/e.txt",
		})
		{
			var full = Path.Combine(_source, file);
			Directory.CreateDirectory(Path.GetDirectoryName(full)!);
			File.WriteAllText(full, file);
		}

		// A directory link to sub, so a scan that followed links would yield sub's files a second
		// time under link/.
		Directory.CreateSymbolicLink(Path.Combine(_source, "link"), Path.Combine(_source, "sub"));
	}

	public void Dispose() => Directory.Delete(_source, recursive: true);

	/// <summary>
	/// Separators become '/' and the paths are sorted ordinally, so the expected arrays hold on any
	/// platform.
	/// </summary>
	private string[] Enumerate(bool excludeTempNamedFolders, bool allowlistEnabled, params string[] allowlist) =>
		DortatecSyncEngine.EnumerateRelativePathsOnly(_source, StockExcludes, excludeTempNamedFolders, allowlist, allowlistEnabled, "~TRASH~", "~MANIFEST~")
			.Select(p => p.Replace('\\', '/'))
			.Order(StringComparer.Ordinal)
			.ToArray();

	[Fact]
	public void Enumeration_SkipsExcludedReservedAndLinkedEntries()
	{
		// b.TMP, thumbs.db and node_modules fall to the stock excludes, Temp to the temp-folder
		// flag, and ~TRASH~ and ~MANIFEST~ to their reserved names.
		Assert.Equal(new[] { "a.txt", "sub/c.JPG", "sub/d.png", "sub/e.txt" }, Enumerate(excludeTempNamedFolders: true, allowlistEnabled: false));
	}

	[Fact]
	public void Enumeration_EntersTempFoldersWhenAllowed()
	{
		Assert.Contains("Temp/t.txt", Enumerate(excludeTempNamedFolders: false, allowlistEnabled: false));
	}

	[Fact]
	public void Enumeration_WithTheAllowlistOn_KeepsOnlyMatchingFiles()
	{
		// "jpg" and ".png" become "*.jpg" and "*.png" and match without regard to case; "e.txt"
		// holds a dot, so it stays as written and a.txt does not match it.
		Assert.Equal(new[] { "sub/c.JPG", "sub/d.png" }, Enumerate(true, true, "jpg", ".png"));
		Assert.Equal(new[] { "sub/e.txt" }, Enumerate(true, true, "e.txt"));
	}

	[Fact]
	public void Precheck_PassesForADestinationWithoutAFileSizeLimit()
	{
		var destination = Directory.CreateTempSubdirectory("quabelio-destination-").FullName;
		try
		{
			var result = DortatecSyncPrecheck.VerifySourceAgainstDestinationQuota(_source, destination, StockExcludes, true);

			Assert.True(result.Ok);
			Assert.Empty(result.Reasons);
		}
		finally
		{
			// Deleting without recursion throws if the pre-check left anything in the folder.
			Directory.Delete(destination);
		}
	}
}
