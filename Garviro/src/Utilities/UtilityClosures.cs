/*
 * Holds the shared helpers and the small function objects behind three pieces of the utilities:
 * byte queues that back an input stream and an output stream, a loop that pumps output bytes to a
 * handler, and a serial executor driven by a MailboxProcessor. Input reads wait, if the input
 * queue is empty, until the stream's stored callback is invoked, then take up to a requested count
 * of bytes under the queue's lock. Output reads wait on the stream's data event, sleep for a set
 * delay and then drain the whole queue. The executor switches between a running state, which
 * receives one instruction at a time and awaits each action before taking the next, and a paused
 * state, which holds arriving actions in a list and runs them in arrival order on resume. Each
 * object keeps the values it needs in fields, and the async builder's Bind, Delay, Combine, For
 * and While calls chain them, so control passes from one object to the next as each async step
 * finishes.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Garviro.Utilities
{
  internal static partial class UtilityClosures
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly Random random;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly Garviro.Utilities.Utilities.OptionBuilder option;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<Task, FSharpAsync<Unit>> awaitTask;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<IEnumerable<FSharpAsync<Unit>>, Unit> runAll;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<string, string> transformString;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static int initState;

    /// <summary>
    /// Runs once, before the first use of any static member, and fills the shared readonly fields
    /// so every caller gets the same instances.
    /// </summary>
    static UtilityClosures()
    {
      UtilityClosures.random = new Random();
      UtilityClosures.option = new Garviro.Utilities.Utilities.OptionBuilder();
      // The awaitTask helper: task to bool task, then to an async bool, then the bool is dropped,
      // giving an async unit (the same value as Async.AwaitNonGenericTask).
      UtilityClosures.awaitTask = Garviro.Utilities.Async.AwaitNonGenericTask;
      // runAll takes a sequence of unit asyncs and hands them to startInParallel.
      UtilityClosures.runAll = Garviro.Utilities.Async.startInParallel;
    }

    /// <summary>
    /// Passed to FSharpAsync.FromContinuations, so it is called with the success, error and
    /// cancellation continuations when a read has to wait for input.
    /// </summary>
    [Serializable]
    internal class RegisterCallback : FSharpFunc<Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>, Unit>
    {
      public QueueInputStream stream;

      internal RegisterCallback(QueueInputStream stream) => this.stream = stream;

      public override Unit Invoke(Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>> tupledArg)
      {
        // Only the success continuation is kept. The awaiting async finishes when some other code
        // invokes stream.callback with unit, and a later registration replaces the stored one.
        FSharpFunc<Unit, Unit> f = tupledArg.Item1;
        this.stream.callback = FSharpOption<FSharpFunc<Unit, Unit>>.Some(f);
        return null;
      }
    }

    /// <summary>
    /// Continuation bound after the input wait. It completes with unit so that Combine can go on to
    /// the delayed read.
    /// </summary>
    [Serializable]
    internal class ReturnUnitAfterWait : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public FSharpAsyncBuilder builder;

      internal ReturnUnitAfterWait(FSharpAsyncBuilder a) => this.builder = a;

      public override FSharpAsync<Unit> Invoke(Unit _arg1) => this.builder.Return<Unit>(null);
    }

    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed partial class DequeueInputSequence : GeneratedSequenceBase<byte>
    {
      public QueueInputStream stream;
      /// <summary>
      /// Upper bound on the bytes taken by one enumeration. The actual number is the smaller of
      /// this and the queue size at the first step.
      /// </summary>
      public int count;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int index;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IEnumerator<int> enumerator;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public byte current;

      internal DequeueInputSequence(QueueInputStream stream, int count, int index, IEnumerator<int> enumerator, int pc, byte current)
      {
        this.stream = stream;
        this.count = count;
        this.index = index;
        this.enumerator = enumerator;
        this.pc = pc;
        this.current = current;
      }

      /// <summary>
      /// Produces one byte per call: it sets current and returns 1 while bytes remain, and returns
      /// 0 at the end. The next argument is never assigned.
      /// </summary>
      public override int GenerateNext(ref IEnumerable<byte> next)
      {
        // Once finished, every later call reports the end again and clears current.
        if (this.pc == 3)
        {
          this.current = 0;
          return 0;
        }
        bool iterating = true;
        // Resuming after a produced byte, so the range enumerator is advanced again below.
        if (this.pc == 2)
        {
          this.index = 0;
        }
        else if (this.pc == 1)
        {
          iterating = false;
        }
        else
        {
          // First call: the number of steps is fixed here from the queue size at this moment and
          // the requested count.
          int available = this.stream.dataQueue.Count;
          int wanted = this.count;
          // The range is inclusive. With 5 bytes queued and count 3 it is 0..2, so three bytes are
          // taken. With 2 queued and count 3 it is 0..1. With an empty queue or count 0 it is
          // 0..-1, which yields nothing and ends the sequence on the first MoveNext.
          this.enumerator = Operators.OperatorIntrinsics.RangeInt32(0, 1, (available < wanted ? available : wanted) - 1).GetEnumerator();
          this.pc = 1;
        }
        if (iterating && this.enumerator.MoveNext())
        {
          this.index = this.enumerator.Current;
          this.pc = 2;
          // The range value stored in index does not pick the byte. Each step removes the head of
          // the queue, so bytes come out in the order they were enqueued.
          this.current = this.stream.dataQueue.Dequeue();
          return 1;
        }
        // End reached: the range enumerator is disposed and dropped so that Close has nothing left
        // to release.
        this.pc = 3;
        LanguagePrimitives.IntrinsicFunctions.Dispose<IEnumerator<int>>(this.enumerator);
        this.enumerator = null;
        this.current = 0;
        return 0;
      }

      /// <summary>
      /// Called when enumeration stops early or ends. It loops until pc is 3 and disposes the range
      /// enumerator only if iteration had begun.
      /// </summary>
      public override void Close()
      {
        Exception error = null;
        while (this.pc != 3)
        {
          try
          {
            if (this.pc != 0)
            {
              // pc is set to 3 before Dispose, so an exception from Dispose still lets the loop
              // end.
              this.pc = 3;
              LanguagePrimitives.IntrinsicFunctions.Dispose<IEnumerator<int>>(this.enumerator);
            }
            this.pc = 3;
            this.current = 0;
          }
          catch (Exception ex)
          {
            // The exception is kept and rethrown after the loop, once the state is final.
            error = ex;
          }
        }
        if (error != null)
          throw error;
      }

      /// <summary>
      /// True only between the first step and the end, which is the only span in which an
      /// enumerator exists to dispose.
      /// </summary>
      public override bool CheckClose => this.pc != 0 && this.pc != 3;

      [DebuggerNonUserCode]
      public override byte LastGenerated => this.current;

      /// <summary>
      /// Each new enumeration starts at pc 0 with the same stream and count, so the queue size is
      /// read again at that enumeration's first step, not when the object was built.
      /// </summary>
      [DebuggerNonUserCode]
      public override IEnumerator<byte> GetFreshEnumerator() => new UtilityClosures.DequeueInputSequence(this.stream, this.count, 0, null, 0, 0);
    }

    /// <summary>
    /// Turns the dequeuing sequence into an array. ReadInputAfterWait runs it while holding the
    /// lock on the queue.
    /// </summary>
    [Serializable]
    internal class ReadInputBytes : FSharpFunc<Unit, byte[]>
    {
      public QueueInputStream stream;
      public int count;

      /// <summary>
      /// ToArray runs the sequence to the end, so the array length is min(queue size, count). For
      /// example, 4 bytes queued with count 10 gives a 4-byte array.
      /// </summary>
      public override byte[] Invoke(Unit _arg3) => SeqModule.ToArray<byte>(new UtilityClosures.DequeueInputSequence(this.stream, this.count, 0, null, 0, 0));
    }

    /// <summary>
    /// Builds the async for a read of up to count bytes from the input queue.
    /// </summary>
    [Serializable]
    internal class ReadInputAsync : FSharpFunc<Unit, FSharpAsync<byte[]>>
    {
      public QueueInputStream stream;
      public int count;
      public FSharpAsyncBuilder builder;

      internal ReadInputAsync(QueueInputStream stream, int count, FSharpAsyncBuilder builder)
      {
        this.stream = stream;
        this.count = count;
        this.builder = builder;
      }

      /// <summary>
      /// If the queue is empty at invocation, it binds a FromContinuations async that completes
      /// only when stream.callback is called, otherwise Zero lets it continue at once. In both
      /// cases the delayed ReadInputAfterWait then reads, and Delay makes that read happen after
      /// the wait rather than when this expression is built. The result may be shorter than count,
      /// for example 2 bytes for a count of 10.
      /// </summary>
      public override FSharpAsync<byte[]> Invoke(Unit unitVar) => this.builder.Combine<byte[]>(this.stream.dataQueue.Count == 0 ? this.builder.Bind<Unit, Unit>(FSharpAsync.FromContinuations<Unit>(new UtilityClosures.RegisterCallback(this.stream)), new UtilityClosures.ReturnUnitAfterWait(this.builder)) : this.builder.Zero(), this.builder.Delay<byte[]>(new UtilityClosures.ReadInputAfterWait(this.stream, this.count, this.builder)));
    }

    [Serializable]
    internal class EnqueueString : FSharpFunc<Unit, Unit>
    {
      public QueueInputStream stream;
      public string text;

      public override Unit Invoke(Unit unitVar0)
      {
        // Encoded as UTF-8, so one character may add several bytes: "hé" enqueues three bytes,
        // because é takes two.
        byte[] bytes = Encoding.UTF8.GetBytes(this.text);
        for (int index = 0; index < bytes.Length; ++index)
          this.stream.dataQueue.Enqueue(bytes[index]);
        return null;
      }
    }

    /// <summary>
    /// Appends a slice of a byte array to the output queue.
    /// </summary>
    [Serializable]
    internal class EnqueueBufferRange : FSharpFunc<Unit, Unit>
    {
      public QueueOutputStream stream;
      public int offset;
      public byte[] buffer;
      public int stop;

      public override Unit Invoke(Unit unitVar0)
      {
        // stop is exclusive: offset 2 and stop 5 enqueue buffer[2], buffer[3] and buffer[4]. If
        // stop is not past offset, nothing is added. Indices outside the array throw from the
        // array access.
        for (int index = this.offset; index <= this.stop - 1; ++index)
          this.stream.dataQueue.Enqueue(this.buffer[index]);
        return null;
      }
    }

    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed partial class DequeueOutputSequence : GeneratedSequenceBase<byte>
    {
      /// <summary>
      /// Follows the same position protocol as DequeueInputSequence but has no count limit. The
      /// first step fixes the number of steps at the queue's Count at that moment, so it drains
      /// everything present then, and bytes added later stay for the next read.
      /// </summary>
      public QueueOutputStream stream;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int index;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public IEnumerator<int> enumerator;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int pc;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public byte current;

      internal DequeueOutputSequence(QueueOutputStream stream, int index, IEnumerator<int> enumerator, int pc, byte current)
      {
        this.stream = stream;
        this.index = index;
        this.enumerator = enumerator;
        this.pc = pc;
        this.current = current;
      }

      public override int GenerateNext(ref IEnumerable<byte> next)
      {
        if (this.pc == 3)
        {
          this.current = 0;
          return 0;
        }
        bool iterating = true;
        if (this.pc == 2)
        {
          this.index = 0;
        }
        else if (this.pc == 1)
        {
          iterating = false;
        }
        else
        {
          // With an empty queue the range is 0..-1, which yields no bytes.
          this.enumerator = Operators.OperatorIntrinsics.RangeInt32(0, 1, this.stream.dataQueue.Count - 1).GetEnumerator();
          this.pc = 1;
        }
        if (iterating && this.enumerator.MoveNext())
        {
          this.index = this.enumerator.Current;
          this.pc = 2;
          this.current = this.stream.dataQueue.Dequeue();
          return 1;
        }
        this.pc = 3;
        LanguagePrimitives.IntrinsicFunctions.Dispose<IEnumerator<int>>(this.enumerator);
        this.enumerator = null;
        this.current = 0;
        return 0;
      }

      public override void Close()
      {
        Exception error = null;
        while (this.pc != 3)
        {
          try
          {
            if (this.pc != 0)
            {
              this.pc = 3;
              LanguagePrimitives.IntrinsicFunctions.Dispose<IEnumerator<int>>(this.enumerator);
            }
            this.pc = 3;
            this.current = 0;
          }
          catch (Exception ex)
          {
            error = ex;
          }
        }
        if (error != null)
          throw error;
      }

      public override bool CheckClose => this.pc != 0 && this.pc != 3;

      [DebuggerNonUserCode]
      public override byte LastGenerated => this.current;

      [DebuggerNonUserCode]
      public override IEnumerator<byte> GetFreshEnumerator() => new UtilityClosures.DequeueOutputSequence(this.stream, 0, null, 0, 0);
    }

    /// <summary>
    /// Drains the output queue into an array.
    /// </summary>
    [Serializable]
    internal class ReadOutputBytes : FSharpFunc<Unit, byte[]>
    {
      public QueueOutputStream stream;

      /// <summary>
      /// An empty queue gives a new zero-length array without building the sequence.
      /// HandleOutputBytes checks for that zero length.
      /// </summary>
      public override byte[] Invoke(Unit unitVar0) => this.stream.dataQueue.Count > 0 ? SeqModule.ToArray<byte>(new UtilityClosures.DequeueOutputSequence(this.stream, 0, null, 0, 0)) : new byte[0];
    }

    /// <summary>
    /// Final step of a delayed output read: it wraps the result of stream.Read in a completed
    /// async.
    /// </summary>
    [Serializable]
    internal class ReturnOutputBytes : FSharpFunc<Unit, FSharpAsync<byte[]>>
    {
      public QueueOutputStream stream;
      public FSharpAsyncBuilder builder;

      internal ReturnOutputBytes(QueueOutputStream stream, FSharpAsyncBuilder builder)
      {
        this.stream = stream;
        this.builder = builder;
      }

      /// <summary>
      /// stream.Read is called only when this continuation runs, which is after the sleep.
      /// </summary>
      public override FSharpAsync<byte[]> Invoke(Unit _arg2) => this.builder.Return<byte[]>(this.stream.Read());
    }

    /// <summary>
    /// Continuation after the data event fires. It waits delayMilliseconds and then reads.
    /// </summary>
    [Serializable]
    internal class DelayThenReadOutput : FSharpFunc<bool, FSharpAsync<byte[]>>
    {
      public QueueOutputStream stream;
      public int delayMilliseconds;
      public FSharpAsyncBuilder builder;

      internal DelayThenReadOutput(QueueOutputStream stream, int delayMilliseconds, FSharpAsyncBuilder builder)
      {
        this.stream = stream;
        this.delayMilliseconds = delayMilliseconds;
        this.builder = builder;
      }

      public override FSharpAsync<byte[]> Invoke(bool _arg1)
      {
        // The bool from AwaitWaitHandle is ignored. Because Read runs after the sleep, bytes
        // written during the delay are returned by the same read.
        return this.builder.Bind<Unit, byte[]>(FSharpAsync.Sleep(this.delayMilliseconds), new UtilityClosures.ReturnOutputBytes(this.stream, this.builder));
      }
    }

    /// <summary>
    /// Builds an output read that first waits for the stream's hasDataEvent.
    /// </summary>
    [Serializable]
    internal class WaitForOutputData : FSharpFunc<Unit, FSharpAsync<byte[]>>
    {
      public QueueOutputStream stream;
      public int delayMilliseconds;
      public FSharpAsyncBuilder builder;

      internal WaitForOutputData(QueueOutputStream stream, int delayMilliseconds, FSharpAsyncBuilder builder)
      {
        this.stream = stream;
        this.delayMilliseconds = delayMilliseconds;
        this.builder = builder;
      }

      /// <summary>
      /// The null timeout means AwaitWaitHandle waits with no limit until the handle is signalled.
      /// </summary>
      public override FSharpAsync<byte[]> Invoke(Unit unitVar) => this.builder.Bind<bool, byte[]>(FSharpAsync.AwaitWaitHandle(this.stream.hasDataEvent, null), new UtilityClosures.DelayThenReadOutput(this.stream, this.delayMilliseconds, this.builder));
    }

    /// <summary>
    /// Loop condition for PumpOutputLoop, so that loop has no exit condition of its own.
    /// </summary>
    [Serializable]
    internal class AlwaysTrue : FSharpFunc<Unit, bool>
    {
      internal AlwaysTrue()
      {
      }

      public override bool Invoke(Unit unitVar) => true;
    }

    [Serializable]
    internal class ReturnUnitAfterWrite : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public FSharpAsyncBuilder builder;

      internal ReturnUnitAfterWrite(FSharpAsyncBuilder a) => this.builder = a;

      public override FSharpAsync<Unit> Invoke(Unit _arg4) => this.builder.Return<Unit>(null);
    }

    /// <summary>
    /// Decides what to do with one batch of output bytes.
    /// </summary>
    [Serializable]
    internal class HandleOutputBytes : FSharpFunc<byte[], FSharpAsync<Unit>>
    {
      public FSharpFunc<Unit, Unit> zeroLength;
      public FSharpFunc<byte[], FSharpAsync<Unit>> f;
      public FSharpAsyncBuilder builder;

      internal HandleOutputBytes(
        FSharpFunc<Unit, Unit> zeroLength,
        FSharpFunc<byte[], FSharpAsync<Unit>> f,
        FSharpAsyncBuilder builder)
      {
        this.zeroLength = zeroLength;
        this.f = f;
        this.builder = builder;
      }

      public override FSharpAsync<Unit> Invoke(byte[] inputBytes)
      {
        // An empty batch calls zeroLength synchronously and skips f, and Zero ends the iteration
        // so the pump loop goes on.
        if (inputBytes.Length == 0)
        {
          this.zeroLength.Invoke(null);
          return this.builder.Zero();
        }
        // A non-empty batch is passed to f, and that async is awaited before the iteration ends,
        // so batches are handled one at a time and in order.
        return this.builder.Bind<Unit, Unit>(this.f.Invoke(inputBytes), new UtilityClosures.ReturnUnitAfterWrite(this.builder));
      }
    }

    /// <summary>
    /// One iteration of the output pump: a read with 100 passed to ReadAsync, then
    /// HandleOutputBytes.
    /// </summary>
    [Serializable]
    internal class ReadOutputOnce : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public QueueOutputStream stream;
      public FSharpFunc<Unit, Unit> zeroLength;
      public FSharpFunc<byte[], FSharpAsync<Unit>> f;
      public FSharpAsyncBuilder builder;

      internal ReadOutputOnce(QueueOutputStream stream, FSharpFunc<Unit, Unit> zeroLength, FSharpFunc<byte[], FSharpAsync<Unit>> f, FSharpAsyncBuilder builder)
      {
        this.stream = stream;
        this.zeroLength = zeroLength;
        this.f = f;
        this.builder = builder;
      }

      public override FSharpAsync<Unit> Invoke(Unit unitVar) => this.builder.Bind<byte[], Unit>(this.stream.ReadAsync(100), new UtilityClosures.HandleOutputBytes(this.zeroLength, this.f, this.builder));
    }

    /// <summary>
    /// Repeats ReadOutputOnce without end.
    /// </summary>
    [Serializable]
    internal class PumpOutputLoop : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public QueueOutputStream stream;
      public FSharpFunc<Unit, Unit> zeroLength;
      public FSharpFunc<byte[], FSharpAsync<Unit>> f;
      public FSharpAsyncBuilder builder;

      internal PumpOutputLoop(QueueOutputStream stream, FSharpFunc<Unit, Unit> zeroLength, FSharpFunc<byte[], FSharpAsync<Unit>> f, FSharpAsyncBuilder builder)
      {
        this.stream = stream;
        this.zeroLength = zeroLength;
        this.f = f;
        this.builder = builder;
      }

      /// <summary>
      /// With AlwaysTrue as the condition, the returned async finishes only if an iteration raises
      /// or the async is cancelled. Delay makes each iteration build a fresh ReadOutputOnce async.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(Unit unitVar) => this.builder.While(new UtilityClosures.AlwaysTrue(), this.builder.Delay<Unit>(new UtilityClosures.ReadOutputOnce(this.stream, this.zeroLength, this.f, this.builder)));
    }

    /// <summary>
    /// Function from unit to unit that does nothing.
    /// </summary>
    [Serializable]
    internal class IgnoreUnit : FSharpFunc<Unit, Unit>
    {
      internal IgnoreUnit()
      {
      }

      public override Unit Invoke(Unit _arg4) => null;
    }

    /// <summary>
    /// Continuation after an executed action. It returns to the running state so the next
    /// instruction is received.
    /// </summary>
    [Serializable]
    internal class ContinueRunningAfterAction<T> : FSharpFunc<Unit, FSharpAsync<T>>
    {
      public FSharpTypeFunc running;
      public FSharpAsyncBuilder builder;

      internal ContinueRunningAfterAction(FSharpTypeFunc running, FSharpAsyncBuilder builder)
      {
        this.running = running;
        this.builder = builder;
      }

      /// <summary>
      /// ReturnFrom with the running state specialized at T continues in that state's async.
      /// </summary>
      public override FSharpAsync<T> Invoke(Unit _arg2) => this.builder.ReturnFrom<T>(((FSharpFunc<Unit, FSharpAsync<T>>) this.running.Specialize<T>()).Invoke(null));
    }

    /// <summary>
    /// Handles one instruction received while the executor is running.
    /// </summary>
    [Serializable]
    internal class HandleRunningInstruction<T> : FSharpFunc<SerialAsyncExecutorInstruction, FSharpAsync<T>>
    {
      public FSharpTypeFunc running;
      public FSharpTypeFunc paused;
      public FSharpAsyncBuilder builder;

      internal HandleRunningInstruction(FSharpTypeFunc running, FSharpTypeFunc paused, FSharpAsyncBuilder builder)
      {
        this.running = running;
        this.paused = paused;
        this.builder = builder;
      }

      public override FSharpAsync<T> Invoke(SerialAsyncExecutorInstruction instruction)
      {
        // Resume while running needs no state change. It replies so the sender's wait ends and
        // keeps running.
        if (instruction is SerialAsyncExecutorInstruction.Resume)
        {
          SerialAsyncExecutorInstruction.Resume resume = (SerialAsyncExecutorInstruction.Resume) instruction;
          resume.item.Reply(null);
          return this.builder.ReturnFrom<T>(((FSharpFunc<Unit, FSharpAsync<T>>) this.running.Specialize<T>()).Invoke(null));
        }
        // Pause replies and moves to the paused state with an empty list of held actions.
        if (instruction is SerialAsyncExecutorInstruction.Pause)
        {
          SerialAsyncExecutorInstruction.Pause pause = (SerialAsyncExecutorInstruction.Pause) instruction;
          pause.item.Reply(null);
          FSharpFunc<FSharpList<FSharpAsync<Unit>>, FSharpAsync<T>> pausedState = (FSharpFunc<FSharpList<FSharpAsync<Unit>>, FSharpAsync<T>>) this.paused.Specialize<T>();
          FSharpList<FSharpAsync<Unit>> empty = FSharpList<FSharpAsync<Unit>>.Empty;
          return this.builder.ReturnFrom<T>(pausedState.Invoke(empty));
        }
        // Every other instruction is treated as ExecuteAction. Binding the action means the next
        // Receive happens only after the action completes, which keeps actions strictly one at a
        // time. This also means a Pause sent during an action is answered only after that action
        // ends.
        FSharpAsync<Unit> action = ((SerialAsyncExecutorInstruction.ExecuteAction) instruction).item;
        return this.builder.Bind<Unit, T>(action, new UtilityClosures.ContinueRunningAfterAction<T>(this.running, this.builder));
      }
    }

    /// <summary>
    /// Waits for the next mailbox message in the running state.
    /// </summary>
    [Serializable]
    internal class ReceiveRunningInstruction<T> : FSharpFunc<Unit, FSharpAsync<T>>
    {
      public FSharpMailboxProcessor<SerialAsyncExecutorInstruction> inbox;
      public FSharpTypeFunc running;
      public FSharpTypeFunc paused;
      public FSharpAsyncBuilder builder;

      internal ReceiveRunningInstruction(
        FSharpMailboxProcessor<SerialAsyncExecutorInstruction> inbox,
        FSharpTypeFunc running,
        FSharpTypeFunc paused,
        FSharpAsyncBuilder builder)
      {
        this.inbox = inbox;
        this.running = running;
        this.paused = paused;
        this.builder = builder;
      }

      /// <summary>
      /// Receive(null) waits with no timeout.
      /// </summary>
      public override FSharpAsync<T> Invoke(Unit unitVar) => this.builder.Bind<SerialAsyncExecutorInstruction, T>(this.inbox.Receive(null), new UtilityClosures.HandleRunningInstruction<T>(this.running, this.paused, this.builder));
    }

    /// <summary>
    /// Running state of the executor, generic over the loop's result type through FSharpTypeFunc.
    /// Its paused field is filled after construction by ExecutorLoop because the two states refer
    /// to each other.
    /// </summary>
    [Serializable]
    internal class RunningState : FSharpTypeFunc
    {
      public FSharpMailboxProcessor<SerialAsyncExecutorInstruction> inbox;
      public FSharpTypeFunc paused;

      internal RunningState(FSharpMailboxProcessor<SerialAsyncExecutorInstruction> inbox, FSharpTypeFunc paused)
      {
        this.inbox = inbox;
        this.paused = paused;
      }

      /// <summary>
      /// Each Specialize call creates a new body for T and passes this object as owner, so later
      /// steps return to the same state object.
      /// </summary>
      public override object Specialize<T>() => new UtilityClosures.RunningStateBody<T>(this.inbox, this.paused, this);
    }

    /// <summary>
    /// Body of the running state for one result type.
    /// </summary>
    [Serializable]
    internal class RunningStateBody<T> : FSharpFunc<Unit, FSharpAsync<T>>
    {
      public FSharpMailboxProcessor<SerialAsyncExecutorInstruction> inbox;
      public FSharpTypeFunc paused;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public UtilityClosures.RunningState owner;

      [DebuggerNonUserCode]
      internal RunningStateBody(
        FSharpMailboxProcessor<SerialAsyncExecutorInstruction> inbox,
        FSharpTypeFunc paused,
        UtilityClosures.RunningState owner)
      {
        this.inbox = inbox;
        this.paused = paused;
        this.owner = owner;
      }

      [DebuggerNonUserCode]
      public override FSharpAsync<T> Invoke(Unit unitVar0)
      {
        // The inbox and paused state are read from the owner at invocation time, and the owner
        // itself is passed on as the running state.
        UtilityClosures.RunningState state = this.owner;
        FSharpAsyncBuilder defaultAsyncBuilder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        // Delay postpones the Receive until the async actually runs.
        return defaultAsyncBuilder.Delay<T>(new UtilityClosures.ReceiveRunningInstruction<T>(state.inbox, state, state.paused, defaultAsyncBuilder));
      }
    }

    /// <summary>
    /// Continuation after one held action has run. It completes with unit so the For loop can move
    /// to the next action.
    /// </summary>
    [Serializable]
    internal class ReturnUnitAfterQueued : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public FSharpAsyncBuilder builder;

      internal ReturnUnitAfterQueued(FSharpAsyncBuilder a) => this.builder = a;

      public override FSharpAsync<Unit> Invoke(Unit _arg5) => this.builder.Return<Unit>(null);
    }

    /// <summary>
    /// Runs one held action during resume and awaits it before the next one starts.
    /// </summary>
    [Serializable]
    internal class RunQueuedAction : FSharpFunc<FSharpAsync<Unit>, FSharpAsync<Unit>>
    {
      public FSharpAsyncBuilder builder;

      internal RunQueuedAction(FSharpAsyncBuilder a) => this.builder = a;

      public override FSharpAsync<Unit> Invoke(FSharpAsync<Unit> action)
      {
        return this.builder.Bind<Unit, Unit>(action, new UtilityClosures.ReturnUnitAfterQueued(this.builder));
      }
    }

    /// <summary>
    /// Continuation after all held actions have run on resume. It switches back to the running
    /// state.
    /// </summary>
    [Serializable]
    internal class ContinueRunningAfterResume<T> : FSharpFunc<Unit, FSharpAsync<T>>
    {
      public FSharpTypeFunc running;
      public FSharpAsyncBuilder builder;

      internal ContinueRunningAfterResume(FSharpTypeFunc running, FSharpAsyncBuilder builder)
      {
        this.running = running;
        this.builder = builder;
      }

      public override FSharpAsync<T> Invoke(Unit unitVar) => this.builder.ReturnFrom<T>(((FSharpFunc<Unit, FSharpAsync<T>>) this.running.Specialize<T>()).Invoke(null));
    }

    /// <summary>
    /// Handles one instruction while paused. queuedActions holds the actions that arrived during
    /// the pause, newest first.
    /// </summary>
    [Serializable]
    internal class HandlePausedInstruction<T> : FSharpFunc<SerialAsyncExecutorInstruction, FSharpAsync<T>>
    {
      public FSharpTypeFunc running;
      public FSharpTypeFunc paused;
      public FSharpList<FSharpAsync<Unit>> queuedActions;
      public FSharpAsyncBuilder builder;

      internal HandlePausedInstruction(
        FSharpTypeFunc running,
        FSharpTypeFunc paused,
        FSharpList<FSharpAsync<Unit>> queuedActions,
        FSharpAsyncBuilder builder)
      {
        this.running = running;
        this.paused = paused;
        this.queuedActions = queuedActions;
        this.builder = builder;
      }

      public override FSharpAsync<T> Invoke(
        SerialAsyncExecutorInstruction instruction)
      {
        // Pause while already paused replies and stays paused with the same list.
        if (instruction is SerialAsyncExecutorInstruction.Pause)
        {
          SerialAsyncExecutorInstruction.Pause pause = (SerialAsyncExecutorInstruction.Pause) instruction;
          pause.item.Reply(null);
          return this.builder.ReturnFrom<T>(((FSharpFunc<FSharpList<FSharpAsync<Unit>>, FSharpAsync<T>>) this.paused.Specialize<T>()).Invoke(this.queuedActions));
        }
        if (instruction is SerialAsyncExecutorInstruction.Resume)
        {
          SerialAsyncExecutorInstruction.Resume resume = (SerialAsyncExecutorInstruction.Resume) instruction;
          resume.item.Reply(null);
          // Resume replies first, so the sender's wait ends before the held actions finish.
          // Reverse restores arrival order: if A and then B arrive while paused, the list is [B;
          // A] and it runs A and then B. Each action is awaited in turn, and then the executor is
          // running again. Instructions that arrive meanwhile stay in the mailbox until the
          // running state receives them.
          return this.builder.Combine<T>(this.builder.For<FSharpAsync<Unit>>(ListModule.Reverse<FSharpAsync<Unit>>(this.queuedActions), new UtilityClosures.RunQueuedAction(this.builder)), this.builder.Delay<T>(new UtilityClosures.ContinueRunningAfterResume<T>(this.running, this.builder)));
        }
        FSharpAsync<Unit> action = ((SerialAsyncExecutorInstruction.ExecuteAction) instruction).item;
        // The action is not run now. Cons puts it at the head of the list, and the executor stays
        // paused with the longer list.
        FSharpList<FSharpAsync<Unit>> fsharpList = FSharpList<FSharpAsync<Unit>>.Cons(action, this.queuedActions);
        return this.builder.ReturnFrom<T>(((FSharpFunc<FSharpList<FSharpAsync<Unit>>, FSharpAsync<T>>) this.paused.Specialize<T>()).Invoke(fsharpList));
      }
    }

    /// <summary>
    /// Waits for the next mailbox message in the paused state and carries the held actions to the
    /// handler.
    /// </summary>
    [Serializable]
    internal class ReceivePausedInstruction<T> : FSharpFunc<Unit, FSharpAsync<T>>
    {
      public FSharpMailboxProcessor<SerialAsyncExecutorInstruction> inbox;
      public FSharpTypeFunc running;
      public FSharpTypeFunc paused;
      public FSharpList<FSharpAsync<Unit>> queuedActions;
      public FSharpAsyncBuilder builder;

      internal ReceivePausedInstruction(
        FSharpMailboxProcessor<SerialAsyncExecutorInstruction> inbox,
        FSharpTypeFunc running,
        FSharpTypeFunc paused,
        FSharpList<FSharpAsync<Unit>> queuedActions,
        FSharpAsyncBuilder builder)
      {
        this.inbox = inbox;
        this.running = running;
        this.paused = paused;
        this.queuedActions = queuedActions;
        this.builder = builder;
      }

      public override FSharpAsync<T> Invoke(Unit unitVar) => this.builder.Bind<SerialAsyncExecutorInstruction, T>(this.inbox.Receive(null), new UtilityClosures.HandlePausedInstruction<T>(this.running, this.paused, this.queuedActions, this.builder));
    }

    /// <summary>
    /// Paused state of the executor, generic over the result type. It holds the running state it
    /// returns to on resume.
    /// </summary>
    [Serializable]
    internal class PausedState : FSharpTypeFunc
    {
      public FSharpMailboxProcessor<SerialAsyncExecutorInstruction> inbox;
      public FSharpTypeFunc running;

      internal PausedState(FSharpMailboxProcessor<SerialAsyncExecutorInstruction> inbox, FSharpTypeFunc running)
      {
        this.inbox = inbox;
        this.running = running;
      }

      /// <summary>
      /// As with RunningState, each Specialize call builds a body that points back to this object.
      /// </summary>
      public override object Specialize<T>() => new UtilityClosures.PausedStateBody<T>(this.inbox, this.running, this);
    }

    /// <summary>
    /// Body of the paused state, taking the list of held actions as its argument.
    /// </summary>
    [Serializable]
    internal class PausedStateBody<T> : FSharpFunc<FSharpList<FSharpAsync<Unit>>, FSharpAsync<T>>
    {
      public FSharpMailboxProcessor<SerialAsyncExecutorInstruction> inbox;
      public FSharpTypeFunc running;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public UtilityClosures.PausedState owner;

      [DebuggerNonUserCode]
      internal PausedStateBody(
        FSharpMailboxProcessor<SerialAsyncExecutorInstruction> inbox,
        FSharpTypeFunc running,
        UtilityClosures.PausedState owner)
      {
        this.inbox = inbox;
        this.running = running;
        this.owner = owner;
      }

      [DebuggerNonUserCode]
      public override FSharpAsync<T> Invoke(FSharpList<FSharpAsync<Unit>> queuedActions)
      {
        // The owner is passed as the paused state, so later steps return to it with the list
        // updated.
        UtilityClosures.PausedState state = this.owner;
        FSharpAsyncBuilder defaultAsyncBuilder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        return defaultAsyncBuilder.Delay<T>(new UtilityClosures.ReceivePausedInstruction<T>(state.inbox, state.running, state, queuedActions, defaultAsyncBuilder));
      }
    }

    /// <summary>
    /// Body given to the MailboxProcessor. It builds both executor states for the inbox and starts
    /// in the running state.
    /// </summary>
    [Serializable]
    internal class ExecutorLoop : FSharpFunc<FSharpMailboxProcessor<SerialAsyncExecutorInstruction>, FSharpAsync<Unit>>
    {
      internal ExecutorLoop()
      {
      }

      public override FSharpAsync<Unit> Invoke(
        FSharpMailboxProcessor<SerialAsyncExecutorInstruction> inbox)
      {
        // Each state needs the other, so running is created with a null paused state, paused is
        // built around running, and the gap is filled just after.
        UtilityClosures.RunningState running = new UtilityClosures.RunningState(inbox, null);
        FSharpTypeFunc paused = new UtilityClosures.PausedState(inbox, running);
        // This must happen before the first instruction is handled. A Pause handled with paused
        // still null would fail when Specialize is called on it.
        running.paused = paused;
        // Specialized at Unit because the mailbox body is an async of unit. The returned async
        // keeps receiving messages and never completes normally.
        return ((FSharpFunc<Unit, FSharpAsync<Unit>>) running.Specialize<Unit>()).Invoke(null);
      }
    }

    /// <summary>
    /// Builds a Pause message around the sender's reply channel. The executor replies with unit
    /// once it has handled the message.
    /// </summary>
    [Serializable]
    internal class PauseInstruction : FSharpFunc<FSharpAsyncReplyChannel<Unit>, SerialAsyncExecutorInstruction>
    {
      internal PauseInstruction()
      {
      }

      public override SerialAsyncExecutorInstruction Invoke(
        FSharpAsyncReplyChannel<Unit> replyChannel)
      {
        return SerialAsyncExecutorInstruction.NewPause(replyChannel);
      }
    }

    /// <summary>
    /// Builds the same Pause message as PauseInstruction.
    /// </summary>
    [Serializable]
    internal class PauseAsyncInstruction : FSharpFunc<FSharpAsyncReplyChannel<Unit>, SerialAsyncExecutorInstruction>
    {
      internal PauseAsyncInstruction()
      {
      }

      public override SerialAsyncExecutorInstruction Invoke(
        FSharpAsyncReplyChannel<Unit> replyChannel)
      {
        return SerialAsyncExecutorInstruction.NewPause(replyChannel);
      }
    }

    /// <summary>
    /// Builds a Resume message around the sender's reply channel. When the executor is paused, the
    /// reply is sent before the held actions run.
    /// </summary>
    [Serializable]
    internal class ResumeInstruction : FSharpFunc<FSharpAsyncReplyChannel<Unit>, SerialAsyncExecutorInstruction>
    {
      internal ResumeInstruction()
      {
      }

      public override SerialAsyncExecutorInstruction Invoke(
        FSharpAsyncReplyChannel<Unit> replyChannel)
      {
        return SerialAsyncExecutorInstruction.NewResume(replyChannel);
      }
    }

    /// <summary>
    /// Builds the same Resume message as ResumeInstruction.
    /// </summary>
    [Serializable]
    internal class ResumeAsyncInstruction : FSharpFunc<FSharpAsyncReplyChannel<Unit>, SerialAsyncExecutorInstruction>
    {
      internal ResumeAsyncInstruction()
      {
      }

      public override SerialAsyncExecutorInstruction Invoke(
        FSharpAsyncReplyChannel<Unit> replyChannel)
      {
        return SerialAsyncExecutorInstruction.NewResume(replyChannel);
      }
    }

    /// <summary>
    /// Sends the action's result on the reply channel, then finishes with unit.
    /// </summary>
    [Serializable]
    internal class ReplyWithResult<T> : FSharpFunc<T, FSharpAsync<Unit>>
    {
      public FSharpAsyncReplyChannel<T> channel;
      public FSharpAsyncBuilder builder;

      internal ReplyWithResult(FSharpAsyncReplyChannel<T> channel, FSharpAsyncBuilder builder)
      {
        this.channel = channel;
        this.builder = builder;
      }

      public override FSharpAsync<Unit> Invoke(T message)
      {
        this.channel.Reply(message);
        return this.builder.Zero();
      }
    }

    /// <summary>
    /// The unit async that the executor runs for one submitted action. It runs the action, then
    /// replies with its result.
    /// </summary>
    [Serializable]
    internal class RunAndReply<T> : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public FSharpFunc<Unit, FSharpAsync<T>> asyncAction;
      public FSharpAsyncReplyChannel<T> channel;
      public FSharpAsyncBuilder builder;

      internal RunAndReply(
        FSharpFunc<Unit, FSharpAsync<T>> asyncAction,
        FSharpAsyncReplyChannel<T> channel,
        FSharpAsyncBuilder builder)
      {
        this.asyncAction = asyncAction;
        this.channel = channel;
        this.builder = builder;
      }

      public override FSharpAsync<Unit> Invoke(Unit unitVar)
      {
        // If the action raises, Bind passes the exception on and the reply step is not reached.
        return this.builder.Bind<T, Unit>(this.asyncAction.Invoke(null), new UtilityClosures.ReplyWithResult<T>(this.channel, this.builder));
      }
    }

    /// <summary>
    /// Builds an ExecuteAction message from a function that produces an async result and from the
    /// sender's reply channel.
    /// </summary>
    [Serializable]
    internal class ExecuteInstruction<T> : FSharpFunc<FSharpAsyncReplyChannel<T>, SerialAsyncExecutorInstruction>
    {
      public FSharpFunc<Unit, FSharpAsync<T>> asyncAction;

      internal ExecuteInstruction(FSharpFunc<Unit, FSharpAsync<T>> asyncAction) => this.asyncAction = asyncAction;

      public override SerialAsyncExecutorInstruction Invoke(
        FSharpAsyncReplyChannel<T> replyChannel)
      {
        FSharpAsyncBuilder defaultAsyncBuilder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        // Delay means asyncAction is invoked only when the executor runs this message, not when
        // the message is built. So while paused, the work does not start until resume.
        return SerialAsyncExecutorInstruction.NewExecuteAction(defaultAsyncBuilder.Delay<Unit>(new UtilityClosures.RunAndReply<T>(this.asyncAction, replyChannel, defaultAsyncBuilder)));
      }
    }

    /// <summary>
    /// Same as ReplyWithResult: it replies with the result and finishes with unit.
    /// </summary>
    [Serializable]
    internal class ReplyWithAsyncResult<T> : FSharpFunc<T, FSharpAsync<Unit>>
    {
      public FSharpAsyncReplyChannel<T> channel;
      public FSharpAsyncBuilder builder;

      internal ReplyWithAsyncResult(FSharpAsyncReplyChannel<T> channel, FSharpAsyncBuilder builder)
      {
        this.channel = channel;
        this.builder = builder;
      }

      public override FSharpAsync<Unit> Invoke(T message)
      {
        this.channel.Reply(message);
        return this.builder.Zero();
      }
    }

    /// <summary>
    /// Same as RunAndReply: it runs the action and then replies through ReplyWithAsyncResult.
    /// </summary>
    [Serializable]
    internal class RunAndReplyAsync<T> : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public FSharpFunc<Unit, FSharpAsync<T>> asyncAction;
      public FSharpAsyncReplyChannel<T> channel;
      public FSharpAsyncBuilder builder;

      internal RunAndReplyAsync(
        FSharpFunc<Unit, FSharpAsync<T>> asyncAction,
        FSharpAsyncReplyChannel<T> channel,
        FSharpAsyncBuilder builder)
      {
        this.asyncAction = asyncAction;
        this.channel = channel;
        this.builder = builder;
      }

      public override FSharpAsync<Unit> Invoke(Unit unitVar)
      {
        return this.builder.Bind<T, Unit>(this.asyncAction.Invoke(null), new UtilityClosures.ReplyWithAsyncResult<T>(this.channel, this.builder));
      }
    }

    /// <summary>
    /// Same as ExecuteInstruction: it builds a delayed ExecuteAction that replies with the action's
    /// result.
    /// </summary>
    [Serializable]
    internal class ExecuteAsyncInstruction<T> : FSharpFunc<FSharpAsyncReplyChannel<T>, SerialAsyncExecutorInstruction>
    {
      public FSharpFunc<Unit, FSharpAsync<T>> asyncAction;

      internal ExecuteAsyncInstruction(FSharpFunc<Unit, FSharpAsync<T>> asyncAction) => this.asyncAction = asyncAction;

      public override SerialAsyncExecutorInstruction Invoke(
        FSharpAsyncReplyChannel<T> replyChannel)
      {
        FSharpAsyncBuilder defaultAsyncBuilder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        return SerialAsyncExecutorInstruction.NewExecuteAction(defaultAsyncBuilder.Delay<Unit>(new UtilityClosures.RunAndReplyAsync<T>(this.asyncAction, replyChannel, defaultAsyncBuilder)));
      }
    }

    /// <summary>
    /// Read step of ReadInputAsync, run after any wait for input.
    /// </summary>
    [Serializable]
    internal class ReadInputAfterWait : FSharpFunc<Unit, FSharpAsync<byte[]>>
    {
      /// <summary>
      /// The queue reached through this stream serves as both the data and the lock object.
      /// </summary>
      public QueueInputStream stream;
      public int count;
      public FSharpAsyncBuilder builder;

      internal ReadInputAfterWait(QueueInputStream stream, int count, FSharpAsyncBuilder builder)
      {
        this.stream = stream;
        this.count = count;
        this.builder = builder;
      }

      /// <summary>
      /// Takes the queued bytes under the queue's lock, at most `count` of them.
      /// </summary>
      public override FSharpAsync<byte[]> Invoke(Unit unitVar) => this.builder.Return<byte[]>(Operators.Lock<Queue<byte>, byte[]>(this.stream.dataQueue, new UtilityClosures.ReadInputBytes { stream = this.stream, count = this.count }));
    }
  }
}
