/*
 * Array helpers built on FSharp.Core's ArrayModule and SeqModule, with C# lambdas wrapped as F#
 * functions through func. Several helpers build on one another: chunkify groups the pairs from
 * zipWithIndex with groupBy, filteri filters those same pairs, and maxi pairs each element with
 * its index through indexed. No helper keeps state between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp;
using Microsoft.FSharp.Core;

namespace Garviro.Utilities
{
    public static class Array
    {
        /// <summary>
        /// Wraps a Converter as an FSharpFunc so the FSharp.Core higher-order functions can take C#
        /// lambdas.
        /// </summary>
        private static FSharpFunc<T, U> func<T, U>(Converter<T, U> f)
        {
            return FSharpFunc<T, U>.FromConverter(f);
        }
        /// <summary>
        /// Curried pair builder in the shape MapIndexed expects: the index comes first, then the
        /// element, giving (i, x).
        /// </summary>
        private static FSharpFunc<int, FSharpFunc<a, Tuple<int, a>>> indexed<a>()
        {
            return func<int, FSharpFunc<a, Tuple<int, a>>>(i => func<a, Tuple<int, a>>(x => new Tuple<int, a>(i, x)));
        }
        /// <summary>
        /// An empty array throws IndexOutOfRangeException here, as it does in last.
        /// </summary>
        public static a head<a>(a[] xs)
        {
            return xs[0];
        }
        public static a last<a>(a[] xs)
        {
            return xs[xs.Length - 1];
        }
        public static a[] cumulative<a>(a[] xs)
        {
            // Running totals through AdditionDynamic: [1,2,3] seeds the scan with 1 over [2,3] and
            // gives [1,3,6]. An empty array is returned unchanged because xs[0] below would throw.
            if ((xs != null) && xs.Length == 0) return xs;
            // The tail after the first element; Scan adds one slot for the seed, so the result is
            // as long as xs.
            var range = Microsoft.FSharp.Collections.ArrayModule.GetSubArray<a>(xs, 1, xs.Length - 1);
            return Microsoft.FSharp.Collections.ArrayModule.Scan<a, a>(func<a, FSharpFunc<a, a>>(acc => func<a, a>(t => Microsoft.FSharp.Core.LanguagePrimitives.AdditionDynamic<a, a, a>(acc, t))), xs[0], range);
        }
        /// <summary>
        /// Groups elements by the key f gives and drops the keys, keeping only each group as an
        /// array.
        /// </summary>
        public static a[][] classifyBy<a, b>(Microsoft.FSharp.Core.FSharpFunc<a, b> f, a[] xs)
        {
            return Microsoft.FSharp.Collections.SeqModule.ToArray<a[]>(
                Microsoft.FSharp.Collections.SeqModule.Map<Tuple<b, IEnumerable<a>>, a[]>(
                    func<Tuple<b, IEnumerable<a>>, a[]>(t => Microsoft.FSharp.Collections.SeqModule.ToArray<a>(t.Item2)), Microsoft.FSharp.Collections.SeqModule.GroupBy<a, b>(f, xs)));
        }
        public static Tuple<Key, T[]>[] groupBy<T, Key>(Microsoft.FSharp.Core.FSharpFunc<T, Key> projection, T[] xs)
        {
            return Microsoft.FSharp.Collections.SeqModule.ToArray<Tuple<Key, T[]>>(Microsoft.FSharp.Collections.SeqModule.Map<Tuple<Key, IEnumerable<T>>, Tuple<Key, T[]>>(func<Tuple<Key, IEnumerable<T>>, Tuple<Key, T[]>>((@params) => new Tuple<Key, T[]>(@params.Item1, Microsoft.FSharp.Collections.SeqModule.ToArray<T>(@params.Item2))), Microsoft.FSharp.Collections.SeqModule.GroupBy<T, Key>(projection, xs)));
        }
        public static a[][] chunkify<a>(int n, a[] xs)
        {
            // Position i goes to group i / n, so with n = 2, [a,b,c,d,e] gives keys 0,0,1,1,2. An
            // n of zero throws DivideByZeroException on any non-empty input.
            var tuples = groupBy(func<Tuple<int, a>, int>(t => t.Item1 / n), zipWithIndex(xs));
            // Strips the indices, leaving chunks [a,b],[c,d],[e] for the example above.
            return Microsoft.FSharp.Collections.ArrayModule.Map(func<Tuple<int, Tuple<int, a>[]>, a[]>(t => Microsoft.FSharp.Collections.ArrayModule.Map(func<Tuple<int, a>, a>(p => p.Item2), t.Item2)), tuples);
        }
        public static a[][] flip<a>(a[][] xs)
        {
            // Transposes: the row count of the result is the length of xs[0], so
            // [[1,2],[3,4],[5,6]] gives [[1,3,5],[2,4,6]]. A row shorter than the first throws on
            // r[i].
            return Microsoft.FSharp.Collections.SeqModule.ToArray<a[]>(Enumerable.Range(0, xs[0].Length).Select(i => xs.Select(r => r[i]).ToArray()));
        }
        public static Tuple<int, a>[] zipWithIndex<a>(a[] xs)
        {
            return Microsoft.FSharp.Collections.ArrayModule.MapIndexed(indexed<a>(), xs);
        }
        public static a[] filteri<a>(Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.FSharpFunc<a, bool>> f, a[] xs)
        {
            // InvokeFast passes the index and the element to the curried predicate in one call.
            var filtered = Microsoft.FSharp.Collections.ArrayModule.Filter(func<Tuple<int, a>, bool>(t => FSharpFunc<int, a>.InvokeFast<bool>(f, t.Item1, t.Item2)), zipWithIndex(xs));
            return Microsoft.FSharp.Collections.ArrayModule.Map(func<Tuple<int, a>, a>(t => t.Item2), filtered);
        }
        public static Tuple<int, int>[] toRanges(int[] xs)
        {
            // Start and end positions of runs. Each break between non-consecutive neighbours adds
            // the end of one run and the start of the next, so positions always pair up.
            // [1,2,3,7,8] gives positions 0,2,3,4, values 1,3,7,8, and ranges (1,3),(7,8). A
            // single element [5] gives (5,5), and an empty array no range.
            if (xs.Length == 0)
                return new Tuple<int, int>[0];
            int[] index = Microsoft.FSharp.Collections.SeqModule.ToArray<int>(
                new[] { 0 }
                    .Concat(Enumerable.Range(1, Math.Max(0, xs.Length - 1))
                        .Where(i => xs[i - 1] + 1 != xs[i])
                        .SelectMany(i => new[] { i - 1, i }))
                    .Concat(new[] { xs.Length - 1 }));
            int[] values = Microsoft.FSharp.Collections.ArrayModule.Map(func<int, int>(i => xs[i]), index);
            return Microsoft.FSharp.Collections.SeqModule.ToArray<Tuple<int, int>>(Enumerable.Range(0, values.Length / 2).Select(k => new Tuple<int, int>(values[2 * k], values[2 * k + 1])));
        }
        public static a[][] windowed<a>(int size, a[] xs)
        {
            // Windows are cut from the reversed array, each up to size long and shorter near its
            // end. Then the outer array is reversed. [1,2,3] with size 2 gives [3,2],[2,1],[1],
            // returned as [[1],[2,1],[3,2]].
            var list = Microsoft.FSharp.Collections.ArrayModule.Reverse(xs);
            return Microsoft.FSharp.Collections.ArrayModule.Reverse<a[]>(Microsoft.FSharp.Collections.SeqModule.ToArray<a[]>(Enumerable.Range(0, list.Length).Select(i => Microsoft.FSharp.Collections.ArrayModule.GetSubArray<a>(list, i, Math.Min(i + size, list.Length) - i))));
        }
        public static int maxi<a>(a[] xs)
        {
            var tuples = Microsoft.FSharp.Collections.ArrayModule.MapIndexed(indexed<a>(), xs);
            Func<Tuple<int, a>, a> f = t => t.Item2;
            if (tuples == null) Microsoft.FSharp.Core.Operators.Raise<Microsoft.FSharp.Core.Unit>(new ArgumentNullException("array"));
            // An empty input raises ArgumentException here, so the loop always has a first element
            // to start from.
            if (tuples.Length == 0) Microsoft.FSharp.Core.Operators.Raise<Microsoft.FSharp.Core.Unit>(new ArgumentException(Microsoft.FSharp.Core.LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array"));

            var tuple = tuples[0];
            a value = f(tuple);
            for (int index = 1; index < tuples.Length; ++index)
            {
                Tuple<int, a> tuple2 = tuples[index];
                a y = f(tuple2);
                a x = value;

                // Only a strictly greater element replaces the current best, so on a tie the
                // earliest index wins: [3,5,5] returns 1.
                if (!Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericGreaterThanIntrinsic<a>(y, x))
                    continue;
                value = y;
                tuple = tuple2;
            }
            return tuple.Item1;
        }
    }
}
