/*
 * Turns a StreamReader into an observable of text chunks, and turns an observable of doubles into
 * running mean, variance, standard deviation and count. For each subscription, ofStreamReader runs
 * an F# async loop. The loop reads up to 80 characters and emits each non-empty chunk, and after
 * an empty read it sleeps 200 ms and reads again. It completes only when a read throws.
 * meanVarianceSdCount numbers each value and folds the values with Scan, updating the mean and the
 * sum of squared deviations for each value.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Linq;
using ReadResult = Microsoft.FSharp.Core.FSharpOption<System.Tuple<int, string>>;

namespace Garviro.Utilities
{
	public static class ObservableModule
	{
		/// <summary>
		/// Wraps a C# delegate as an FSharpFunc so the async builder methods can take lambdas.
		/// </summary>
		private static FSharpFunc<T, TResult> Fun<T, TResult>(Func<T, TResult> f)
		{
			return FSharpFunc<T, TResult>.FromConverter(new Converter<T, TResult>(f));
		}

		public static IObservable<string> ofStreamReader(StreamReader sr)
		{
			var blockSize = 80;
			// Created once per call, outside the subscribe lambda, so every subscription reads
			// into this same array.
			var buffer = ArrayModule.Create<char>(blockSize, ' ');
			// Milliseconds passed to FSharpAsync.Sleep after a read that returned no characters.
			var wait = 200;

			return Observable.Create<string>(
				x => {
					Func<FSharpAsync<ReadResult>> tryLoop = () =>
					{
						var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
						return builder.Delay(Fun<Microsoft.FSharp.Core.Unit, FSharpAsync<ReadResult>>(unitVar => builder.TryWith(
							builder.Delay(Fun<Microsoft.FSharp.Core.Unit, FSharpAsync<ReadResult>>(unitVar2 =>
							{
								var cnt = sr.Read(buffer, 0, blockSize);
								var head = 0;
								// Copies only the cnt characters just read: for cnt 5, tail is 4
								// and length is 5. A zero read gives an empty string.
								var tail = cnt - 1;
								var length = tail - head + 1;
								var block = new char[length];
								for (var i = 0; i <= (length - 1); i++) block[i] = buffer[head + i];
								return builder.Return(ReadResult.Some(new Tuple<int, string>(cnt, new string(block))));
							})),
							Fun<Exception, FSharpAsync<ReadResult>>(_arg1 => builder.Return<ReadResult>(null)))));
					};

					Func<FSharpAsync<Microsoft.FSharp.Core.Unit>> loop = null;
					loop = () =>
					{
						var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
						return builder.Delay(Fun<Microsoft.FSharp.Core.Unit, FSharpAsync<Microsoft.FSharp.Core.Unit>>(unitVar =>
						{
							return builder.Bind(tryLoop(), Fun<ReadResult, FSharpAsync<Microsoft.FSharp.Core.Unit>>(result =>
							{
								// A null result comes only from the exception handler around Read.
								// An end-of-stream read returns 0, so the loop keeps polling
								// instead of completing.
								if (result != null)
								{
									switch (result.Value.Item1)
									{
										case 0:
										{
											return builder.Bind(FSharpAsync.Sleep(wait), Fun<Microsoft.FSharp.Core.Unit, FSharpAsync<Microsoft.FSharp.Core.Unit>>(_arg3 =>
												builder.Bind(loop(), Fun<Microsoft.FSharp.Core.Unit, FSharpAsync<Microsoft.FSharp.Core.Unit>>(_arg4 => builder.Return<Microsoft.FSharp.Core.Unit>(null)))));
										}
										default:
										{
											var res = result.Value.Item2;
											x.OnNext(res);
											return builder.Bind(loop(), Fun<Microsoft.FSharp.Core.Unit, FSharpAsync<Microsoft.FSharp.Core.Unit>>(_arg5 => builder.Return<Microsoft.FSharp.Core.Unit>(null)));
										}
									}
								}
								else
								{
									x.OnCompleted();
									return builder.Zero();
								}
							}));
						}));
					};
					return Async.StartDisposable(loop());
				}
			);
		}

		public static IObservable<Tuple<Double, Double, Double, int>> meanVarianceSdCount(IObservable<double> obs)
		{
			// The indexed Select pairs each value with its 1-based position, so count2 counts
			// every value seen so far, including this one.
			return obs.Select(new Func<double, int, Tuple<int, double>>((arg1, arg2) => Tuple.Create(arg2 + 1, arg1))).
					   Scan(Tuple.Create(true, (Double)0F, (Double)0F, 0), 
					   	    (arg1, arg2) => {
					   	    		var isFirst = arg1.Item1;
					   	    		var mean = arg1.Item2;
					   	    		var variance = arg1.Item3;
					   	    		var count2 = arg2.Item1;
					   	    		var curr = arg2.Item2;
					   	    		if (isFirst) {
					   	    			// The first value becomes the mean, with zero deviation
					   	    			// and a count of 1.
					   	    			return Tuple.Create(false, curr, 0d, 1);
					   	    		}
										// Incremental mean. Item3 accumulates the sum of squared
										// deviations. For inputs 2 then 4: m = 2 + (4-2)/2 = 3, v
										// = 0 + (4-2)(4-3) = 2. The variance divides it by count-1,
										// floored at 1, as the standard deviation does.
										var m = mean + (curr - mean) / count2;
										var v = variance + ((curr - mean) * (curr - m));
										return Tuple.Create(false, m, v, count2);
									}).
					   	Where(new Func<Tuple<bool, double, double, int>, bool>(arg => arg.Item1 == false)).
					   	Select(arg => Tuple.Create(arg.Item2, arg.Item3 / Math.Max(1.0, arg.Item4 - (Double)1), Math.Sqrt(arg.Item3 / (arg.Item4 - (Double)1)), arg.Item4));
		}
	}
}
