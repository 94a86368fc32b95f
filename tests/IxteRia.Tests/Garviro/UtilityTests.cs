/*
 * Checks small helpers from Garviro.Utilities: running statistics over sequences and observables,
 * Euclidean distance, grouping of consecutive integers into ranges, mapping the right side of an
 * Either, and awaiting a non-generic Task from F# async code.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Garviro.Utilities;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Xunit;
using GArray = Garviro.Utilities.Array;
using Observables = Garviro.Utilities.ObservableModule;
using U = Garviro.Utilities.Utilities;

namespace IxteRia.Tests.Garviro
{
    public class UtilityTests
    {
        [Fact]
        public void StatisticsGiveTheSampleVarianceAndDistancesTheirRoot()
        {
            var values = new[] { 2.0, 4.0, 6.0 };
            // For 2, 4 and 6 the mean is 4. The squared deviations sum to 4 + 0 + 4 = 8, and
            // dividing by n - 1 = 2 gives a variance of 4, so sd is 2 and count is 3. Last takes
            // the final result of the sequence.
            Assert.Equal(Tuple.Create(4.0, 4.0, 2.0, 3), Seq.meanVarianceSdCount(values).Last());
            // The observable version gives the same final tuple for the same values.
            Assert.Equal(Tuple.Create(4.0, 4.0, 2.0, 3), Observables.meanVarianceSdCount(values.ToObservable()).ToEnumerable().Last());
            // The distance from (0, 0) to (3, 4) is sqrt(9 + 16) = 5.
            Assert.Equal(5.0, Seq.euclideanDistance(new[] { 0.0, 0.0 }, new[] { 3.0, 4.0 }));
        }

        [Fact]
        public void RangesOfNothingAreNoneAndTheRightMapMapsRight()
        {
            Assert.Empty(GArray.toRanges(new int[0]));
            // Runs of consecutive values become (first, last) pairs: 1, 2, 3 gives (1, 3) and 7, 8
            // gives (7, 8).
            Assert.Equal(new[] { Tuple.Create(1, 3), Tuple.Create(7, 8) }, GArray.toRanges(new[] { 1, 2, 3, 7, 8 }));

            var twice = FSharpFunc<int, int>.FromConverter(i => i * 2);
            // mapr applies the function only to a Right value. Right 21 becomes Right 42, while
            // Left "no" passes through unchanged.
            var right = U.Either.mapr(twice, U.Either<string, int>.NewRight(21));
            Assert.Equal(42, ((U.Either<string, int>.Right)right).Item);
            var left = U.Either.mapr(twice, U.Either<string, int>.NewLeft("no"));
            Assert.Equal("no", ((U.Either<string, int>.Left)left).Item);
        }

        [Fact]
        public void AwaitingAFaultedTaskRaisesItsError()
        {
            var failed = Task.Run(() => { throw new InvalidOperationException("lost"); });
            // The task's InvalidOperationException surfaces through RunSynchronously. ThrowsAny
            // accepts a wrapping exception, and the message is searched in ToString so it is found
            // even when nested.
            var error = Assert.ThrowsAny<Exception>(() => FSharpAsync.RunSynchronously(Async.AwaitNonGenericTask.Invoke(failed), null, null));
            Assert.Contains("lost", error.ToString());
            // A task that completes normally is awaited without throwing.
            FSharpAsync.RunSynchronously(Async.AwaitNonGenericTask.Invoke(Task.Delay(1)), null, null);
        }
    }
}
