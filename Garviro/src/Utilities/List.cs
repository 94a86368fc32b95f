/*
 * Provides F# list helpers that walk lists by their tail links, where a null tail marks the empty
 * list. last returns the final element, leaveOneOutInner pairs each element with the list of the
 * others, and nonEmptySubsequences builds every non-empty subsequence recursively, using
 * SubsequenceCons as its fold step.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

// DO NOT rename namespace because of serialization
namespace Garviro.Utilities
{
    public static class List
    {
        public static T last<T>(FSharpList<T> xs) 
        {
            do
            {
                var list = xs;
                // A non-null tail whose own tail is null means exactly one element is left, so its
                // head is the answer.
                if (list.TailOrNull != null && list.TailOrNull.TailOrNull == null)
                {
                    return list.HeadOrDefault;
                }
                if (list.TailOrNull != null)
                {
                    xs = list.TailOrNull;
                }
                else
                    break;
            }
            while (true);
            // Reached only when the walk finds no element, so an empty input fails.
            return Operators.FailWith<T>("list is empty");
        }

        /// <summary>
        /// prev gathers the passed elements in reverse. For [1;2;3] the result is
        /// [(3,[2;1]);(2,[1;3]);(1,[2;3])].
        /// </summary>
        internal static FSharpList<Tuple<T, FSharpList<T>>> leaveOneOutInner<T>(FSharpList<T> prev, FSharpList<Tuple<T, FSharpList<T>>> acc, FSharpList<T> xs)
        {
            do
            {
                var list = xs;
                if (list.TailOrNull != null)  
                {
                    var tail = list.TailOrNull;
                    var head = list.HeadOrDefault;

                    var p = FSharpList<T>.Cons(head, prev);
                    var x = FSharpList<Tuple<T, FSharpList<T>>>.Cons(new Tuple<T, FSharpList<T>>(head, Operators.op_Append(prev, tail)), acc);
                    xs = tail;
                    acc = x;
                    prev = p;
                }
                else 
                    return acc;
            }
            while (true);
        }
        
        internal static FSharpList<FSharpList<T>> nonEmptySubsequences<T>(FSharpList<T> xs) 
        {
            var list = xs;
            if (list.TailOrNull != null)
            {
                var cons = new SubsequenceCons<T>();
                var tail = list.TailOrNull;
                var head = list.HeadOrDefault;
                // The head alone comes first, then each subsequence of the tail without and with
                // the head. For [1;2] this gives [[1];[2];[1;2]].
                return FSharpList<FSharpList<T>>.Cons(FSharpList<T>.Cons(head, FSharpList<T>.Empty), ListModule.FoldBack(cons.Invoke(head), nonEmptySubsequences(tail), FSharpList<FSharpList<T>>.Empty));
            }
            else
                return FSharpList<FSharpList<T>>.Empty;
        }

        [Serializable]
        internal sealed class SubsequenceCons<T> : OptimizedClosures.FSharpFunc<T, FSharpList<T>, FSharpList<FSharpList<T>>, FSharpList<FSharpList<T>>>
        {
            /// <summary>
            /// Puts acc and x::acc in front of t, so each subsequence of the tail appears once
            /// without x and once with it.
            /// </summary>
            public override FSharpList<FSharpList<T>> Invoke(T x, FSharpList<T> acc, FSharpList<FSharpList<T>> t)
            {
                return FSharpList<FSharpList<T>>.Cons(acc, FSharpList<FSharpList<T>>.Cons(FSharpList<T>.Cons(x, acc), t));
            }
        }
    }
}
