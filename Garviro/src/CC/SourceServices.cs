/*
 * Keeps a cache of compiler type-check results for one edited source text and answers completion,
 * tooltip, F1 keyword, go-to-declaration and overload queries from that cache. Setting the source,
 * file name, flags or check options bumps a version counter, queues a 1000 ms throttling period
 * and signals the document's wait handle. A background loop started by Connect wakes on that
 * signal, takes the shortest queued period and sleeps for it. It then waits again if the version
 * moved, or runs a type check if the cached result is older than the current version. Each check
 * goes through the document's own executor and then the shared static one, stores its results
 * tagged with the version it read, and raises the static completion event and the per-document
 * callback.
 */
namespace Garviro.CC
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Threading;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Control;
    using Microsoft.FSharp.Core;
    using Garviro.Utilities;
    using Fcs = Microsoft.FSharp.Compiler.SourceCodeServices;

    public static partial class SourceServices
    {
        /// <summary>
        /// One instance shared by every document; TypeCheck uses its project path when check
        /// options are set and its script path otherwise.
        /// </summary>
        public static SourceCodeServices srcCodeServices { get; } = new SourceCodeServices();

        /// <summary>
        /// Shared by all documents: each TypeCheck first goes through the document's subExecutor
        /// and then through this executor.
        /// </summary>
        public static SerialAsyncExecutor executor { get; } = new SerialAsyncExecutor { Timeout = Environment.ProcessorCount };

        /// Manages the async interactions with the typecheck and parsing of the source text.
        public class FSharpDocument
        {
            /// <summary>
            /// Runs after every completed type check, after the static event fires; the default
            /// does nothing, and being internal it can be replaced elsewhere in the assembly.
            /// </summary>
            internal FSharpFunc<FSharpDocument, Unit> onTypeCheckUpdated = FuncConvert.ToFSharpFunc((FSharpDocument document) => { });
            /// <summary>
            /// Static, so every document raises the same event and handlers tell documents apart by
            /// the argument they receive.
            /// </summary>
            internal static FSharpEvent<FSharpDocument> typeCheckCompleteEvent = new FSharpEvent<FSharpDocument>();
            /// <summary>
            /// One per document and auto-reset, so a Set wakes this document's own loop.
            /// </summary>
            internal AutoResetEvent typeCheckRequest = new AutoResetEvent(false);
            /// <summary>
            /// Per-document executor; TypeCheck wraps the shared executor call inside it.
            /// </summary>
            internal SerialAsyncExecutor subExecutor = new SerialAsyncExecutor();

            /// <summary>
            /// Delays in milliseconds: modified queues 1000 and a successful quick retry queues
            /// 300; aboutToTypeCheck drains them all and sleeps for the smallest.
            /// </summary>
            internal ConcurrentQueue<int> throttlingPeriods = new ConcurrentQueue<int>();
            internal string fileName = "";
            internal string source = "";
            /// <summary>
            /// Null until assigned; only used by the script path, when checkOptions is None.
            /// </summary>
            internal string[] flags;
            /// <summary>
            /// Incremented atomically by modified; checks tag their results with the value they
            /// read, so comparing the two tells whether the cache is stale.
            /// </summary>
            internal long version;
            /// <summary>
            /// None selects TypeCheckScript; Some selects TypeCheckProject.
            /// </summary>
            internal FSharpOption<Fcs.FSharpProjectOptions> checkOptions;

            /// <summary>
            /// Pairs the version read when the check started with its results. Readers copy this
            /// reference into a local once, so a check finishing meanwhile cannot mix two result
            /// sets.
            /// </summary>
            internal FSharpOption<Tuple<long, TTypeCheckResults>> typeCheckResults;

            public IDisposable Connect()
            {
                // Without Connect nothing consumes the queued periods or the request event, so
                // edits alone never start a check.
                return Garviro.Utilities.Async.StartDisposable(waitingForTypeCheckTrigger());
            }

            /// Provides events when the document's local type cache is updated.
            public static IEvent<FSharpHandler<FSharpDocument>, FSharpDocument> TypeCheckComplete
            {
                get { return typeCheckCompleteEvent.Publish; }
            }

            /// Gets or sets the compiler check options
            public FSharpOption<Fcs.FSharpProjectOptions> CheckOptions
            {
                get { return checkOptions; }
                set
                {
                    checkOptions = value;
                    // Every setter calls modified even when the new value equals the old one, so
                    // any assignment schedules a check.
                    modified();
                }
            }

            /// Gets or sets the file name.
            public string FileName
            {
                get { return fileName; }
                set
                {
                    fileName = value;
                    modified();
                }
            }

            /// Gets or sets the source text.
            public string Source
            {
                get { return source; }
                set
                {
                    source = value;
                    modified();
                }
            }

            /// Gets the source text as lines.
            public string[] Lines
            {
                // Splits on '\n' only, so CRLF text keeps a trailing '\r' on each line; an empty
                // source yields one empty line.
                get { return source.Split('\n'); }
            }

            /// Gets or sets the script compiler flags.
            public string[] Flags
            {
                get { return flags; }
                set
                {
                    flags = value;
                    modified();
                }
            }

            /// Gets the errors present in the source text.
            public TErrorInfo[] Errors
            {
                get
                {
                    var current = typeCheckResults;
                    if (current != null)
                    {
                        var result = current.Value.Item2;
                        // The errors come from the last completed check, which may predate the
                        // current source text.
                        return System.Array.ConvertAll(result.results.Errors, ErrorInfo.toTErrorInfo);
                    }
                    // Before any check has finished this is an empty array, not null.
                    return new TErrorInfo[0];
                }
            }

            public FSharpOption<Tuple<long, TTypeCheckResults>> TypeCheckResults
            {
                get { return typeCheckResults; }
            }

            /// Gets declarations for a given FSharpPosition, priorNames and residual.
            public FSharpAsync<FSharpOption<Declaration[]>> GetDeclarations(Tuple<int, int> p, string[] priorNames, string residual)
            {
                var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
                return builder.Delay(FuncConvert.ToFSharpFunc((Unit unit) =>
                {
                    var current = typeCheckResults;
                    // p.Item1 indexes the line array stored with the results. A line past its end,
                    // for example one added since the last check, gives None instead of an index
                    // error.
                    if (current != null && p.Item1 < current.Value.Item2.source.Length)
                    {
                        var results = current.Value.Item2;
                        // Passes the parse info, position, that line's text, prior names as an F#
                        // list, the residual, and a predicate that reports whether a range changed
                        // since the last check.
                        return builder.Bind(
                            results.results.GetDeclarations(
                                FSharpOption<Fcs.FSharpParseFileResults>.Some(results.info),
                                p.Item1, p.Item2,
                                results.source[p.Item1],
                                ListModule.OfArray(priorNames), residual,
                                FSharpOption<FSharpFunc<Tuple<object, Tuple<Tuple<int, int>, Tuple<int, int>>>, bool>>.Some(FuncConvert.ToFSharpFunc((Tuple<object, Tuple<Tuple<int, int>, Tuple<int, int>>> range) =>
                                {
                                    return SourceServices.hasChangedSinceLastTypeCheck(range);
                                }))),
                            FuncConvert.ToFSharpFunc((Fcs.FSharpDeclarationListInfo r) =>
                            {
                                // Each item becomes a Declaration whose description is a function,
                                // so the tooltip text is built only when a caller invokes it.
                                return builder.Return(FSharpOption<Declaration[]>.Some(
                                    r.Items.Select(i => new Declaration(
                                        i.Name,
                                        FuncConvert.ToFSharpFunc((Unit describe) => { return XmlDoc.getToolTip(i.DescriptionText); }),
                                        i.Glyph)).ToArray()));
                            }));
                    }
                    // A null option is None: no results yet, or the line is out of range.
                    return builder.Return<FSharpOption<Declaration[]>>(null);
                }));
            }

            /// Gets declarations for a given FSharpPosition, priorNames and residual.
            public FSharpAsync<FSharpOption<Declaration[]>> GetDeclarationsWithQuickRetry(Tuple<int, int> p, PositionalInfo positionalInfo)
            {
                var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
                return builder.Delay(FuncConvert.ToFSharpFunc((Unit unit) =>
                {
                    // A function rather than a value, so each call re-reads typeCheckResults and
                    // picks up what a fresh TypeCheck stored.
                    Func<FSharpAsync<FSharpOption<Declaration[]>>> getDecls = () => GetDeclarations(p, positionalInfo.PriorNames, positionalInfo.Residual);
                    Logging.debug(ExtraTopLevelOperators.PrintFormatToString(
                        new PrintfFormat<FSharpFunc<PositionalInfo, string>, Unit, string, string, PositionalInfo>("FSharpDocument.GetDeclarationsWithQuickRetry: %A")).Invoke(positionalInfo));
                    // An untyped expression (a dot after a closing bracket) cannot be completed
                    // from the old results, so a check always runs before asking.
                    if (positionalInfo.IsDotAfterCloseBrace)
                    {
                        return builder.Bind(TypeCheck(), FuncConvert.ToFSharpFunc((Unit r) => { return builder.ReturnFrom(getDecls()); }));
                    }
                    return builder.Bind(getDecls(), FuncConvert.ToFSharpFunc((FSharpOption<Declaration[]> r) =>
                    {
                        // None or an empty array forces a fresh check followed by a second query;
                        // Some(null) is treated as a result and returned as is.
                        if (r == null || (r.Value != null && r.Value.Length == 0))
                        {
                            return builder.Bind(TypeCheck(), FuncConvert.ToFSharpFunc((Unit rechecked) => { return builder.ReturnFrom(getDecls()); }));
                        }
                        // On success a 300 ms period is queued and the loop woken, so a refresh
                        // follows soon. If an edit had queued 1000, the smaller 300 wins.
                        throttlingPeriods.Enqueue(300);
                        typeCheckRequest.Set();
                        return builder.Return(r);
                    }));
                }));
            }

            /// Gets a F1 keyword for a given FSharpPosition, priorNames.
            public FSharpOption<FSharpOption<string>> GetF1Keyword(Tuple<int, int> p, string[] priorNames)
            {
                var current = typeCheckResults;
                // The outer None means no usable results; Some(None) means the compiler found no
                // keyword at that position.
                if (current != null && p.Item1 < current.Value.Item2.source.Length)
                {
                    var results = current.Value.Item2;
                    return FSharpOption<FSharpOption<string>>.Some(
                        results.results.GetF1Keyword(p.Item1, p.Item2, results.source[p.Item1], ListModule.OfArray(priorNames)));
                }
                return null;
            }

            /// Gets a tooltip for a given FSharpPosition, priorNames and token.
            public FSharpOption<string> GetDataTipText(Tuple<int, int> p, string[] priorNames)
            {
                var current = typeCheckResults;
                // Also needs at least one prior name; with none it returns None without asking the
                // compiler.
                if (current != null && p.Item1 < current.Value.Item2.source.Length && priorNames.Length > 0)
                {
                    var results = current.Value.Item2;
                    return FSharpOption<string>.Some(XmlDoc.getToolTip(
                        results.results.GetDataTipText(p.Item1, p.Item2, results.source[p.Item1], ListModule.OfArray(priorNames), SourceServices.identToken)));
                }
                return null;
            }

            /// Gets the position of the Declaration.
            public Fcs.FSharpFindDeclResult GetDeclarationLocation(Tuple<int, int> p, bool isDecl, string[] priorNames)
            {
                var current = typeCheckResults;
                if (current != null && p.Item1 < current.Value.Item2.source.Length)
                {
                    var results = current.Value.Item2;
                    // Compiler exceptions are logged and turned into the same DeclNotFound Unknown
                    // value that is returned when there are no results.
                    try
                    {
                        return results.results.GetDeclarationLocation(
                            p.Item1, p.Item2, results.source[p.Item1], ListModule.OfArray(priorNames), SourceServices.identToken, isDecl);
                    }
                    catch (Exception e)
                    {
                        Logging.debug("GetDeclarationLocation: Failed.\n " + e.ToString());
                        return Fcs.FSharpFindDeclResult.NewDeclNotFound(Fcs.FSharpFindDeclFailureReason.Unknown);
                    }
                }
                return Fcs.FSharpFindDeclResult.NewDeclNotFound(Fcs.FSharpFindDeclFailureReason.Unknown);
            }

            /// Gets all overloads for a given FSharpPosition, priorNames and token.
            public FSharpOption<CompilerParamInfo[]> GetMethods(Tuple<int, int> p, FSharpOption<string[]> priorNames)
            {
                var current = typeCheckResults;
                if (current != null && p.Item1 < current.Value.Item2.source.Length)
                {
                    var results = current.Value.Item2;
                    // The optional prior names are mapped to an F# list, and None passes through
                    // unchanged.
                    var method = results.results.GetMethods(
                        p.Item1, p.Item2,
                        results.source[p.Item1],
                        OptionModule.Map(FuncConvert.ToFSharpFunc((string[] names) => { return ListModule.OfArray(names); }), priorNames));
                    // Each overload becomes one CompilerParamInfo that shares the method name and
                    // carries its parameter count and display strings.
                    return FSharpOption<CompilerParamInfo[]>.Some(
                        method.Methods.Select(m => new CompilerParamInfo(
                            method.Name,
                            XmlDoc.getParamInfo(m.Description),
                            m.Type,
                            m.Parameters.Length,
                            m.Parameters.Select(parameter => parameter.Display).ToArray())).ToArray());
                }
                return null;
            }

            /// Typechecks a file and updates the document's local cache.
            public FSharpAsync<Unit> TypeCheck()
            {
                Logging.debug(string.Format("THREAD: {0} {1}", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Name));
                return subExecutor.ExecuteAsync(FuncConvert.ToFSharpFunc((Unit unit) =>
                {
                    return executor.ExecuteAsync(FuncConvert.ToFSharpFunc((Unit queued) =>
                    {
                        var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
                        return builder.Delay(FuncConvert.ToFSharpFunc((Unit started) =>
                        {
                            // The version is read before the source. modified runs only after a
                            // setter has stored its value, so the source used is at least as new
                            // as the tag. If an edit lands mid-check, the older tag leaves
                            // lastTypeCheckValid false and another check follows.
                            var snapshotVersion = version;
                            var options = checkOptions;
                            // The script path reads the FileName, Source and Flags properties,
                            // whose getters return the same fields.
                            var results = options != null
                                ? srcCodeServices.TypeCheckProject(fileName, source, options.Value)
                                : srcCodeServices.TypeCheckScript(FileName, Source, Flags);
                            // The whole tuple is replaced by a single reference assignment;
                            // readers see either the old pair or the new one.
                            typeCheckResults = FSharpOption<Tuple<long, TTypeCheckResults>>.Some(new Tuple<long, TTypeCheckResults>(snapshotVersion, results));
                            // The static event fires before the per-document callback.
                            typeCheckCompleteEvent.Trigger(this);
                            onTypeCheckUpdated.Invoke(this);
                            return builder.Zero();
                        }));
                    }));
                }));
            }

            /// True if the last type check was after the source documents final version.
            internal bool lastTypeCheckValid()
            {
                var current = typeCheckResults;
                if (current != null)
                {
                    // Valid when the stored tag is at least the current version. Tag 5 with
                    // version 5 gives true; one edit moves version to 6 and gives false.
                    return version <= current.Value.Item1;
                }
                // With no results yet this returns false, so the first pass always checks.
                return false;
            }

            internal bool wasModifiedSince(long snapshotVersion)
            {
                // Strictly less: an equal version means no edit since the snapshot.
                return snapshotVersion < version;
            }

            /// Waits for the throttling period, then type checks if the source has not changed since.
            internal FSharpAsync<Unit> aboutToTypeCheck(FSharpOption<int> urgencyPeriod)
            {
                var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
                return builder.Delay(FuncConvert.ToFSharpFunc((Unit unit) =>
                {
                    // Snapshot taken before sleeping, so edits made during the sleep are detected
                    // afterwards.
                    var snapshotVersion = version;
                    var throttlingPeriod = urgencyPeriod;
                    int period;
                    // Drains every queued period and keeps the minimum. Urgency 1000 with 1000 and
                    // 300 queued gives 300. With no urgency, the first dequeued value seeds the
                    // minimum.
                    while (throttlingPeriods.TryDequeue(out period))
                    {
                        if (throttlingPeriod != null)
                        {
                            throttlingPeriod = FSharpOption<int>.Some(throttlingPeriod.Value < period ? throttlingPeriod.Value : period);
                        }
                        else
                        {
                            throttlingPeriod = FSharpOption<int>.Some(period);
                        }
                    }

                    // Nothing queued and no urgency means no sleep and no check; this happens when
                    // the event was set but an earlier pass already drained the queue.
                    if (throttlingPeriod == null)
                    {
                        return builder.Zero();
                    }

                    var delay = throttlingPeriod.Value;
                    Logging.debug(string.Format("FSharpDocument: About to type check. Waiting {0}ms for any changes", delay));
                    return builder.Bind(FSharpAsync.Sleep(delay), FuncConvert.ToFSharpFunc((Unit slept) =>
                    {
                        // An edit during the sleep restarts the wait with the same period; the
                        // recursive call also drains periods that edit queued, so they can shorten
                        // the next wait.
                        if (wasModifiedSince(snapshotVersion))
                        {
                            Logging.debug("FSharpDocument: Source text changed. Delaying type check.");
                            return builder.ReturnFrom(aboutToTypeCheck(throttlingPeriod));
                        }
                        // Skips the check when the cache already covers the current version, for
                        // example after a quick retry ran TypeCheck itself.
                        if (!lastTypeCheckValid())
                        {
                            Logging.debug("FSharpDocument: Executing type check.");
                            return builder.Bind(TypeCheck(), FuncConvert.ToFSharpFunc((Unit done) => { return builder.Return<Unit>(null); }));
                        }
                        return builder.Zero();
                    }));
                }));
            }

            /// Causes type checking timeout process for the passed urgency period to occur.
            internal FSharpAsync<Unit> waitingForTypeCheckTrigger()
            {
                var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
                return builder.Delay(FuncConvert.ToFSharpFunc((Unit unit) =>
                {
                    // The first pass uses a 1000 ms urgency, so a connected document is checked
                    // about a second later even if no setter has run.
                    return builder.Bind(aboutToTypeCheck(FSharpOption<int>.Some(1000)), FuncConvert.ToFSharpFunc((Unit firstCheck) =>
                    {
                        // The condition is always true, so the loop has no exit of its own.
                        return builder.While(
                            FuncConvert.ToFSharpFunc((Unit condition) => { return true; }),
                            builder.Delay(FuncConvert.ToFSharpFunc((Unit step) =>
                            {
                                Logging.debug("FSharpDocument: Waiting for changes.");
                                // The wait has no timeout, so the loop sleeps until an edit or a
                                // quick retry sets the document's request event.
                                return builder.Bind(FSharpAsync.AwaitWaitHandle(typeCheckRequest, null), FuncConvert.ToFSharpFunc((bool signalled) =>
                                {
                                    // No urgency here: only periods queued since the last pass
                                    // decide the wait.
                                    return builder.Bind(aboutToTypeCheck(null), FuncConvert.ToFSharpFunc((Unit done) => { return builder.Return<Unit>(null); }));
                                }));
                            })));
                    }));
                }));
            }

            /// Indicates that the document has been modified. The document will be typechecked
            /// after a throttling timeout.
            internal void modified()
            {
                // Increment, then queue, then signal. When the loop wakes, this edit's period is
                // already queued. Several signals before a wake collapse into one, but the queue
                // keeps every period.
                Interlocked.Increment(ref version);
                throttlingPeriods.Enqueue(1000);
                typeCheckRequest.Set();
            }
        }
    }
}
