/*
 * Runs a named-pipe server that receives lines of text from other processes and passes each batch
 * to a callback. It also provides a mailbox-backed stack for handing values to asynchronous
 * waiters. listenForArgs starts a background loop that waits for a client, collects lines through
 * ReadArgs until the client disconnects, then disconnects and invokes processArgs before waiting
 * again. AsyncStack keeps its state only in Loop's parameters. Enqueue and DequeueAsync just post
 * to agent, so they depend on agent having been started with Body.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Garviro.Utilities
{
    public static class SingleInstance
    {
        public class AsyncStack<T>
        {
            /// <summary>
            /// Choice1Of2 carries a pushed value; Choice2Of2 carries the reply callback of a
            /// pending DequeueAsync.
            /// </summary>
            internal FSharpMailboxProcessor<FSharpChoice<T, FSharpFunc<T, Unit>>> agent;

            //Add an element to the top of the stack.
            public void Enqueue(T x)
            {
                agent.Post(FSharpChoice<T, FSharpFunc<T, Unit>>.NewChoice1Of2(x));
            }

            //Gets and removes an element from the stack. Waits until there is an element to dequeue.
            public FSharpAsync<T> DequeueAsync()
            {
                // The reply channel is wrapped in a callback that Loop invokes once an item is
                // paired with it. The returned async completes only then, and the null timeout
                // leaves it waiting indefinitely.
                return agent.PostAndAsyncReply(
                    FuncConvert.ToFSharpFunc<FSharpAsyncReplyChannel<T>, FSharpChoice<T, FSharpFunc<T, Unit>>>(rc =>
                        FSharpChoice<T, FSharpFunc<T, Unit>>.NewChoice2Of2(
                            FuncConvert.ToFSharpFunc<T, Unit>(x =>
                            {
                                rc.Reply(x);
                                // null is the Unit value when seen from C#.
                                return null;
                            }))),
                    null);
            }

            /// <summary>
            /// Starts the agent loop with no waiters and no items.
            /// </summary>
            internal static FSharpAsync<Unit> Body(FSharpMailboxProcessor<FSharpChoice<T, FSharpFunc<T, Unit>>> inbox)
            {
                return Loop(inbox, FSharpList<FSharpFunc<T, Unit>>.Empty, FSharpList<T>.Empty);
            }

            private static FSharpAsync<Unit> Loop(
                FSharpMailboxProcessor<FSharpChoice<T, FSharpFunc<T, Unit>>> inbox,
                FSharpList<FSharpFunc<T, Unit>> fs,
                FSharpList<T> acc)
            {
                var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
                return builder.Delay(FuncConvert.ToFSharpFunc<Unit, FSharpAsync<Unit>>(unitVar =>
                {
                    var waiting = fs;
                    var items = acc;
                    // Both lists grow by Cons, so their heads are the newest entries, which gives
                    // stack order. Example: pushes 1 then 2 with no waiters leave items [2;1], and
                    // a later dequeue receives 2. Pairing stops when either list runs out, and
                    // whatever remains is carried into the next Loop call.
                    while (!waiting.IsEmpty && !items.IsEmpty)
                    {
                        waiting.Head.Invoke(items.Head);
                        waiting = waiting.Tail;
                        items = items.Tail;
                    }

                    // A message is only paired at the start of the following iteration, after the
                    // recursive Loop call.
                    return builder.Bind(inbox.Receive(null),
                        FuncConvert.ToFSharpFunc<FSharpChoice<T, FSharpFunc<T, Unit>>, FSharpAsync<Unit>>(msg =>
                        {
                            var pushed = msg as FSharpChoice<T, FSharpFunc<T, Unit>>.Choice1Of2;
                            if (pushed != null)
                            {
                                return builder.ReturnFrom(Loop(inbox, waiting, FSharpList<T>.Cons(pushed.Item, items)));
                            }
                            // With a two-case choice, any message that is not Choice1Of2 must be
                            // Choice2Of2.
                            var requested = (FSharpChoice<T, FSharpFunc<T, Unit>>.Choice2Of2)msg;
                            return builder.ReturnFrom(Loop(inbox, FSharpList<FSharpFunc<T, Unit>>.Cons(requested.Item, waiting), items));
                        }));
                }));
            }
        }

        public static void listenForArgs(string processId, FSharpFunc<string[], Unit> processArgs)
        {
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            var op = builder.Delay(FuncConvert.ToFSharpFunc<Unit, FSharpAsync<Unit>>(_arg1 =>
            {
                // The current user is allowed read/write, and the network SID is denied full
                // control, which rejects clients connecting over the network.
                var pipeSec = new PipeSecurity();
                var sid = WindowsIdentity.GetCurrent().User;
                var pipeRule = new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow);
                var networkSid = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
                var networkRule = new PipeAccessRule(networkSid, PipeAccessRights.FullControl, AccessControlType.Deny);

                pipeSec.AddAccessRule(pipeRule);
                pipeSec.AddAccessRule(networkRule);

                // The pipe is named by processId, allows one server instance, and uses 256-byte in
                // and out buffers.
                return builder.Using(new NamedPipeServerStream(
                            processId,
                            PipeDirection.InOut,
                            1,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous,
                            256,
                            256,
                            pipeSec),
                    FuncConvert.ToFSharpFunc<NamedPipeServerStream, FSharpAsync<Unit>>(server =>
                        builder.Using(new StreamReader(server),
                            FuncConvert.ToFSharpFunc<StreamReader, FSharpAsync<Unit>>(reader =>
                                builder.While(
                                    FuncConvert.ToFSharpFunc<Unit, bool>(guard => true),
                                    builder.Delay(FuncConvert.ToFSharpFunc<Unit, FSharpAsync<Unit>>(unitVar =>
                                        builder.Bind(Server.awaitConnectionAsync(server),
                                            FuncConvert.ToFSharpFunc<Unit, FSharpAsync<Unit>>(_arg3 =>
                                                builder.Bind(ReadArgs(server, reader, FSharpList<string>.Empty),
                                                    FuncConvert.ToFSharpFunc<string[], FSharpAsync<Unit>>(args =>
                                                    {
                                                        // Disconnecting before the callback runs lets the
                                                        // loop return to awaitConnectionAsync for the next
                                                        // client.
                                                        server.Disconnect();
                                                        processArgs.Invoke(args);
                                                        return builder.Zero();
                                                    })))))))))));
            }));
            // Runs on the thread pool and returns immediately, with no cancellation token.
            FSharpAsync.Start(op, null);
        }

        private static FSharpAsync<string[]> ReadArgs(NamedPipeServerStream server, StreamReader reader, FSharpList<string> acc)
        {
            var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
            return builder.Delay(FuncConvert.ToFSharpFunc<Unit, FSharpAsync<string[]>>(unitVar =>
            {
                // Reading ends only when the client has disconnected. A null line is skipped, and
                // IsConnected is checked again on the next call.
                if (!server.IsConnected)
                {
                    // Cons prepends each line, so the list is reversed: lines "a" then "b" give
                    // acc [b;a] and the result ["a","b"].
                    return builder.Return(ListModule.ToArray(ListModule.Reverse(acc)));
                }
                var line = reader.ReadLine();

                return string.Equals(line, null)
                    ? builder.ReturnFrom(ReadArgs(server, reader, acc))
                    : builder.ReturnFrom(ReadArgs(server, reader, FSharpList<string>.Cons(line, acc)));
            }));
        }

        public static class Server
        {
            public static FSharpAsync<Unit> awaitConnectionAsync(NamedPipeServerStream server)
            {
                // Adapts the Begin/End wait-for-connection pair into an F# async, with no cancel
                // action.
                return FSharpAsync.FromBeginEnd<Unit>(
                    FuncConvert.ToFSharpFunc<Tuple<AsyncCallback, object>, IAsyncResult>(tupledArg =>
                        server.BeginWaitForConnection(tupledArg.Item1, tupledArg.Item2)),
                    FuncConvert.ToFSharpFunc<IAsyncResult, Unit>(result =>
                    {
                        server.EndWaitForConnection(result);
                        return null;
                    }),
                    null);
            }
        }
    }
}
