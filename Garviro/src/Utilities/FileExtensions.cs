/*
 * Wraps file-system calls for F# callers. The Try helpers turn a missing file or a failed
 * directory search into None, which is a null FSharpOption. The Open…Async helpers turn a blocking
 * open into an FSharpAsync: each stores its arguments in a small closure object and passes it to
 * UnblockViaNewThread. That method builds a three-step chain: SwitchToNewThreadStep moves to a new
 * thread, RunOnNewThread invokes the closure there and then moves back to the thread pool, and
 * ReturnResult yields the value. TmpPath and TmpDir each hold one path, compare and hash by it,
 * and on Dispose delete that file or the whole directory tree.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using System.Collections.Generic;
namespace Garviro.Utilities
{
    [AutoOpen]
    public static partial class FileExtensions
    {
        /// <summary>
        /// Returns None when the file does not exist. If the file exists but cannot be read, the
        /// exception from File.ReadAllText reaches the caller instead of becoming None.
        /// </summary>
        public static FSharpOption<string> TryReadAllText(string path)
        {
            return File.Exists(path) ? FSharpOption<string>.Some(File.ReadAllText(path)) : null;
        }
        /// <summary>
        /// Follows the same rule as TryReadAllText, but returns the raw bytes.
        /// </summary>
        public static FSharpOption<byte[]> TryReadAllBytes(string path)
        {
            return File.Exists(path) ? FSharpOption<byte[]>.Some(File.ReadAllBytes(path)) : null;
        }
        /// <summary>
        /// ext is passed as the search pattern, so the caller supplies a pattern such as "*.txt"
        /// rather than a bare extension.
        /// </summary>
        public static FSharpOption<string[]> TryGetFiles(string path, string ext, SearchOption options)
        {
            try
            {
                return FSharpOption<string[]>.Some(Directory.GetFiles(path, ext, options));
            }
            catch (Exception)
            {
                // Every failure becomes None, so the caller cannot tell which one happened. This
                // includes a missing directory, an invalid pattern and denied access.
                return null;
            }
        }
        /// <summary>
        /// Keeps a blocking call off thread-pool threads. f runs on a thread of its own, and the
        /// result is delivered after switching back to the pool, so the caller's workflow continues
        /// on the pool rather than on that dedicated thread. An exception thrown by f surfaces as a
        /// failure of the async.
        /// </summary>
        public static FSharpAsync<T> UnblockViaNewThread<T>(FSharpFunc<Unit, T> f)
        {
            var builder = Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder;
            // Delay defers the whole chain, so a new thread is started each time the returned
            // async is run, not when this method is called. Running the same async twice performs
            // the work twice.
            return builder.Delay<T>(new SwitchToNewThreadStep<T>(f, builder));
        }
        /// <summary>
        /// Last step of the chain. It wraps the result that was already computed in Return, once
        /// the continuation is back on the thread pool.
        /// </summary>
        [Serializable]
        internal class ReturnResult<T> : FSharpFunc<Unit, FSharpAsync<T>>
        {
            public FSharpAsyncBuilder builder;
            public T res;
            internal ReturnResult(FSharpAsyncBuilder b, T res)
            {
                builder = b;
                this.res = res;
            }
            public override FSharpAsync<T> Invoke(Unit _arg2)
            {
                return builder.Return<T>(res);
            }
        }
        /// <summary>
        /// Middle step of the chain. It runs on the new thread started by SwitchToNewThreadStep.
        /// </summary>
        [Serializable]
        internal class RunOnNewThread<T> : FSharpFunc<Unit, FSharpAsync<T>>
        {
            public FSharpFunc<Unit, T> f;
            public FSharpAsyncBuilder builder;
            internal RunOnNewThread(FSharpFunc<Unit, T> f, FSharpAsyncBuilder b)
            {
                this.f = f;
                builder = b;
            }
            public override FSharpAsync<T> Invoke(Unit _arg1)
            {
                // The blocking work happens here, before the switch back, so it occupies the
                // dedicated thread and not a pool thread.
                var res = f.Invoke(null);
                // Returns to the thread pool so that the rest of the caller's workflow does not
                // keep the dedicated thread busy.
                return builder.Bind<Unit, T>(Microsoft.FSharp.Control.FSharpAsync.SwitchToThreadPool(), new ReturnResult<T>(builder, res));
            }
        }
        /// <summary>
        /// First step of the chain, built by UnblockViaNewThread and invoked by Delay when the
        /// async starts. It binds the switch to a new thread to RunOnNewThread.
        /// </summary>
        [Serializable]
        internal class SwitchToNewThreadStep<T> : FSharpFunc<Unit, FSharpAsync<T>>
        {
            public FSharpFunc<Unit, T> f;
            public FSharpAsyncBuilder builder;
            internal SwitchToNewThreadStep(FSharpFunc<Unit, T> f, FSharpAsyncBuilder b)
            {
                this.f = f;
                builder = b;
            }
            public override FSharpAsync<T> Invoke(Unit unitVar)
            {
                return builder.Bind<Unit, T>(Microsoft.FSharp.Control.FSharpAsync.SwitchToNewThread(), new RunOnNewThread<T>(f, builder));
            }
        }
        /// <summary>
        /// Creates a new, empty directory under the system temp folder and returns it wrapped in a
        /// TmpDir. Disposing the TmpDir deletes the directory and everything in it.
        /// </summary>
        public static TmpDir CreateTmpDir()
        {
            var text = Path.GetTempPath();
            // The "N" format gives 32 hex digits with no hyphens, so the result has the form
            // <temp>\<32 hex digits>/ with a trailing slash. GetTempPath already ends in a
            // separator, so none is added before the GUID.
            string path2 = text + Guid.NewGuid().ToString("N") + "/";
            Directory.CreateDirectory(path2);
            return new TmpDir(path2);
        }
        /// <summary>
        /// The StreamReader is constructed on the dedicated thread. The caller owns it and must
        /// dispose it.
        /// </summary>
        public static FSharpAsync<StreamReader> OpenStreamReaderAsync(string path)
        {
            return UnblockViaNewThread(new OpenReaderFunc(path));
        }
        [Serializable]
        internal partial class OpenReaderFunc : FSharpFunc<Unit, StreamReader>
        {
            public string path;
            internal OpenReaderFunc(string path)
            {
                this.path = path;
            }
            /// <summary>
            /// Uses the StreamReader defaults: it detects the encoding from a byte order mark and
            /// otherwise reads as UTF-8.
            /// </summary>
            public override StreamReader Invoke(Unit unitVar0)
            {
                return new StreamReader(path);
            }
        }
        /// <summary>
        /// new StreamWriter(path) creates the file, or truncates and overwrites an existing one.
        /// </summary>
        public static FSharpAsync<StreamWriter> OpenStreamWriterAsync(string path)
        {
            return UnblockViaNewThread(new OpenWriterFunc(path));
        }
        [Serializable]
        internal partial class OpenWriterFunc : FSharpFunc<Unit, StreamWriter>
        {
            public string path;
            internal OpenWriterFunc(string path)
            {
                this.path = path;
            }
            public override StreamWriter Invoke(Unit unitVar0)
            {
                return new StreamWriter(path);
            }
        }
        /// <summary>
        /// Opens the file for reading only, through File.OpenRead, on the dedicated thread.
        /// </summary>
        public static FSharpAsync<FileStream> OpenFileStreamAsync(string path)
        {
            return UnblockViaNewThread(new OpenFileStreamFunc(path));
        }
        [Serializable]
        internal partial class OpenFileStreamFunc : FSharpFunc<Unit, FileStream>
        {
            public string path;
            internal OpenFileStreamFunc(string path)
            {
                this.path = path;
            }
            public override FileStream Invoke(Unit unitVar0)
            {
                return File.OpenRead(path);
            }
        }
        /// <summary>
        /// File.OpenWrite opens or creates the file without truncating it. If fewer bytes are
        /// written than the old content held, the old tail stays in place.
        /// </summary>
        public static FSharpAsync<FileStream> OpenWriteFileStreamAsync(string path)
        {
            return UnblockViaNewThread(new OpenWriteFileStreamFunc(path));
        }
        [Serializable]
        internal partial class OpenWriteFileStreamFunc : FSharpFunc<Unit, FileStream>
        {
            public string path;
            internal OpenWriteFileStreamFunc(string path)
            {
                this.path = path;
            }
            public override FileStream Invoke(Unit unitVar0)
            {
                return File.OpenWrite(path);
            }
        }
        /// <summary>
        /// Each omitted option falls back to a default. For example, OpenFileAsync(p,
        /// FileMode.Create) with every option left out opens p with ReadWrite access, no sharing, a
        /// 4096-byte buffer and FileOptions.None.
        /// </summary>
        public static FSharpAsync<FileStream> OpenFileAsync(string path, FileMode mode, [OptionalArgument] FSharpOption<FileAccess> access, [OptionalArgument] FSharpOption<FileShare> share, [OptionalArgument] FSharpOption<int> bufferSize, [OptionalArgument] FSharpOption<FileOptions> options)
        {
            FileAccess access2 = access != null ? access.Value : FileAccess.ReadWrite;
            FileShare share2 = share != null ? share.Value : FileShare.None;
            FileOptions options2 = options != null ? options.Value : FileOptions.None;
            int bufferSize2 = bufferSize != null ? bufferSize.Value : 4096;
            return UnblockViaNewThread(new OpenFileWithOptionsFunc(path, mode, access2, share2, options2, bufferSize2));
        }
        /// <summary>
        /// Closure that holds all six resolved values, so the FileStream constructor can run later
        /// on the dedicated thread.
        /// </summary>
        [Serializable]
        internal class OpenFileWithOptionsFunc : FSharpFunc<Unit, FileStream>
        {
            public string path;
            public FileMode mode;
            public FileAccess access;
            public FileShare share;
            public FileOptions options;
            public int bufferSize;
            internal OpenFileWithOptionsFunc(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options, int bufferSize)
            {
                this.path = path;
                this.mode = mode;
                this.access = access;
                this.share = share;
                this.options = options;
                this.bufferSize = bufferSize;
            }
            public override FileStream Invoke(Unit unitVar0)
            {
                return new FileStream(path, mode, access, share, bufferSize, options);
            }
        }

        /// <summary>
        /// Record that holds one file path. Ordering, equality and hashing use only that path, and
        /// Dispose deletes the file.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class TmpPath : IEquatable<TmpPath>, IStructuralEquatable, IComparable<TmpPath>, IComparable, IStructuralComparable, IDisposable
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal string pathValue;

            [CompilationMapping(SourceConstructFlags.Field, 0)]
            public string path
            {
                get
                {
                    return pathValue;
                }
            }
            public TmpPath(string path)
            {
                pathValue = path;
            }
            /// <summary>
            /// Uses an ordinal comparison, so it compares character codes and ignores culture: "B"
            /// sorts before "a". A null argument sorts below this instance.
            /// </summary>
            public int CompareTo(TmpPath obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        return string.CompareOrdinal(pathValue, obj.pathValue);
                    }
                    return 1;
                }
                if (obj != null)
                {
                    return -1;
                }
                return 0;
            }
            /// <summary>
            /// A non-null argument of another type makes the cast throw InvalidCastException. A
            /// null argument reaches the typed overload, which returns 1.
            /// </summary>
            public int CompareTo(object obj)
            {
                return CompareTo((TmpPath)obj);
            }
            /// <summary>
            /// comp is not used, so the result matches CompareTo(TmpPath).
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                TmpPath tmpPath = (TmpPath)obj;
                if (this != null)
                {
                    if (tmpPath != null)
                    {
                        return string.CompareOrdinal(pathValue, tmpPath.pathValue);
                    }
                    return 1;
                }
                if (tmpPath != null)
                {
                    return -1;
                }
                return 0;
            }
            /// <summary>
            /// comp is not used. The hash is a fixed constant plus the string's hash, or the
            /// constant alone when the path is null, so two records with equal paths always hash
            /// equally.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                if (this != null)
                {
                    return -1640531527 + ((pathValue != null) ? pathValue.GetHashCode() : 0);
                }
                return 0;
            }
            public sealed override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }
            /// <summary>
            /// comp is not used. Equality is ordinal string equality of the two paths, and a
            /// non-TmpPath argument gives false.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                if (this != null)
                {
                    var tmpPath = obj as TmpPath;
                    if (tmpPath != null)
                    {
                        return string.Equals(pathValue, tmpPath.pathValue);
                    }
                    return false;
                }
                return obj == null;
            }
            /// <summary>
            /// This is an explicit implementation, so it is reached through a using block or a cast
            /// to IDisposable. File.Delete does not throw when the file is already gone.
            /// </summary>
            void IDisposable.Dispose()
            {
                File.Delete(pathValue);
            }
            public bool Equals(TmpPath obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        return string.Equals(pathValue, obj.pathValue);
                    }
                    return false;
                }
                return obj == null;
            }
            /// <summary>
            /// Returns false for null and for any object that is not a TmpPath. Otherwise it defers
            /// to the typed Equals.
            /// </summary>
            public sealed override bool Equals(object obj)
            {
                var tmpPath = obj as TmpPath;
                if (tmpPath != null)
                {
                    return Equals(tmpPath);
                }
                return false;
            }
        }

        /// <summary>
        /// Has the same record shape and comparison rules as TmpPath, but Dispose removes a
        /// directory tree. CreateTmpDir is the shown way to obtain one.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class TmpDir : IEquatable<TmpDir>, IStructuralEquatable, IComparable<TmpDir>, IComparable, IStructuralComparable, IDisposable
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal string pathValue;

            [CompilationMapping(SourceConstructFlags.Field, 0)]
            public string path
            {
                get
                {
                    return pathValue;
                }
            }
            public TmpDir(string path)
            {
                pathValue = path;
            }
            public int CompareTo(TmpDir obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        return string.CompareOrdinal(pathValue, obj.pathValue);
                    }
                    return 1;
                }
                if (obj != null)
                {
                    return -1;
                }
                return 0;
            }
            public int CompareTo(object obj)
            {
                return CompareTo((TmpDir)obj);
            }
            public int CompareTo(object obj, IComparer comp)
            {
                TmpDir tmpDir = (TmpDir)obj;
                if (this != null)
                {
                    if (tmpDir != null)
                    {
                        return string.CompareOrdinal(pathValue, tmpDir.pathValue);
                    }
                    return 1;
                }
                if (tmpDir != null)
                {
                    return -1;
                }
                return 0;
            }
            public int GetHashCode(IEqualityComparer comp)
            {
                if (this != null)
                {
                    return -1640531527 + ((pathValue != null) ? pathValue.GetHashCode() : 0);
                }
                return 0;
            }
            public sealed override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }
            public bool Equals(object obj, IEqualityComparer comp)
            {
                if (this != null)
                {
                    var tmpDir = obj as TmpDir;
                    if (tmpDir != null)
                    {
                        return string.Equals(pathValue, tmpDir.pathValue);
                    }
                    return false;
                }
                return obj == null;
            }
            void IDisposable.Dispose()
            {
                // Passing true deletes every file and subfolder as well. Unlike File.Delete, this
                // throws DirectoryNotFoundException if the folder is already gone, so disposing
                // the same TmpDir twice throws on the second call.
                Directory.Delete(pathValue, true);
            }
            public bool Equals(TmpDir obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        return string.Equals(pathValue, obj.pathValue);
                    }
                    return false;
                }
                return obj == null;
            }
            public sealed override bool Equals(object obj)
            {
                // Returns false for null and for any object that is not a TmpDir. Otherwise it
                // defers to the typed Equals.
                var tmpDir = obj as TmpDir;
                if (tmpDir != null)
                {
                    return Equals(tmpDir);
                }
                return false;
            }
        }
    }
}
