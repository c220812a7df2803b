using System.IO;
using System.Runtime.CompilerServices;

namespace QuabeLio.Tests;

/// <summary>
/// Points IRONSYNC_DATA_DIR at a fresh temp folder for one test, and removes the folder after it.
/// </summary>
internal sealed class DataDirectory : IDisposable
{
	internal DataDirectory()
	{
		Path = Directory.CreateTempSubdirectory("quabelio-test-").FullName;
		Environment.SetEnvironmentVariable(ProfilesPersistence.DataDirEnvironmentVariable, Path);
	}

	internal string Path { get; }

	/// <summary>
	/// The legacy profile folders that LoadOrDefault also reads live under the user's data and
	/// config folders: these point at a temp folder too, before any test reads them.
	/// </summary>
	[ModuleInitializer]
	internal static void IsolateUserFolders()
	{
		var home = Directory.CreateTempSubdirectory("quabelio-home-").FullName;
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(home, "data"));
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(home, "config"));
	}

	public void Dispose()
	{
		Environment.SetEnvironmentVariable(ProfilesPersistence.DataDirEnvironmentVariable, null);
		Directory.Delete(Path, recursive: true);
	}
}

/// <summary>Tests that change IRONSYNC_DATA_DIR run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DataDirectoryCollection
{
	internal const string Name = "data directory";
}
