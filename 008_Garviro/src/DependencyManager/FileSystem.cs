using Microsoft.FSharp.Core;

namespace Garviro.DependencyManager
{
	/// <summary>
	/// Shared prefix patterns and a single file system instance, created once when the class is
	/// first used and reused by every caller.
	/// </summary>
	internal static class FileSystem
	{
		/// <summary>
		/// Each pattern is built from the prefix text it is given. All pattern fields are readonly,
		/// so the set of prefixes cannot change after initialisation.
		/// </summary>
		internal static readonly FSharpFunc<string, FSharpOption<string>> lnPattern = new Garviro.FS.FileSystem.xh("ln");
		internal static readonly FSharpFunc<string, FSharpOption<string>> msPattern = new Garviro.FS.FileSystem.xi("ms");
		internal static readonly FSharpFunc<string, FSharpOption<string>> nugetPattern = new Garviro.FS.FileSystem.xj("nuget");
		internal static readonly FSharpFunc<string, FSharpOption<string>> cachePattern = new Garviro.FS.FileSystem.xk("cache");
		internal static readonly FSharpFunc<string, FSharpOption<string>> sessionPattern = new Garviro.FS.FileSystem.xl("session");
		internal static readonly FSharpFunc<string, FSharpOption<string>> httpPattern = new Garviro.FS.FileSystem.xm("http");
		internal static readonly FSharpFunc<string, FSharpOption<string>> httpsPattern = new Garviro.FS.FileSystem.xo("https");
		internal static readonly FSharpFunc<string, FSharpOption<string>> filePattern = new Garviro.FS.FileSystem.xp("file");
		internal static readonly Garviro.FS.FileSystem.ExtendedFileSystem fileSystem = new Garviro.FS.FileSystem.ExtendedFileSystem();
	}
}
