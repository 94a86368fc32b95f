/*
 * Holds process-wide shared objects: eight prefix matchers, each an F# function from a string to
 * an optional string built by PrefixPattern with its own prefix, plus one ExtendedFileSystem. All
 * are created once when the class is first initialized and are then reused by every caller in the
 * assembly.
 */
using Microsoft.FSharp.Core;

namespace Garviro.DependencyManager
{
	internal static class FileSystem
	{
		internal static readonly FSharpFunc<string, FSharpOption<string>> lnPattern = new Garviro.FS.FileSystem.PrefixPattern("ln");
		internal static readonly FSharpFunc<string, FSharpOption<string>> msPattern = new Garviro.FS.FileSystem.PrefixPattern("ms");
		internal static readonly FSharpFunc<string, FSharpOption<string>> nugetPattern = new Garviro.FS.FileSystem.PrefixPattern("nuget");
		internal static readonly FSharpFunc<string, FSharpOption<string>> cachePattern = new Garviro.FS.FileSystem.PrefixPattern("cache");
		internal static readonly FSharpFunc<string, FSharpOption<string>> sessionPattern = new Garviro.FS.FileSystem.PrefixPattern("session");
		internal static readonly FSharpFunc<string, FSharpOption<string>> httpPattern = new Garviro.FS.FileSystem.PrefixPattern("http");
		internal static readonly FSharpFunc<string, FSharpOption<string>> httpsPattern = new Garviro.FS.FileSystem.PrefixPattern("https");
		internal static readonly FSharpFunc<string, FSharpOption<string>> filePattern = new Garviro.FS.FileSystem.PrefixPattern("file");
		/// <summary>
		/// The field cannot be reassigned, but this one instance is shared by all code that uses
		/// it.
		/// </summary>
		internal static readonly Garviro.FS.FileSystem.ExtendedFileSystem fileSystem = new Garviro.FS.FileSystem.ExtendedFileSystem();
	}
}
