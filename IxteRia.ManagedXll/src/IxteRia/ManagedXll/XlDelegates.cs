/*
 * Bridges managed delegates and native calls that take XLOPER12 pointers, in both directions.
 * getFuncPtr wraps a 16- or 32-pointer delegate in a non-generic delegate type and keeps it alive
 * with a GCHandle recorded in _ptrToHandle under the native function pointer. freeDelegate later
 * releases that handle through the same pointer. invokeDel and InvokeArg32 work the other way:
 * they spread an IntPtr array over 16 or 32 parameters, pad missing positions with IntPtr.Zero,
 * call the delegate, and free every supplied XLOPER12 afterward, whether the call returned or
 * threw.
 */
#pragma warning disable 1591

using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace IxteRia.ManagedXll
{
    internal static partial class XlDelegates
    {
        /// <summary>
        /// Maps each native function pointer from getFuncPtr to GCHandle.ToIntPtr of the handle
        /// that keeps its delegate reachable; without that handle the GC could collect the delegate
        /// and leave the native pointer dangling.
        /// </summary>
        internal static readonly ConcurrentDictionary<IntPtr, IntPtr> _ptrToHandle = new ConcurrentDictionary<IntPtr, IntPtr>();

        internal static void freeDelegate(IntPtr ptr)
        {
            IntPtr handlePtr;
            // TryRemove makes this idempotent: a pointer that was never registered, or was already
            // freed, is ignored, so each registered handle is freed at most once.
            if (_ptrToHandle.TryRemove(ptr, out handlePtr))
            {
                GCHandle handle = GCHandle.FromIntPtr(handlePtr);
                handle.Free();
            }
        }

        internal static IntPtr getFuncPtr(Delegate del, int argCount)
        {
            // argCount chooses the marshalled signature; any value other than 16 or 32 throws
            // ArgumentException before anything is allocated.
            switch (argCount)
            {
                case 16:
                {
                    // The cast throws InvalidCastException unless del is exactly this Func type,
                    // and the Func is wrapped because Marshal.GetFunctionPointerForDelegate
                    // rejects generic delegate types.
                    var invoke = (Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr>)del;
                    Arg16Delegate arg16Delegate = new Arg16Delegate(new Arg16Forwarder(invoke).Invoke);
                    GCHandle gcHandle = GCHandle.Alloc(arg16Delegate);
                    IntPtr ptr = Marshal.GetFunctionPointerForDelegate(arg16Delegate);
                    _ptrToHandle.TryAdd(ptr, GCHandle.ToIntPtr(gcHandle));
                    return ptr;
                }
                case 32:
                {
                    // Accepts any delegate taking 32 IntPtr arguments and returning IntPtr, at the
                    // cost of a late-bound DynamicInvoke on every native call.
                    Arg32Delegate arg32Delegate = new Arg32Delegate(new Arg32DynamicInvoker(del).Invoke);
                    GCHandle gcHandle = GCHandle.Alloc(arg32Delegate);
                    IntPtr ptr = Marshal.GetFunctionPointerForDelegate(arg32Delegate);
                    _ptrToHandle.TryAdd(ptr, GCHandle.ToIntPtr(gcHandle));
                    return ptr;
                }
                default:
                    throw new ArgumentException();
            }
        }

        internal static unsafe XlInterop.XlOper12* ArgOperAt(IntPtr[] args, int i)
        {
            // Indices past the supplied array yield null; with five args, index 7 gives a null
            // pointer, which the caller turns into IntPtr.Zero.
            if (i < args.Length)
            {
                return (XlInterop.XlOper12*)args[i].ToPointer();
            }
            return null;
        }

        internal static unsafe T InvokeArg32<T>(Delegate del, IntPtr[] args)
        {
            // Throws InvalidCastException unless del is an Arg32DelegateT<T>.
            var invoke = (Arg32DelegateT<T>)del;
            // The array is always 32 long; with 3 supplied args, slots 3 to 31 hold IntPtr.Zero.
            IntPtr[] eargs = new IntPtr[32];
            for (int i = 0; i < 32; i++)
            {
                eargs[i] = new IntPtr(ArgOperAt(args, i));
            }
            try
            {
                return invoke(eargs[0], eargs[1], eargs[2], eargs[3], eargs[4], eargs[5], eargs[6], eargs[7],
                              eargs[8], eargs[9], eargs[10], eargs[11], eargs[12], eargs[13], eargs[14], eargs[15],
                              eargs[16], eargs[17], eargs[18], eargs[19], eargs[20], eargs[21], eargs[22], eargs[23],
                              eargs[24], eargs[25], eargs[26], eargs[27], eargs[28], eargs[29], eargs[30], eargs[31]);
            }
            finally
            {
                if (args == null)
                    throw new ArgumentNullException("array");
                // Only the supplied entries are freed, not the zero padding, and this runs even
                // when the delegate throws, so the caller gives up ownership of args.
                for (int i = 0; i < args.Length; i++)
                {
                    XlInterop.freeXlOper((XlInterop.XlOper12*)args[i].ToPointer());
                }
            }
        }

        internal static unsafe XlInterop.XlOper12* ArgOperOrZero(IntPtr[] args, int i)
        {
            if (i < args.Length)
            {
                return (XlInterop.XlOper12*)args[i].ToPointer();
            }
            return null;
        }

        internal static unsafe T invokeDel<T>(Delegate del, int argCount, IntPtr[] args)
        {
            // argCount picks the call layout regardless of args.Length: with argCount 16 and 20
            // entries, only the first 16 reach the delegate, but all 20 are freed.
            switch (argCount)
            {
                case 16:
                {
                    var invoke = (Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, T>)del;
                    IntPtr[] eargs = new IntPtr[16];
                    for (int i = 0; i < 16; i++)
                    {
                        eargs[i] = new IntPtr(ArgOperOrZero(args, i));
                    }
                    // The try starts only after eargs is built, so if the cast above throws, args
                    // are left unfreed.
                    try
                    {
                        return invoke(eargs[0], eargs[1], eargs[2], eargs[3], eargs[4], eargs[5], eargs[6], eargs[7],
                                      eargs[8], eargs[9], eargs[10], eargs[11], eargs[12], eargs[13], eargs[14], eargs[15]);
                    }
                    finally
                    {
                        if (args == null)
                            throw new ArgumentNullException("array");
                        for (int i = 0; i < args.Length; i++)
                        {
                            XlInterop.freeXlOper((XlInterop.XlOper12*)args[i].ToPointer());
                        }
                    }
                }
                case 32:
                    return InvokeArg32<T>(del, args);
                default:
                    // Unlike getFuncPtr, an unsupported count raises NotImplementedException here,
                    // and args are then not freed.
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Puts an arbitrary delegate behind a fixed 32-pointer instance method so it can back the
        /// marshalled Arg32Delegate.
        /// </summary>
        internal sealed class Arg32DynamicInvoker
        {
            public Delegate del;

            public Arg32DynamicInvoker(Delegate del)
            {
                this.del = del;
            }

            internal IntPtr Invoke(IntPtr p0, IntPtr p1, IntPtr p2, IntPtr p3, IntPtr p4, IntPtr p5, IntPtr p6, IntPtr p7,
                                   IntPtr p8, IntPtr p9, IntPtr p10, IntPtr p11, IntPtr p12, IntPtr p13, IntPtr p14, IntPtr p15,
                                   IntPtr p16, IntPtr p17, IntPtr p18, IntPtr p19, IntPtr p20, IntPtr p21, IntPtr p22, IntPtr p23,
                                   IntPtr p24, IntPtr p25, IntPtr p26, IntPtr p27, IntPtr p28, IntPtr p29, IntPtr p30, IntPtr p31)
            {
                // Each IntPtr is boxed into the array and the result is unboxed to IntPtr, so a
                // target returning another type throws InvalidCastException, and exceptions from
                // the target arrive wrapped in TargetInvocationException.
                return (IntPtr)del.DynamicInvoke(new object[]
                {
                    p0, p1, p2, p3, p4, p5, p6, p7, p8, p9, p10, p11, p12, p13, p14, p15,
                    p16, p17, p18, p19, p20, p21, p22, p23, p24, p25, p26, p27, p28, p29, p30, p31
                });
            }
        }

        /// <summary>
        /// Gives the generic 16-argument Func a non-generic instance method that Arg16Delegate can
        /// bind to; calls pass straight through.
        /// </summary>
        internal sealed class Arg16Forwarder
        {
            public Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr> Handler;

            public Arg16Forwarder(Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr> handler)
            {
                this.Handler = handler;
            }

            internal IntPtr Invoke(IntPtr p0, IntPtr p1, IntPtr p2, IntPtr p3, IntPtr p4, IntPtr p5, IntPtr p6, IntPtr p7,
                                   IntPtr p8, IntPtr p9, IntPtr p10, IntPtr p11, IntPtr p12, IntPtr p13, IntPtr p14, IntPtr p15)
            {
                return Handler(p0, p1, p2, p3, p4, p5, p6, p7, p8, p9, p10, p11, p12, p13, p14, p15);
            }
        }

        /// <summary>
        /// Non-generic, so the marshaller can produce a native function pointer for it; arguments
        /// map to p0 through p15 by position.
        /// </summary>
        internal delegate IntPtr Arg16Delegate(
            IntPtr p0, IntPtr p1, IntPtr p2, IntPtr p3, IntPtr p4, IntPtr p5, IntPtr p6, IntPtr p7,
            IntPtr p8, IntPtr p9, IntPtr p10, IntPtr p11, IntPtr p12, IntPtr p13, IntPtr p14, IntPtr p15);

        /// <summary>
        /// The 32-pointer counterpart of Arg16Delegate, created by the 32 case of getFuncPtr.
        /// </summary>
        internal delegate IntPtr Arg32Delegate(
            IntPtr p0, IntPtr p1, IntPtr p2, IntPtr p3, IntPtr p4, IntPtr p5, IntPtr p6, IntPtr p7,
            IntPtr p8, IntPtr p9, IntPtr p10, IntPtr p11, IntPtr p12, IntPtr p13, IntPtr p14, IntPtr p15,
            IntPtr p16, IntPtr p17, IntPtr p18, IntPtr p19, IntPtr p20, IntPtr p21, IntPtr p22, IntPtr p23,
            IntPtr p24, IntPtr p25, IntPtr p26, IntPtr p27, IntPtr p28, IntPtr p29, IntPtr p30, IntPtr p31);
    }

    /// <summary>A 32-argument worksheet entry over its XLOPER12 pointers, returning T.</summary>
    internal delegate T Arg32DelegateT<T>(
        IntPtr p0, IntPtr p1, IntPtr p2, IntPtr p3, IntPtr p4, IntPtr p5, IntPtr p6, IntPtr p7,
        IntPtr p8, IntPtr p9, IntPtr p10, IntPtr p11, IntPtr p12, IntPtr p13, IntPtr p14, IntPtr p15,
        IntPtr p16, IntPtr p17, IntPtr p18, IntPtr p19, IntPtr p20, IntPtr p21, IntPtr p22, IntPtr p23,
        IntPtr p24, IntPtr p25, IntPtr p26, IntPtr p27, IntPtr p28, IntPtr p29, IntPtr p30, IntPtr p31);
}
