/*
 * Lets callers hand work and pause or resume requests to one F# MailboxProcessor agent, with each
 * call posting a message and waiting for the agent's reply. SerialAsyncExecutorInstruction is the
 * message type, and the agent's loop, UtilityClosures.ExecutorLoop, is what reads those messages.
 * Each public operation comes in two forms: an Async version that returns an F# async to await,
 * and a Blocking version that holds the calling thread until the reply arrives.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Garviro.Utilities
{
    /// <summary>
    /// Message union for the agent, with one nested subclass per case. ExecuteAction carries an
    /// async with no result, while Pause and Resume carry only the reply channel through which the
    /// caller is answered.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [NoEquality]
    [NoComparison]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType | SourceConstructFlags.NonPublicRepresentation)]
    internal abstract class SerialAsyncExecutorInstruction
    {
        [Serializable]
        [SpecialName]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        internal class ExecuteAction : SerialAsyncExecutorInstruction
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharpAsync<Unit> item;

            [CompilationMapping(SourceConstructFlags.Field,
                0, 0)]
            [DebuggerNonUserCode]
            internal FSharpAsync<Unit> Item
            {
                [DebuggerNonUserCode] get { return this.item; }
            }

            [DebuggerNonUserCode]
            internal ExecuteAction(FSharpAsync<Unit> item)
            {
                this.item = item;
            }
        }

        [Serializable]
        [SpecialName]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        internal class Pause : SerialAsyncExecutorInstruction
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharpAsyncReplyChannel<Unit> item;

            [CompilationMapping(SourceConstructFlags.Field,
                1, 0)]
            [DebuggerNonUserCode]
            internal FSharpAsyncReplyChannel<Unit> Item
            {
                [DebuggerNonUserCode] get { return this.item; }
            }

            [DebuggerNonUserCode]
            internal Pause(FSharpAsyncReplyChannel<Unit> item)
            {
                this.item = item;
            }
        }

        [Serializable]
        [SpecialName]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        internal class Resume : SerialAsyncExecutorInstruction
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharpAsyncReplyChannel<Unit> item;

            [CompilationMapping(SourceConstructFlags.Field,
                2, 0)]
            [DebuggerNonUserCode]
            internal FSharpAsyncReplyChannel<Unit> Item
            {
                [DebuggerNonUserCode] get { return this.item; }
            }

            [DebuggerNonUserCode]
            internal Resume(FSharpAsyncReplyChannel<Unit> item)
            {
                this.item = item;
            }
        }

        [DebuggerNonUserCode]
        internal SerialAsyncExecutorInstruction()
        { }

        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        internal static SerialAsyncExecutorInstruction NewExecuteAction(
            FSharpAsync<Unit> item)
        {
            return new SerialAsyncExecutorInstruction.ExecuteAction(item);
        }

        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal bool IsExecuteAction
        {
            [DebuggerNonUserCode] get { return (this is ExecuteAction); }
        }

        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        internal static SerialAsyncExecutorInstruction NewPause(
            FSharpAsyncReplyChannel<Unit> item)
        {
            return new SerialAsyncExecutorInstruction.Pause(item);
        }

        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal bool IsPause
        {
            [DebuggerNonUserCode] get { return (this is Pause); }
        }

        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        internal static SerialAsyncExecutorInstruction NewResume(
            FSharpAsyncReplyChannel<Unit> item)
        {
            return new SerialAsyncExecutorInstruction.Resume(item);
        }

        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal bool IsResume
        {
            [DebuggerNonUserCode] get { return (this is Resume); }
        }

        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal int Tag
        {
            [DebuggerNonUserCode]
            get
            {
                // Maps the runtime subclass to the case numbers in the UnionCase attributes:
                // Resume is 2, Pause is 1, and anything else, that is ExecuteAction, is 0.
                return (((this is Resume) ? 2 :
                        ((this is Pause) ? 1 :
                        0)));
            }
        }

        [DebuggerNonUserCode]
        [SpecialName]
        internal object __DebugDisplay()
        {
            var format =
                new PrintfFormat<FSharpFunc<SerialAsyncExecutorInstruction, string>, Unit, string, string, string>("%+0.8A");
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<SerialAsyncExecutorInstruction, string>>(format).Invoke(this);
        }
    }

    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public partial class SerialAsyncExecutor
    {
        /// <summary>
        /// The single agent that every public method posts to. The constructor creates and starts
        /// it, so messages can be sent as soon as the object exists.
        /// </summary>
        internal FSharpMailboxProcessor<SerialAsyncExecutorInstruction> agent;

        public SerialAsyncExecutor()
        {
            // Starts the loop immediately. The null second argument is F#'s None for the optional
            // cancellation token, so the default token applies.
            this.agent = FSharpMailboxProcessor<SerialAsyncExecutorInstruction>.Start(new UtilityClosures.ExecutorLoop(), null);
        }

        public int Timeout { get; set; }

        /// <summary>
        /// Returns a message builder, not a message. PostAndAsyncReply calls it with the reply
        /// channel it creates, and the UtilityClosures.ExecuteAsyncInstruction closure turns
        /// asyncAction and that channel into an instruction.
        /// </summary>
        internal FSharpFunc<FSharpAsyncReplyChannel<a>, SerialAsyncExecutorInstruction> ExecuteAsyncMessage<a>(FSharpFunc<Unit, FSharpAsync<a>> asyncAction)
        {
            return new UtilityClosures.ExecuteAsyncInstruction<a>(asyncAction);
        }

        /// <summary>
        /// Same shape as ExecuteAsyncMessage but built from UtilityClosures.ExecuteInstruction;
        /// ExecuteBlocking is its caller.
        /// </summary>
        internal FSharpFunc<FSharpAsyncReplyChannel<a>, SerialAsyncExecutorInstruction> ExecuteBlockingMessage<a>(FSharpFunc<Unit, FSharpAsync<a>> asyncAction)
        {
            return new UtilityClosures.ExecuteInstruction<a>(asyncAction);
        }

        public FSharpAsync<Unit> PauseAsync()
        {
            // Lambda adapter: the mailbox supplies the reply channel, which becomes the payload of
            // the Pause message.
            FSharpFunc<FSharpAsyncReplyChannel<Unit>, SerialAsyncExecutorInstruction> Func = FSharpFunc<FSharpAsyncReplyChannel<Unit>, SerialAsyncExecutorInstruction>.FromConverter(
                        delegate(FSharpAsyncReplyChannel<Unit> r) { return SerialAsyncExecutorInstruction.NewPause(r); });
            // A null option is None, so no timeout is set and the reply is awaited without limit.
            FSharpOption<int> timeout = null;
            // The async is cold: the Pause message is posted only when the caller runs the
            // returned async, and it completes when the agent replies on the channel.
            return agent.PostAndAsyncReply<Unit>(Func, timeout);
        }

        public void PauseBlocking()
        {
            FSharpFunc<FSharpAsyncReplyChannel<Unit>, SerialAsyncExecutorInstruction> Func = FSharpFunc<FSharpAsyncReplyChannel<Unit>, SerialAsyncExecutorInstruction>.FromConverter(
                        delegate(FSharpAsyncReplyChannel<Unit> r) { return SerialAsyncExecutorInstruction.NewPause(r); });
            FSharpOption<int> timeout = null;
            // Blocks the calling thread until the agent replies to the Pause message.
            agent.PostAndReply<Unit>(Func, timeout);
        }

        public FSharpAsync<Unit> ResumeAsync()
        {
            // Mirrors PauseAsync, but with a Resume message.
            FSharpFunc<FSharpAsyncReplyChannel<Unit>, SerialAsyncExecutorInstruction> Func = FSharpFunc<FSharpAsyncReplyChannel<Unit>, SerialAsyncExecutorInstruction>.FromConverter(
                        delegate(FSharpAsyncReplyChannel<Unit> r) { return SerialAsyncExecutorInstruction.NewResume(r); });
            FSharpOption<int> timeout = null;
            return agent.PostAndAsyncReply<Unit>(Func, timeout);
        }

        public void ResumeBlocking()
        {
            FSharpFunc<FSharpAsyncReplyChannel<Unit>, SerialAsyncExecutorInstruction> Func = FSharpFunc<FSharpAsyncReplyChannel<Unit>, SerialAsyncExecutorInstruction>.FromConverter(
                        delegate(FSharpAsyncReplyChannel<Unit> r) { return SerialAsyncExecutorInstruction.NewResume(r); });
            FSharpOption<int> timeout = null;
            agent.PostAndReply<Unit>(Func, timeout);
        }

        public FSharpAsync<a> ExecuteAsync<a>(FSharpFunc<Unit, FSharpAsync<a>> asyncAction)
        {
            // The work arrives as a function returning an async, and this method only passes it on
            // inside the message builder.
            FSharpFunc<FSharpAsyncReplyChannel<a>, SerialAsyncExecutorInstruction> Func =
                ExecuteAsyncMessage<a>(asyncAction);
            FSharpOption<int> timeout = null;
            // The returned async yields the value of type a that the agent sends back on the reply
            // channel; as with PauseAsync, nothing is posted until it is run.
            return agent.PostAndAsyncReply<a>(Func, timeout);
        }

        public a ExecuteBlocking<a>(FSharpFunc<Unit, FSharpAsync<a>> asyncAction)
        {
            FSharpFunc<FSharpAsyncReplyChannel<a>, SerialAsyncExecutorInstruction> Func =
                ExecuteBlockingMessage<a>(asyncAction);
            FSharpOption<int> timeout = null;
            // Blocks until the agent replies and returns that reply directly. With no timeout, a
            // reply that never comes leaves the caller waiting indefinitely.
            return this.agent.PostAndReply<a>(Func, timeout);
        }
    }
}
