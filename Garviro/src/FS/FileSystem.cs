using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using Microsoft.FSharp.Core;
using Garviro.Utilities;
using Shim = Microsoft.FSharp.Compiler.AbstractIL.Internal.Library.Shim;

namespace Garviro.FS
{
    /// <summary>
    /// The compiler's file system: files written through it (the editor's text, the compiled
    /// assembly, files the host adds) stay in memory under their names, everything else falls
    /// through to the disk. Its static half (the instance and the prefix patterns) is
    /// Garviro.DependencyManager.FileSystem.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class FileSystem
    {
        public static ExtendedFileSystem fileSystem => Garviro.DependencyManager.FileSystem.fileSystem;

        static FileSystem()
        {
            // Installed once, so the compiler reads and writes through the overlay.
            Shim.FileSystem = fileSystem;
        }

        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public class ExtendedFileSystem : Shim.IFileSystem
        {
            internal readonly Shim.IFileSystem disk = new Shim.DefaultFileSystem();
            internal readonly ConcurrentDictionary<string, Tuple<byte[], DateTime>> memoryFiles = new ConcurrentDictionary<string, Tuple<byte[], DateTime>>(StringComparer.OrdinalIgnoreCase);

            public void WriteAllBytesShim(string fileName, byte[] bytes)
            {
                memoryFiles[fileName] = new Tuple<byte[], DateTime>(bytes, DateTime.Now);
            }

            public void AddMemoryFile(string fileName, byte[] bytes)
            {
                WriteAllBytesShim(fileName, bytes);
            }

            internal bool inMemory(string fileName) => fileName != null && memoryFiles.ContainsKey(fileName);

            /// <summary>
            /// "C:\Shell.fs" is rooted where the code was written; kept so here as well, so the
            /// compiler does not put the current folder in front of it.
            /// </summary>
            internal static bool isDrivePath(string path) => path != null && path.Length > 2 && path[1] == ':' && (path[2] == '\\' || path[2] == '/');

            public byte[] ReadAllBytesShim(string fileName) => inMemory(fileName) ? memoryFiles[fileName].Item1 : disk.ReadAllBytesShim(fileName);
            public Stream FileStreamReadShim(string fileName) => inMemory(fileName) ? new MemoryStream(memoryFiles[fileName].Item1, false) : disk.FileStreamReadShim(fileName);
            public Stream FileStreamCreateShim(string fileName) => new EMemoryStream { f = FSharpFunc<byte[], Unit>.FromConverter(bytes => { WriteAllBytesShim(fileName, bytes); return null; }) };
            public Stream FileStreamWriteExistingShim(string fileName) => FileStreamCreateShim(fileName);
            public string GetFullPathShim(string fileName) => inMemory(fileName) || isDrivePath(fileName) ? fileName : disk.GetFullPathShim(fileName);
            public bool IsPathRootedShim(string path) => isDrivePath(path) || disk.IsPathRootedShim(path);
            public bool IsInvalidPathShim(string filename) => !isDrivePath(filename) && disk.IsInvalidPathShim(filename);
            public string GetTempPathShim() => disk.GetTempPathShim();
            public DateTime GetLastWriteTimeShim(string fileName) => inMemory(fileName) ? memoryFiles[fileName].Item2 : disk.GetLastWriteTimeShim(fileName);
            public bool SafeExists(string fileName) => inMemory(fileName) || disk.SafeExists(fileName);

            public void FileDelete(string fileName)
            {
                Tuple<byte[], DateTime> removed;
                if (!memoryFiles.TryRemove(fileName, out removed))
                    disk.FileDelete(fileName);
            }

            public Assembly AssemblyLoadFrom(string fileName) => inMemory(fileName) ? Assembly.Load(memoryFiles[fileName].Item1) : disk.AssemblyLoadFrom(fileName);
            public Assembly AssemblyLoad(AssemblyName assemblyName) => disk.AssemblyLoad(assemblyName);
        }

        /// <summary>
        /// The active pattern (|Prefix|_|): "nuget:Name" with the prefix "nuget" gives Some "Name".
        /// </summary>
        [Serializable]
        public class PrefixPattern : FSharpFunc<string, FSharpOption<string>>
        {
            public string prefix;

            internal PrefixPattern(string prefix) => this.prefix = prefix;

            public override FSharpOption<string> Invoke(string text) =>
                text != null && text.StartsWith(prefix + ":", StringComparison.OrdinalIgnoreCase) ? FSharpOption<string>.Some(text.Substring(prefix.Length + 1)) : null;
        }
    }
}
