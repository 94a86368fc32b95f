/*
 * Sequence helpers built on F# core types: options, scans, unfolds and choosers. Most public
 * methods hand SeqModule or ArrayModule one of the small serializable FSharpFunc subclasses nested
 * below as the callback, so their results are lazy and are computed again on each enumeration. F#
 * None is represented as null throughout, both in returned options and in the tuples that
 * partition builds. Running statistics pass through OneBasedIndex, then a scan whose
 * StatisticsFolder yields a StatisticsStep per element, then StatisticsResult, which turns the
 * accumulated state into mean, variance, standard deviation and count.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

namespace Garviro.Utilities {
    public static partial class Seq {
        /// <summary>
        /// Reads at most one element and disposes the enumerator through the using declaration; an
        /// empty sequence gives null, which is F# None.
        /// </summary>
        public static FSharpOption<a> tryHead<a>(IEnumerable<a> xs) {
            using var first = xs.GetEnumerator();
            if (first.MoveNext())
                return FSharpOption<a>.Some(first.Current);
            return null;
        }

        /// <summary>
        /// Adapts a non-generic IEnumerable to IEnumerable&lt;object&gt; lazily, yielding each
        /// element as it comes without filtering or casting.
        /// </summary>
        public static IEnumerable<object> ofObjs(System.Collections.IEnumerable xs) {
            var enumerator = xs.GetEnumerator();
            while (enumerator.MoveNext()) {
                var x = enumerator.Current;
                yield return x;
            }
        }

        /// <summary>
        /// The generator always returns Some, so the result never ends on its own and callers must
        /// cut it off, for example with Take.
        /// </summary>
        public static IEnumerable<a> iterate<a>(FSharpFunc<a, a> f, a x) {
            return SeqModule.Unfold<a, a>(new IterateGenerator<a>(f), x);
        }

        /// <summary>
        /// Scans over options starting from Some seed; once f returns None, ScanWhileFolder keeps
        /// the state None for every later element, and OptionIdentity inside Choose drops those
        /// Nones. The seed itself is always yielded first. With f adding t unless the sum passes
        /// 10, seed 0 and inputs 4, 5, 6, 1 give 0, 4, 9, because 15 turns the state to None and
        /// the following 1 is never added.
        /// </summary>
        public static IEnumerable<State> scanWhile<State, T>(FSharpFunc<State, FSharpFunc<T, FSharpOption<State>>> f, State seed, IEnumerable<T> xs) {
            return
                SeqModule.Choose<FSharpOption<State>, State>(
                    new OptionIdentity<State>(),
                    SeqModule.Scan<T, FSharpOption<State>>(
                        new ScanWhileFolder<State, T>(f),
                        FSharpOption<State>.Some(seed), xs));
        }

        /// <summary>
        /// The square root of the sum of squared differences. For (0,0) and (3,4) it returns 5.
        /// </summary>
        public static double euclideanDistance(double[] xs, double[] ys) {
            // ArrayModule.Map2 throws when the two arrays differ in length; two empty arrays give
            // a sum of 0 and a distance of 0.
            double[] squares = ArrayModule.Map2<double, double, double>(new SquaredDifference(), xs, ys);

            double sum = 0;
            for (int index = 0; index < squares.Length; ++index)
                sum += squares[index];

            return Math.Sqrt(sum);
        }
        
        /// <summary>
        /// Lazy and x-major: ys is enumerated again for every x, so for xs 1, 2 and ys a, b the
        /// results come in the order f 1 a, f 1 b, f 2 a, f 2 b.
        /// </summary>
        public static IEnumerable<c> cartesianProduct<a, b, c>(FSharpFunc<a, FSharpFunc<b, c>> f, IEnumerable<a> xs, IEnumerable<b> ys) {
            foreach (var x in xs)
                foreach (var y in ys)
                    yield return FSharpFunc<a, b>.InvokeFast<c>(f, x, y);
        }

        /// <summary>
        /// Indexes are zero-based, so a, b gives (0, a), (1, b).
        /// </summary>
        public static IEnumerable<Tuple<int, a>> zipWithIndex<a>(IEnumerable<a> xs) {
            return SeqModule.MapIndexed<a, Tuple<int, a>>(new IndexPairing<a>(), xs);
        }

        /// <summary>
        /// Each half maps over the same pairs on its own, so enumerating both halves enumerates
        /// pairs twice.
        /// </summary>
        public static Tuple<IEnumerable<a>, IEnumerable<b>> unzip<a, b>(IEnumerable<Tuple<a, b>> pairs) {
            return new Tuple<IEnumerable<a>, IEnumerable<b>>(
                    SeqModule.Map<Tuple<a, b>, a>(new PairFirst<a, b>(), pairs),
                    SeqModule.Map<Tuple<a, b>, b>(new PairSecond<a, b>(), pairs)
                );
        }

        /// <summary>
        /// Both halves choose from the same lazy data, so each enumerates values again and calls
        /// condition again on every element; each half keeps the input order.
        /// </summary>
        public static Tuple<IEnumerable<a>, IEnumerable<a>> partition<a>(FSharpFunc<a, bool> condition, IEnumerable<a> values) {
            IEnumerable<Tuple<FSharpOption<a>, FSharpOption<a>>> data = GenData(condition, values);
            return new Tuple<IEnumerable<a>, IEnumerable<a>>(
                SeqModule.Choose<Tuple<FSharpOption<a>, FSharpOption<a>>, a>(new PartitionLeft<a>(), data),
                SeqModule.Choose<Tuple<FSharpOption<a>, FSharpOption<a>>, a>(new PartitionRight<a>(), data)
            );
        }

        /// <summary>
        /// Tags each value by slot: a true condition puts it in the first item, a false one in the
        /// second, and the empty slot is null (None).
        /// </summary>
        private static IEnumerable<Tuple<FSharpOption<a>, FSharpOption<a>>> GenData<a>(FSharpFunc<a, bool> condition, IEnumerable<a> values) {
            foreach (var i in values) {
                if (condition.Invoke(i))
                    yield return new Tuple<FSharpOption<a>, FSharpOption<a>>(FSharpOption<a>.Some(i), null);
                else
                    yield return new Tuple<FSharpOption<a>, FSharpOption<a>>(null, FSharpOption<a>.Some(i));
            }
        }

        /// <summary>
        /// Yields one running result per input value, using a single-pass update of the mean and
        /// the sum of squared deviations. Skip 1 drops the scan's initial seed state, so an empty
        /// input gives an empty output. For 2, 4, 6 the results are (2, 0, 0, 1), (3, 2, sqrt 2, 2)
        /// and (4, 4, 2, 3).
        /// </summary>
        public static IEnumerable<Tuple<double, double, double, int>> meanVarianceSdCount(IEnumerable<double> xs) {
            return
                SeqModule.Map<Tuple<bool, double, double, int>, Tuple<double, double, double, int>>(
                    new StatisticsResult(),
                    SeqModule.Skip<Tuple<bool, double, double, int>>(
                            1,
                            SeqModule.Scan<Tuple<int, double>, Tuple<bool, double, double, int>>(
                                new StatisticsFolder(),
                                new Tuple<bool, double, double, int>(true, 0.0, 0.0, 0),
                                SeqModule.MapIndexed<double, Tuple<int, double>>(new OneBasedIndex(), xs)
                            )
                         )
                );
        }

        [Serializable]
        internal partial class ObjectChooser<Out> : FSharpFunc<object, FSharpOption<Out>> {
            internal ObjectChooser() {
            }

            /// <summary>
            /// A null x fails the type pattern and gives None, like any object that is not an Out.
            /// </summary>
            public override FSharpOption<Out> Invoke(object x) { return x is Out o ? FSharpOption<Out>.Some(o) : null; }
        }

        [Serializable]
        internal partial class ObjectChoice<Out> : FSharpFunc<System.Collections.Generic.IEnumerable<object>, System.Collections.Generic.IEnumerable<Out>> {
            public FSharpFunc<object, FSharpOption<Out>> chooser;

            internal ObjectChoice(FSharpFunc<object, FSharpOption<Out>> chooser) {
                this.chooser = chooser;
            }

            /// <summary>
            /// Keeps only the elements for which chooser returns Some, unwrapped, in input order.
            /// </summary>
            public override IEnumerable<Out> Invoke(IEnumerable<object> xs) { return SeqModule.Choose<object, Out>(chooser, xs); }
        }

        [Serializable]
        internal partial class ValueChooser<In, Out> : FSharpFunc<In, FSharpOption<Out>> {
            internal ValueChooser() {
            }

            /// <summary>
            /// Boxes x before the type test so that any In, value type or not, can be checked
            /// against Out.
            /// </summary>
            public override FSharpOption<Out> Invoke(In x) { return (object)x is Out o ? FSharpOption<Out>.Some(o) : null; }
        }

        [Serializable]
        internal partial class ValueChoice<In, Out> : FSharpFunc<System.Collections.Generic.IEnumerable<In>, System.Collections.Generic.IEnumerable<Out>> {
            public FSharpFunc<In, FSharpOption<Out>> chooser;

            internal ValueChoice(FSharpFunc<In, FSharpOption<Out>> chooser) {
                this.chooser = chooser;
            }

            public override IEnumerable<Out> Invoke(IEnumerable<In> xs) { return SeqModule.Choose<In, Out>(chooser, xs); }
        }

        [Serializable]
        internal partial class IterateGenerator<a> : FSharpFunc<a, FSharpOption<Tuple<a, a>>> {
            /// <summary>
            /// Step function applied to each state to produce the next one.
            /// </summary>
            public FSharpFunc<a, a> f;
            internal IterateGenerator(FSharpFunc<a, a> f) {
                this.f = f;
            }

            /// <summary>
            /// Yields the state and goes on from f of it, so the sequence is x, f x, f (f x), ...
            /// </summary>
            public override FSharpOption<Tuple<a, a>> Invoke(a x) { return FSharpOption<Tuple<a, a>>.Some(new Tuple<a, a>(x, f.Invoke(x))); }
        }

        /// <summary>
        /// Returns the option unchanged, so Choose keeps the Some states, unwrapped, and drops the
        /// None ones.
        /// </summary>
        [Serializable]
        internal class OptionIdentity<State> : FSharpFunc<FSharpOption<State>, FSharpOption<State>> {
            internal OptionIdentity() {
            }

            public override FSharpOption<State> Invoke(FSharpOption<State> x) { return Operators.Identity<FSharpOption<State>>(x); }
        }

        [Serializable]
        internal class ScanWhileFolder<State, T> : OptimizedClosures.FSharpFunc<FSharpOption<State>, T, FSharpOption<State>> {
            public FSharpFunc<State, FSharpFunc<T, FSharpOption<State>>> f;

            internal ScanWhileFolder(FSharpFunc<State, FSharpFunc<T, FSharpOption<State>>> f) {
                this.f = f;
            }

            /// <summary>
            /// A null state is None and stays None, so f is never called again after it first
            /// returns None.
            /// </summary>
            public override FSharpOption<State> Invoke(FSharpOption<State> state, T t) {
                if (state != null)
                    return FSharpFunc<State, T>.InvokeFast<FSharpOption<State>>(f, state.Value, t);
                return null;
            }
        }

        /// <summary>
        /// Squares the difference so that the sign of x minus y does not matter; 3 and 5 give 4.
        /// </summary>
        [Serializable]
        internal class SquaredDifference : OptimizedClosures.FSharpFunc<double, double, double> {
            internal SquaredDifference() {
            }

            public override double Invoke(double x, double y) {
                return (x - y) * (x - y);
            }
        }

        [Serializable]
        internal partial class BinaryOperation<a> : OptimizedClosures.FSharpFunc<a, a, a> {
            internal BinaryOperation() {
            }

            /// <summary>
            /// Ignores the first argument and returns the second.
            /// </summary>
            public override a Invoke(a x, a y) { return y; }
        }

        [Serializable]
        internal partial class SequenceOperation<a> : FSharpFunc<IEnumerable<a>, IEnumerable<a>> {
            public FSharpFunc<a, FSharpFunc<a, a>> f;
            public IEnumerable<a> xs;

            internal SequenceOperation(FSharpFunc<a, FSharpFunc<a, a>> f, IEnumerable<a> xs) {
                this.f = f;
                this.xs = xs;
            }

            /// <summary>
            /// Combines xs and ys element by element through the curried f; SeqModule.Map2 stops at
            /// the end of the shorter sequence.
            /// </summary>
            public override IEnumerable<a> Invoke(IEnumerable<a> ys) { return SeqModule.Map2<a, a, a>(f, xs, ys); }
        }

        [Serializable]
        internal partial class IndexPairing<a> : OptimizedClosures.FSharpFunc<int, a, Tuple<int, a>> {
            internal IndexPairing() {
            }

            /// <summary>
            /// Pairs the index that SeqModule.MapIndexed supplies with the element.
            /// </summary>
            public override Tuple<int, a> Invoke(int i, a x) { return new Tuple<int, a>(i, x); }
        }

        [Serializable]
        internal class PairFirst<a, b> : FSharpFunc<Tuple<a, b>, a> {
            internal PairFirst() {
            }
            
            public override a Invoke(Tuple<a, b> tuple) {
                return Operators.Fst<a, b>(tuple);
            }
        }

        [Serializable]
        internal partial class PairSecond<a, b> : FSharpFunc<Tuple<a, b>, b> {
            internal PairSecond() {
            }

            public override b Invoke(Tuple<a, b> tuple) { return Operators.Snd<a, b>(tuple); }
        }

        /// <summary>
        /// Selects the slot filled when the condition held; Choose then keeps only the Some values.
        /// </summary>
        [Serializable]
        internal class PartitionLeft<a> : FSharpFunc<Tuple<FSharpOption<a>, FSharpOption<a>>, FSharpOption<a>> {
            internal PartitionLeft() {
            }
            
            public override FSharpOption<a> Invoke(Tuple<FSharpOption<a>, FSharpOption<a>> tuple) {
                return Operators.Fst<FSharpOption<a>, FSharpOption<a>>(tuple);
            }
        }

        /// <summary>
        /// Selects the slot filled when the condition failed.
        /// </summary>
        [Serializable]
        internal class PartitionRight<a> : FSharpFunc<Tuple<FSharpOption<a>, FSharpOption<a>>, FSharpOption<a>> {
            internal PartitionRight() {
            }

            public override FSharpOption<a> Invoke(Tuple<FSharpOption<a>, FSharpOption<a>> tuple) {
                return Operators.Snd<FSharpOption<a>, FSharpOption<a>>(tuple);
            }
        }

        [Serializable]
        internal class StatisticsResult : FSharpFunc<Tuple<bool, double, double, int>, Tuple<double, double, double, int>> {
            internal StatisticsResult() {
            }

            /// <summary>
            /// The leading flag is dropped; mean and count pass through unchanged.
            /// </summary>
            public override Tuple<double, double, double, int> Invoke(Tuple<bool, double, double, int> tupledArg) {
                double mean = tupledArg.Item2;
                double s = tupledArg.Item3;
                int count = tupledArg.Item4;
                // The variance divides the sum of squared deviations by count-1, floored at 1, so
                // one value gives 0 instead of dividing by zero; the third field is its square
                // root. For 2, 4, 6: s=8, variance 8/2=4 and sqrt(4)=2.
                double variance = s / Math.Max(1.0, count - 1.0);
                return new Tuple<double, double, double, int>(mean, variance, Math.Sqrt(variance), count);
            }
        }

        /// <summary>
        /// Holds the previous state of the scan and applies one update for the next value.
        /// </summary>
        [Serializable]
        internal class StatisticsStep : FSharpFunc<Tuple<int, double>, Tuple<bool, double, double, int>> {
            public double oldS;
            public double oldM;
            public bool first;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public int previousCount;

            internal StatisticsStep(double oldS, double oldM, bool first, int previousCount) {
                this.oldS = oldS;
                this.oldM = oldM;
                this.first = first;
                this.previousCount = previousCount;
            }
            
            /// <summary>
            /// index is one-based, so it equals the number of values seen including x.
            /// </summary>
            public override Tuple<bool, double, double, int> Invoke(Tuple<int, double> tupledArg) {
                int index = tupledArg.Item1;
                double x = tupledArg.Item2;
                // The first value starts the state: its mean is the value itself, the sum of
                // squares is 0 and the count is 1.
                if (first)
                    return new Tuple<bool, double, double, int>(false, x, 0.0, 1);
    
                // Moves the mean toward x by the difference divided by the count; after 2, the
                // value 4 at index 2 gives 2 + 2/2 = 3.
                double mean = oldM + (x - oldM) / index;
                // Multiplies the deviations from the old and the new mean; for the same step this
                // gives 0 + (4 - 2) * (4 - 3) = 2.
                double s = oldS + (x - oldM) * (x - mean);
                return new Tuple<bool, double, double, int>(false, mean, s, index);
            }
        }

        [Serializable]
        internal class StatisticsFolder : FSharpFunc<Tuple<bool, double, double, int>, FSharpFunc<Tuple<int, double>, Tuple<bool, double, double, int>>> {
            internal StatisticsFolder() {
            }

            /// <summary>
            /// Receives the previous state, splits it into fields and returns a closure that
            /// applies it to the next indexed value, which is the curried folder form
            /// SeqModule.Scan expects.
            /// </summary>
            public override FSharpFunc<Tuple<int, double>, Tuple<bool, double, double, int>> Invoke(Tuple<bool, double, double, int> tupledArg) {
                var first = tupledArg.Item1;
                double oldM = tupledArg.Item2;
                double oldS = tupledArg.Item3;
                int count = tupledArg.Item4;
                return new StatisticsStep(oldS, oldM, first, count);
            }
        }

        [Serializable]
        internal class OneBasedIndex : OptimizedClosures.FSharpFunc<int, double, Tuple<int, double>> {
            internal OneBasedIndex() {
            }
            
            /// <summary>
            /// Adds 1 so the index equals the count of values seen, as the mean update divides by
            /// it; with a zero-based index the second value would divide by 1 and replace the mean
            /// with x.
            /// </summary>
            public override Tuple<int, double> Invoke(int i, double x) {
                return new Tuple<int, double>(i + 1, x);
            }
        }
    }
}
