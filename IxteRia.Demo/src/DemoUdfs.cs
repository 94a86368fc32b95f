/*
 * Provides small numeric, string and enum functions built on F# core types: adding one to a
 * double, an array or a 2-D array, joining two strings, and swapping two enum values. k defers its
 * work by handing an AddOneAsync closure to the async builder's Delay, whose Invoke returns x + 1
 * only once the async runs.
 */
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;

namespace IxteRia.Demo
{
    public static class DemoUdfs
    {
        public static FSharpAsync<double> k(double x)
        {
            // Nothing is computed here; running the returned async for k(2.0) yields 3.0.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<double>(
                    new DemoUdfs.AddOneAsync(x));
        }

        // Test for untupled overload
        public static string m(string x, string y)
        {
            return x + y;
        }

        public static double[] n(double[] x)
        {
            // Map builds a new array and leaves x unchanged, so {1.0, 2.5} gives {2.0, 3.5}.
            return ArrayModule.Map<double, double>(
                FSharpFunc<double, double>.FromConverter(d => d + 1.0),
                x);
        }

        public static double[,] o(double[,] x)
        {
            return Array2DModule.Map<double, double>(FSharpFunc<double, double>.FromConverter(d => d+1), 
                    x);
        }

        public static DemoUdfs.DemoEnum p(DemoUdfs.DemoEnum x)
        {
            // Any value outside the two named members, such as (DemoEnum)5, throws
            // ArgumentException.
            switch (x)
            {
                case DemoUdfs.DemoEnum.DemoVal0:
                    return DemoUdfs.DemoEnum.DemoVal1;
                case DemoUdfs.DemoEnum.DemoVal1:
                    return DemoUdfs.DemoEnum.DemoVal0;
                default:
                    throw new System.ArgumentException();
            }
        }

        [global::System.Serializable]
        internal class AddOneAsync : FSharpFunc<Unit, FSharpAsync<double>>
        {
            public double x;

            internal AddOneAsync(double x)
            {
                this.x = x;
            }

            public override FSharpAsync<double> Invoke(Unit _arg1)
            {
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<double>(this.x + 1.0);
            }
        }

        [global::System.Serializable]
        public enum DemoEnum
        {
            DemoVal0,
            DemoVal1,
        }
    }
}
