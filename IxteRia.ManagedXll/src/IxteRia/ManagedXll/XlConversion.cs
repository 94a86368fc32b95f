/*
 * Chooses at run time the function that decodes an XlOper12 pointer (passed as IntPtr) into a .NET
 * type T, or encodes a T into a pointer or into XlData, and supplies the array reshaping these
 * functions use. Each type pair has two static slots: a built-in one in __XlConverter<T, S>,
 * seeded by its static constructor, and a user one in __XlCustomConverter<T, S>; XlCustomConverter
 * and XlConverter write and read them. Lookups walk a lazy priority list: custom slots before
 * built-in ones, then compositions via XlValue or XlData, then element-wise array conversion, then
 * op_Explicit or op_Implicit operators found by reflection. When only Type objects are known,
 * generic methods are reached by compiling small expression trees that call them by name. A
 * delegate already returned keeps the legs it captured, so later registrations affect only later
 * lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.FSharp.Core;

namespace IxteRia.ManagedXll
{
    internal static partial class XlConversion
    {
        // Choice1Of3: two-dimensional array, Choice2Of3: one-dimensional array, Choice3Of3: anything else
        internal static FSharpChoice<Unit, Unit, Unit> ClassifyArrayRank(Type t)
        {
            // Non-arrays and arrays of rank three or more both fall into Choice3Of3; a jagged
            // array such as int[][] has rank 1 and is treated as one-dimensional.
            if (t.IsArray)
            {
                switch (t.GetArrayRank())
                {
                    case 1:
                        return FSharpChoice<Unit, Unit, Unit>.NewChoice2Of3(null);
                    case 2:
                        return FSharpChoice<Unit, Unit, Unit>.NewChoice1Of3(null);
                    default:
                        return FSharpChoice<Unit, Unit, Unit>.NewChoice3Of3(null);
                }
            }
            return FSharpChoice<Unit, Unit, Unit>.NewChoice3Of3(null);
        }

        internal static IEnumerable<Type> getExplicitConversionSources(Type t)
        {
            // Lists the types t can be built from through its own conversion operators: each
            // non-generic, one-parameter op_Explicit or op_Implicit returning t contributes its
            // parameter type. GetMethods with no flags sees only public methods, and a type with
            // both an explicit and an implicit operator from double yields double twice.
            MethodInfo[] methods = t.GetMethods();
            return methods
                .Where(x => !x.IsGenericMethod
                            && (string.Equals(x.Name, "op_Explicit")
                                || string.Equals(x.Name, "op_Implicit"))
                            && x.ReturnType == t
                            && x.GetParameters().Length == 1)
                .Select(x => x.GetParameters()[0].ParameterType);
        }

        /// <summary>
        /// The reverse of getExplicitConversionSources: the return types of t's public
        /// one-parameter operators that take t, that is, the types t can be converted into.
        /// </summary>
        internal static IEnumerable<Type> getExplicitConversionTargets(Type t)
        {
            MethodInfo[] methods = t.GetMethods();
            return methods
                .Where(x => !x.IsGenericMethod
                            && (string.Equals(x.Name, "op_Explicit")
                                || string.Equals(x.Name, "op_Implicit"))
                            && x.GetParameters().Length == 1
                            && x.GetParameters()[0].ParameterType == t)
                .Select(x => x.ReturnType);
        }

        internal static FSharpOption<MethodInfo> getExplicitMethod(Type t, string methName, Type argType, Type retType)
        {
            // Matches on exact name, return type and single parameter type.
            MethodInfo[] result = t.GetMethods()
                .Where(x => string.Equals(x.Name, methName)
                            && x.ReturnType == retType
                            && x.GetParameters().Length == 1
                            && x.GetParameters()[0].ParameterType == argType)
                .ToArray();
            // A single match is required: zero or several matches give null, which F# treats as
            // None.
            if (result.Length == 1)
            {
                return FSharpOption<MethodInfo>.Some(result[0]);
            }
            return null;
        }

        /// <summary>
        /// Yields the candidate operators converting t into s in priority order: explicit declared
        /// on the target s, explicit on the source t, then implicit on s, then implicit on t. As an
        /// iterator it runs each reflection lookup only when asked, so the FirstOrDefault below
        /// stops at the first hit.
        /// </summary>
        private static IEnumerable<FSharpOption<MethodInfo>> ExplicitMethodSequence(Type t, Type s)
        {
            yield return getExplicitMethod(s, "op_Explicit", t, s);
            yield return getExplicitMethod(t, "op_Explicit", t, s);
            yield return getExplicitMethod(s, "op_Implicit", t, s);
            yield return getExplicitMethod(t, "op_Implicit", t, s);
        }

        internal static FSharpOption<Converter<T, S>> getExplicitConverter<T, S>()
        {
            Type t = typeof(T);
            Type s = typeof(S);
            FSharpOption<MethodInfo> mi = ExplicitMethodSequence(t, s).FirstOrDefault(x => x != null);
            if (mi == null)
            {
                return null;
            }
            // Operators are static, so CreateDelegate is given no target object.
            return FSharpOption<Converter<T, S>>.Some(
                (Converter<T, S>)Delegate.CreateDelegate(typeof(Converter<T, S>), mi.Value));
        }

        internal static unsafe T[] ConvertXlOperToArray<T>(Converter<XlInterop.XlValue, T> convT, XlInterop.XlOper12* xlOperPtr)
        {
            // The operand is first decoded into XlData, whose case decides the shape: vector,
            // two-dimensional block or scalar.
            XlInterop.XlData data = XlInterop.convertToXlData(xlOperPtr);

            XlInterop.XlData.XlVector vector = data as XlInterop.XlData.XlVector;
            if (vector != null)
            {
                return Array.ConvertAll(vector.Item, convT);
            }

            XlInterop.XlData.XlArray2D array2D = data as XlInterop.XlData.XlArray2D;
            if (array2D != null)
            {
                XlInterop.XlValue[,] values = array2D.Item;
                int rows = values.GetLength(0);
                int cols = values.GetLength(1);
                // A 2D block becomes a flat array only if it is one row or one column: a 1x3 or a
                // 3x1 range both give three elements, while a 2x2 range reaches the throw below. A
                // 1x1 block is handled by this row branch.
                if (rows == 1)
                {
                    T[] rowResult = new T[cols];
                    for (int j = 0; j < cols; j++)
                    {
                        rowResult[j] = convT(values[0, j]);
                    }
                    return rowResult;
                }
                if (cols == 1)
                {
                    T[] colResult = new T[rows];
                    for (int i = 0; i < rows; i++)
                    {
                        colResult[i] = convT(values[i, 0]);
                    }
                    return colResult;
                }
                throw new ArgumentException("Excel data could not be converted to 'T[]");
            }

            // Anything that is neither a vector nor a 2D block is taken to be a scalar and becomes
            // a one-element array; the cast throws InvalidCastException if data is some other
            // case.
            XlInterop.XlData.XlScalar scalar = (XlInterop.XlData.XlScalar)data;
            return new T[] { convT(scalar.Item) };
        }

        internal static unsafe XlInterop.XlOper12* ConvertArrayToXlOper<T>(Converter<T, XlInterop.XlValue> convT, FSharpFunc<Unit, Tuple<int, int>> getCallerSize, T[] arr)
        {
            // The caller's shape, not the array length, picks the output layout; getCallerSize is
            // invoked with null as the F# unit value.
            Tuple<int, int> callerSize = getCallerSize.Invoke(null);
            int rows = callerSize.Item1;
            int cols = callerSize.Item2;
            XlInterop.XlValue[] res = Array.ConvertAll(arr, convT);

            // Only a 1x1 caller with exactly one element gets a plain value. A 1x1 caller with
            // three elements still gets a row vector of three through the next test, and a 3x2
            // caller throws whatever the array's length.
            if (rows == 1 && cols == 1 && res.Length == 1)
            {
                return XlInterop.convertXlValueToXlOper(res[0]);
            }
            if (rows == 1)
            {
                return XlInterop.XlOper12.CreateRowVector(res, null);
            }
            if (cols == 1)
            {
                return XlInterop.XlOper12.CreateColVector(res, null);
            }
            throw new ArgumentException("Excel destination range must be row or column vector");
        }

        internal static XlInterop.XlData ConvertArrayToXlData<T>(Converter<T, XlInterop.XlValue> convT, FSharpFunc<Unit, Tuple<int, int>> getCallerSize, T[] arr)
        {
            Tuple<int, int> callerSize = getCallerSize.Invoke(null);
            int rows = callerSize.Item1;
            int cols = callerSize.Item2;
            XlInterop.XlValue[] res = Array.ConvertAll(arr, convT);

            // Same shape rules as ConvertArrayToXlOper, but the result is built in managed XlData,
            // sized by the element count: three values for a 4x1 caller give a 3x1 XlArray2D.
            if (rows == 1 && cols == 1 && res.Length == 1)
            {
                return XlInterop.XlData.NewXlScalar(res[0]);
            }
            if (rows == 1)
            {
                XlInterop.XlValue[,] row = new XlInterop.XlValue[1, res.Length];
                for (int j = 0; j < res.Length; j++)
                {
                    row[0, j] = res[j];
                }
                return XlInterop.XlData.NewXlArray2D(row);
            }
            if (cols == 1)
            {
                XlInterop.XlValue[,] col = new XlInterop.XlValue[res.Length, 1];
                for (int i = 0; i < res.Length; i++)
                {
                    col[i, 0] = res[i];
                }
                return XlInterop.XlData.NewXlArray2D(col);
            }
            throw new ArgumentException("Excel destination range must be row or column vector");
        }

        internal static unsafe T[,] ConvertXlOperTo2DArray<T>(Converter<XlInterop.XlValue, T> convT, XlInterop.XlOper12* xlOper12Ptr)
        {
            // The struct is copied to read its tag and array header; scalar decoding below still
            // goes through the original pointer.
            XlInterop.XlOper12 input = *xlOper12Ptr;

            switch (input.XType)
            {
                case XlInterop.XlType12.XlTypeNum:
                case XlInterop.XlType12.XlTypeStr:
                case XlInterop.XlType12.XlTypeBool:
                case XlInterop.XlType12.XlTypeErr:
                case XlInterop.XlType12.XlTypeMissing:
                case XlInterop.XlType12.XlTypeNil:
                    {
                        // A scalar operand is read in place by reinterpreting the XlOper12 pointer
                        // as an XlVal12 pointer, then wrapped into a 1x1 result.
                        XlInterop.XlValue value = XlInterop.convertToXlValue((XlInterop.XlVal12*)xlOper12Ptr);
                        T[,] single = new T[1, 1];
                        single[0, 0] = convT(value);
                        return single;
                    }
                case XlInterop.XlType12.XlTypeMulti:
                    {
                        XlInterop.XlArray12 xArray = input.XArray;
                        int rows = xArray.Rows;
                        int cols = xArray.Cols;
                        // Elements are stored row-major, so cell (i, j) sits at offset i * cols +
                        // j; in a 2x3 array, cell (1, 2) is element 5.
                        XlInterop.XlVal12* data = (XlInterop.XlVal12*)xArray.Data;
                        T[,] result = new T[rows, cols];
                        for (int i = 0; i < rows; i++)
                        {
                            for (int j = 0; j < cols; j++)
                            {
                                result[i, j] = convT(XlInterop.convertToXlValue(data + (i * cols + j)));
                            }
                        }
                        return result;
                    }
                // Every other type tag, including an integer or a range reference, is rejected.
                default:
                    throw new ArgumentException("Excel data could not be converted to 'T[,]");
            }
        }

        internal static unsafe XlInterop.XlOper12* ConvertArray2DToXlOper<T>(Converter<T, XlInterop.XlValue> convT, T[,] arr, int rows, int cols, Unit unitVar)
        {
            // The rows and cols arguments only matter for transposing: a one-column array bound
            // for a single-row target becomes a row vector, so rows = 1 with a 3x1 array gives a
            // row of three. A 1x1 array with rows = 1 becomes a row vector of one.
            if (rows == 1 && arr.GetLength(1) == 1)
            {
                int length = arr.GetLength(0);
                XlInterop.XlValue[] row = new XlInterop.XlValue[length];
                for (int i = 0; i < length; i++)
                {
                    row[i] = convT(arr[i, 0]);
                }
                return XlInterop.XlOper12.CreateRowVector(row, null);
            }

            // The mirror case: a single-row array bound for a single-column target becomes a
            // column vector.
            if (cols == 1 && arr.GetLength(0) == 1)
            {
                int length = arr.GetLength(1);
                XlInterop.XlValue[] col = new XlInterop.XlValue[length];
                for (int i = 0; i < length; i++)
                {
                    col[i] = convT(arr[0, i]);
                }
                return XlInterop.XlOper12.CreateColVector(col, null);
            }

            // In every other case the array keeps its own shape, whatever rows and cols say.
            int arrRows = arr.GetLength(0);
            int arrCols = arr.GetLength(1);
            XlInterop.XlValue[,] values = new XlInterop.XlValue[arrRows, arrCols];
            for (int i = 0; i < arrRows; i++)
            {
                for (int j = 0; j < arrCols; j++)
                {
                    values[i, j] = convT(arr[i, j]);
                }
            }
            return XlInterop.XlOper12.CreateArray(values, null);
        }

        /// <summary>
        /// Holds the built-in converter for one pair T to S. Each closed generic type has its own
        /// static field, so the pair itself is the lookup key. The static constructor runs once per
        /// pair before first access and seeds identity and enum conversions; every other pair stays
        /// None until XlConverter.Add stores one.
        /// </summary>
        internal class __XlConverter<T, S>
        {
            internal static FSharpOption<Converter<T, S>> value;

            static __XlConverter()
            {
                Type t = typeof(T);
                Type s = typeof(S);
                if (t == s)
                {
                    // The boxing round trip lets the compiler accept T as S, which is valid
                    // because the two types are equal at run time.
                    value = FSharpOption<Converter<T, S>>.Some(input => (S)(object)input);
                }
                else if (t == typeof(XlInterop.XlValue) && s.IsEnum &&
                         s.GetEnumUnderlyingType() == typeof(int))
                {
                    value = FSharpOption<Converter<T, S>>.Some(input =>
                    {
                        XlInterop.XlValue xlValue = (XlInterop.XlValue)(object)input;
                        XlInterop.XlValue.XlNumeric num = xlValue as XlInterop.XlValue.XlNumeric;
                        if (num != null)
                        {
                            // A number is truncated to int before the lookup, so 2.9 selects the
                            // member with value 2; an int with no named member still yields an
                            // enum holding that number.
                            return (S)Enum.ToObject(s, (int)num.Item);
                        }
                        XlInterop.XlValue.XlString str = xlValue as XlInterop.XlValue.XlString;
                        if (str != null)
                        {
                            // Enum.Parse is case-sensitive here and accepts a member name, a
                            // numeric string or a comma-separated list of names; text that matches
                            // none throws.
                            return (S)Enum.Parse(s, str.Item);
                        }
                        // Booleans, errors and the other XlValue cases cannot become an enum.
                        throw new ArgumentException("Could not convert XlValue to enum");
                    });
                }
                else if (t.IsEnum && s == typeof(XlInterop.XlValue))
                {
                    // An enum goes back to Excel as text, its name or its number when no member
                    // matches, so it reads back through the XlString branch above.
                    value = FSharpOption<Converter<T, S>>.Some(
                        input => (S)(object)XlInterop.XlValue.NewXlString(input.ToString()));
                }
                else
                {
                    value = null;
                }
            }

            internal static FSharpOption<Converter<T, S>> Value
            {
                get { return __XlConverter<T, S>.value; }
                // In this setter the qualified name is the static field and the bare value is the
                // incoming argument.
                set { __XlConverter<T, S>.value = value; }
            }
        }

        /// <summary>
        /// User-registered converter for T to S, kept apart from the built-in slot, so removing a
        /// custom converter brings back the built-in behaviour instead of losing it.
        /// </summary>
        internal class __XlCustomConverter<T, S>
        {
            internal static FSharpOption<Converter<T, S>> value = null;

            internal static FSharpOption<Converter<T, S>> Value
            {
                get { return __XlCustomConverter<T, S>.value; }
                set { __XlCustomConverter<T, S>.value = value; }
            }
        }

        internal class XlCustomConverter
        {
            /// <summary>
            /// Records the pairs registered through Add(MethodInfo), so Reset knows which generic
            /// slots to clear; pairs set directly through Add&lt;a, b&gt; are not recorded here.
            /// </summary>
            internal List<Tuple<Type, Type>> customConverters = new List<Tuple<Type, Type>>();

            internal static XlCustomConverter instance = new XlCustomConverter();

            internal static int instanceInitState;

            internal static XlCustomConverter Instance
            {
                get { return instance; }
            }

            internal void Add<a, b>(Converter<a, b> f)
            {
                // Replaces any custom converter already registered for the pair.
                __XlCustomConverter<a, b>.Value = FSharpOption<Converter<a, b>>.Some(f);
            }

            /// <summary>
            /// Registers a static one-parameter method as the custom converter from its parameter
            /// type to its return type. Those types are known only at run time, so the generic
            /// Add&lt;a, b&gt; is reached through a compiled expression; supplying type arguments
            /// makes Expression.Call bind to the generic overload.
            /// </summary>
            internal void Add(MethodInfo m)
            {
                Type paramTy = m.GetParameters()[0].ParameterType;
                Type returnTy = m.ReturnType;
                Type convTy = typeof(Converter<,>).MakeGenericType(new[] { paramTy, returnTy });
                // With no target, CreateDelegate requires m to be static and to fit Converter's
                // shape; otherwise it throws before anything is registered.
                Delegate convT = Delegate.CreateDelegate(convTy, m);
                ConstantExpression constaddConverter = Expression.Constant(this, typeof(XlCustomConverter));
                MethodCallExpression calladdConverter =
                    Expression.Call(constaddConverter, "Add", new[] { paramTy, returnTy },
                        new Expression[] { Expression.Constant(convT) });

                // The lambda takes no parameters because the instance and the delegate are both
                // embedded as constants.
                Delegate addConverterD = Expression.Lambda(calladdConverter).Compile();
                addConverterD.DynamicInvoke();
                // Tuple compares by value, so registering the same pair twice overwrites the slot
                // but leaves one list entry.
                if (!customConverters.Contains(new Tuple<Type, Type>(paramTy, returnTy)))
                {
                    customConverters.Add(new Tuple<Type, Type>(paramTy, returnTy));
                }
            }

            internal FSharpOption<Converter<T, S>> Get<T, S>()
            {
                return __XlCustomConverter<T, S>.Value;
            }

            internal void Remove<T, S>()
            {
                __XlCustomConverter<T, S>.Value = null;
            }

            /// <summary>
            /// Uses the same expression approach as Add(MethodInfo): two type arguments and no
            /// arguments bind the call to Remove&lt;T, S&gt;. The recorded list is left untouched.
            /// </summary>
            internal void Remove(Type fromType, Type toType)
            {
                ConstantExpression constremoveConverter = Expression.Constant(this, typeof(XlCustomConverter));

                MethodCallExpression callremoveConverter =
                    Expression.Call(constremoveConverter, "Remove", new[] { fromType, toType }, new Expression[0]);

                Delegate removeConverterD = Expression.Lambda(callremoveConverter).Compile();
                removeConverterD.DynamicInvoke();
            }

            internal void Reset()
            {
                // Remove(Type, Type) does not modify customConverters, so iterating the list here
                // is allowed; it is cleared only after every recorded slot is back to None.
                foreach (Tuple<Type, Type> converter in customConverters)
                {
                    Remove(converter.Item1, converter.Item2);
                }
                customConverters.Clear();
            }
        }

        internal partial class XlConverter
        {
            internal static XlConverter instance = new XlConverter();

            internal static XlConverter Instance
            {
                get { return instance; }
            }

            /// <summary>
            /// _getCallerSize is called each time the returned function runs, not when it is
            /// created, so the size reflects the call in progress.
            /// </summary>
            private static FSharpFunc<Unit, Tuple<int, int>> DefaultCallerSize()
            {
                return FSharpFunc<Unit, Tuple<int, int>>.FromConverter(unit => _getCallerSize());
            }

            /// <summary>
            /// Calls a generic instance method of this converter by name with run-time type
            /// arguments, compiling a fresh lambda on every call. Arguments must be expressions,
            /// usually constants, and the method's return type must match TResult for the delegate
            /// cast to succeed.
            /// </summary>
            private TResult InvokeByName<TResult>(string methodName, Type[] typeArguments, params Expression[] arguments)
            {
                ConstantExpression constConv = Expression.Constant(this, typeof(XlConverter));
                MethodCallExpression call = Expression.Call(constConv, methodName, typeArguments, arguments);
                Func<TResult> converterD = (Func<TResult>)Expression.Lambda(call).Compile();
                return converterD.Invoke();
            }

            internal void Add<c, d>(Converter<c, d> f)
            {
                // Overwrites the built-in slot for the pair, including one seeded by
                // __XlConverter's static constructor.
                __XlConverter<c, d>.Value = FSharpOption<Converter<c, d>>.Some(f);
            }

            internal bool DirectConverterExists(Type fromType, Type toType)
            {
                // With type arguments and no arguments the by-name call binds to
                // DirectConverterExists<T, S>. Only the built-in slot is checked, never the custom
                // one.
                return InvokeByName<bool>("DirectConverterExists", new[] { fromType, toType });
            }

            internal bool DirectConverterExists<T, S>()
            {
                return __XlConverter<T, S>.Value != null;
            }

            internal FSharpOption<Converter<a, b>> Get<a, b>(Type fromType, Type toType)
            {
                // Reads the built-in slot of a pair named by Type objects through the static Value
                // getter of the closed __XlConverter type.
                Type sourceType = typeof(__XlConverter<,>).MakeGenericType(new[] { fromType, toType });

                MethodCallExpression callGetDirectConverter =
                    Expression.Call(sourceType, "get_Value", null, new Expression[0]);

                // The compiled lambda returns FSharpOption<Converter<fromType, toType>>, so a and
                // b must be exactly those types or the cast throws.
                Func<FSharpOption<Converter<a, b>>> converterD =
                    (Func<FSharpOption<Converter<a, b>>>)Expression.Lambda(callGetDirectConverter).Compile();
                return converterD.Invoke();
            }

            internal Converter<T[], XlInterop.XlData> GetFromArray1DConverterIntoXlData<T>(Converter<T, XlInterop.XlValue> convT,
                                                                                          FSharpFunc<Unit, Tuple<int, int>> getCallerSize)
            {
                // getCallerSize is captured, not invoked, so every conversion queries the caller's
                // size when it runs.
                return new Converter<T[], XlInterop.XlData>(input => ConvertArrayToXlData(convT, getCallerSize, input));
            }

            internal Converter<T[,], XlInterop.XlData> GetFromArray2DConverterIntoXlData<T>(Converter<T, XlInterop.XlValue> convT,
                                                                                           FSharpFunc<Unit, Tuple<int, int>> getCallerSize)
            {
                // Same deferral of the caller-size query for two-dimensional arrays.
                return new Converter<T[,], XlInterop.XlData>(input => ConvertArray2DToXlData(convT, getCallerSize, input));
            }

            // The converter T -> S: a custom one if registered, otherwise the built-in one
            internal FSharpOption<Converter<T, S>> GetCustomOrBuiltConverter<T, S>()
            {
                FSharpOption<Converter<T, S>> custom = __XlCustomConverter<T, S>.Value;
                if (custom == null)
                {
                    return __XlConverter<T, S>.Value;
                }
                return custom;
            }

            // The converter T -> XlData -> S
            internal FSharpOption<Converter<T, S>> GetViaXlData<T, S>()
            {
                FSharpOption<Converter<T, XlInterop.XlData>> xlDataOpt = GetCustomOrBuiltConverter<T, XlInterop.XlData>();
                FSharpOption<Converter<XlInterop.XlData, S>> optT = GetCustomOrBuiltConverter<XlInterop.XlData, S>();

                // Each leg is chosen on its own, custom before built-in, and a missing leg makes
                // the whole composition None. The legs are read now, so later registrations don't
                // change the returned delegate.
                if (xlDataOpt != null && optT != null)
                {
                    Converter<XlInterop.XlData, S> g = optT.Value;
                    Converter<T, XlInterop.XlData> f = xlDataOpt.Value;
                    return FSharpOption<Converter<T, S>>.Some(input => g(f(input)));
                }
                return null;
            }

            // The converter T -> XlValue -> S
            internal FSharpOption<Converter<T, S>> GetViaXlValue<T, S>()
            {
                FSharpOption<Converter<T, XlInterop.XlValue>> convXOpt = GetCustomOrBuiltConverter<T, XlInterop.XlValue>();
                FSharpOption<Converter<XlInterop.XlValue, S>> convTOpt = GetCustomOrBuiltConverter<XlInterop.XlValue, S>();

                // For IntPtr to an int-based enum, the enum reader seeded by __XlConverter's
                // static constructor can serve as the second leg.
                if (convXOpt != null && convTOpt != null)
                {
                    Converter<XlInterop.XlValue, S> convT = convTOpt.Value;
                    Converter<T, XlInterop.XlValue> convX = convXOpt.Value;
                    return FSharpOption<Converter<T, S>>.Some(input => convT(convX(input)));
                }
                return null;
            }

            internal FSharpOption<Converter<IntPtr, T>> GetConverterIntoArray<T>()
            {
                Type t = typeof(T);
                FSharpChoice<Unit, Unit, Unit> rank = ClassifyArrayRank(t);
                // For T = double[,], the element type double and T itself become the type
                // arguments of GetToArray2DConverter_; a rank-3 array or a non-array gives None.
                if (rank.IsChoice1Of3)
                {
                    Type converterType = t.GetElementType();
                    return InvokeByName<FSharpOption<Converter<IntPtr, T>>>(
                        "GetToArray2DConverter_", new[] { converterType, t });
                }
                if (rank.IsChoice2Of3)
                {
                    Type converterType = t.GetElementType();
                    return InvokeByName<FSharpOption<Converter<IntPtr, T>>>(
                        "GetToArray1DConverter_", new[] { converterType, t });
                }
                return null;
            }

            private IEnumerable<FSharpOption<Converter<T, XlInterop.XlData>>> ToXlDataConverterSequence<T>(FSharpFunc<Unit, Tuple<int, int>> getCallerSize)
            {
                // Priority: custom T to XlValue wrapped as a scalar, custom T to XlData, built-in
                // T to XlValue as a scalar, built-in T to XlData, then element-wise array
                // conversion. Each step runs only after earlier ones have been consumed, so the
                // array converter is never built when a direct one exists.
                FSharpOption<Converter<T, XlInterop.XlValue>> customValue = __XlCustomConverter<T, XlInterop.XlValue>.Value;
                if (customValue != null)
                {
                    Converter<T, XlInterop.XlValue> f = customValue.Value;
                    yield return FSharpOption<Converter<T, XlInterop.XlData>>.Some(
                        input => XlInterop.XlData.NewXlScalar(f(input)));
                }

                FSharpOption<Converter<T, XlInterop.XlData>> customData = __XlCustomConverter<T, XlInterop.XlData>.Value;
                if (customData != null)
                {
                    yield return FSharpOption<Converter<T, XlInterop.XlData>>.Some(customData.Value);
                }

                FSharpOption<Converter<T, XlInterop.XlValue>> builtValue = __XlConverter<T, XlInterop.XlValue>.Value;
                if (builtValue != null)
                {
                    Converter<T, XlInterop.XlValue> f = builtValue.Value;
                    yield return FSharpOption<Converter<T, XlInterop.XlData>>.Some(
                        input => XlInterop.XlData.NewXlScalar(f(input)));
                }

                FSharpOption<Converter<T, XlInterop.XlData>> builtData = __XlConverter<T, XlInterop.XlData>.Value;
                if (builtData != null)
                {
                    yield return FSharpOption<Converter<T, XlInterop.XlData>>.Some(builtData.Value);
                }

                // For a non-array T this yields None, which the consumer's null test skips.
                yield return GetConverterFromArrayIntoXlData<T>(getCallerSize);
            }

            internal FSharpOption<Converter<S, XlInterop.XlData>> GetExplicitConverterViaFromIntoXlData<T, S>(FSharpFunc<Unit, Tuple<int, int>> getCallerSize)
            {
                // Here T is the intermediate type P and S the original type: S becomes T through
                // either type's operator, then T becomes XlData through the first available step
                // of ToXlDataConverterSequence. Callers reach this method by name with the type
                // arguments [P, original].
                FSharpOption<Converter<T, XlInterop.XlData>> f =
                    ToXlDataConverterSequence<T>(getCallerSize).FirstOrDefault(x => x != null);
                // getExplicitConverter<S, T> searches the operators of both S and T, in the order
                // set by ExplicitMethodSequence.
                FSharpOption<Converter<S, T>> g = getExplicitConverter<S, T>();

                if (f != null && g != null)
                {
                    Converter<S, T> explicitConverter = g.Value;
                    Converter<T, XlInterop.XlData> toXlData = f.Value;
                    return FSharpOption<Converter<S, XlInterop.XlData>>.Some(input => toXlData(explicitConverter(input)));
                }
                return null;
            }

            internal FSharpOption<Converter<IntPtr, T>> GetExplicitConverterInto<T>()
            {
                Type t = typeof(T);

                // The candidate types P are those T declares an operator from; each candidate is
                // tried through GetExplicitConverterViaInto<P, T>, reached by name.
                IEnumerable<Type> explTypeList = getExplicitConversionSources(t);

                // For code simplicity, we want to match on (System.Array | S) types
                // So we create the IEnumerable with the three possibilities
                IEnumerable<Type> arrayOfArrayOfTypes = explTypeList.Where(x => ClassifyArrayRank(x).IsChoice1Of3);
                IEnumerable<Type> arrayOfTypes = explTypeList.Where(x => ClassifyArrayRank(x).IsChoice2Of3);
                IEnumerable<Type> valTypes = explTypeList.Where(x => ClassifyArrayRank(x).IsChoice3Of3);

                // Order is 2D arrays, then 1D arrays, then everything else, and the first non-None
                // result wins; Select is lazy, so no further candidate is tried once one succeeds.
                return arrayOfArrayOfTypes
                    .Concat(arrayOfTypes)
                    .Concat(valTypes)
                    .Select(s => InvokeByName<FSharpOption<Converter<IntPtr, T>>>(
                        "GetExplicitConverterViaInto", new[] { s, t }))
                    .FirstOrDefault(x => x != null);
            }

            internal FSharpOption<Converter<T, IntPtr>> GetExplicitConverterFrom<T>([OptionalArgument] FSharpOption<FSharpFunc<Unit, Tuple<int, int>>> getCallerSize)
            {
                // A None getCallerSize is replaced by DefaultCallerSize(), and the function is
                // embedded as a constant expression so it can be passed to the by-name call.
                FSharpFunc<Unit, Tuple<int, int>> callerSize = Operators.DefaultArg(getCallerSize, DefaultCallerSize());
                Expression callerExpr = Expression.Constant(callerSize, typeof(FSharpFunc<Unit, Tuple<int, int>>));

                // source
                Type t = typeof(T);

                // The candidates are the types T declares an operator into; each is tried through
                // GetExplicitConverterViaFrom<P, T> in the same array-first order as
                // GetExplicitConverterInto.
                IEnumerable<Type> explTypeList = getExplicitConversionTargets(t);

                IEnumerable<Type> arrayOfArrayOfTypes = explTypeList.Where(x => ClassifyArrayRank(x).IsChoice1Of3);
                IEnumerable<Type> arrayOfTypes = explTypeList.Where(x => ClassifyArrayRank(x).IsChoice2Of3);
                IEnumerable<Type> valTypes = explTypeList.Where(x => ClassifyArrayRank(x).IsChoice3Of3);

                return arrayOfArrayOfTypes
                    .Concat(arrayOfTypes)
                    .Concat(valTypes)
                    .Select(s => InvokeByName<FSharpOption<Converter<T, IntPtr>>>(
                        "GetExplicitConverterViaFrom", new[] { s, t }, callerExpr))
                    .FirstOrDefault(x => x != null);
            }

            internal FSharpOption<Converter<T, XlInterop.XlData>> GetExplicitConverterFromIntoXlData<T>(FSharpFunc<Unit, Tuple<int, int>> getCallerSize)
            {
                // Same search as GetExplicitConverterFrom, but each candidate goes through
                // GetExplicitConverterViaFromIntoXlData<P, T>, so the result ends in XlData; here
                // getCallerSize is required, not defaulted.
                Expression callerExpr = Expression.Constant(getCallerSize, typeof(FSharpFunc<Unit, Tuple<int, int>>));

                // source
                Type t = typeof(T);

                IEnumerable<Type> explTypeList = getExplicitConversionTargets(t);

                IEnumerable<Type> arrayOfArrayOfTypes = explTypeList.Where(x => ClassifyArrayRank(x).IsChoice1Of3);
                IEnumerable<Type> arrayOfTypes = explTypeList.Where(x => ClassifyArrayRank(x).IsChoice2Of3);
                IEnumerable<Type> valTypes = explTypeList.Where(x => ClassifyArrayRank(x).IsChoice3Of3);

                return arrayOfArrayOfTypes
                    .Concat(arrayOfTypes)
                    .Concat(valTypes)
                    .Select(s => InvokeByName<FSharpOption<Converter<T, XlInterop.XlData>>>(
                        "GetExplicitConverterViaFromIntoXlData", new[] { s, t }, callerExpr))
                    .FirstOrDefault(x => x != null);
            }

            // Converters
            // ----------
            internal FSharpOption<Converter<T, IntPtr>> GetConverterFromArray<T>([OptionalArgument] FSharpOption<FSharpFunc<Unit, Tuple<int, int>>> getCallerSize)
            {
                FSharpFunc<Unit, Tuple<int, int>> callerSize = Operators.DefaultArg(getCallerSize, DefaultCallerSize());
                Type t = typeof(T);
                Expression callerExpr = Expression.Constant(callerSize, typeof(FSharpFunc<Unit, Tuple<int, int>>));

                FSharpChoice<Unit, Unit, Unit> rank = ClassifyArrayRank(t);
                // For an array T, the element type and T become the type arguments of the matching
                // GetFrom...Converter_ method, called with the caller-size function; non-arrays
                // and rank three or more give None.
                if (rank.IsChoice1Of3)
                {
                    Type converterType = t.GetElementType();
                    return InvokeByName<FSharpOption<Converter<T, IntPtr>>>(
                        "GetFromArray2DConverter_", new[] { converterType, t }, callerExpr);
                }
                if (rank.IsChoice2Of3)
                {
                    Type converterType = t.GetElementType();
                    return InvokeByName<FSharpOption<Converter<T, IntPtr>>>(
                        "GetFromArray1DConverter_", new[] { converterType, t }, callerExpr);
                }
                return null;
            }

            internal FSharpOption<Converter<T, XlInterop.XlData>> GetConverterFromArrayIntoXlData<T>(FSharpFunc<Unit, Tuple<int, int>> getCallerSize)
            {
                Type t = typeof(T);
                Expression callerExpr = Expression.Constant(getCallerSize, typeof(FSharpFunc<Unit, Tuple<int, int>>));

                FSharpChoice<Unit, Unit, Unit> rank = ClassifyArrayRank(t);
                // Trace for T = double[]: the element type is double, so
                // GetFromArray1DConverterIntoXlData_<double, double[]> is called. Its second leg,
                // __XlConverter<double[], double[]>, is the identity seeded by the static
                // constructor, so the array reaches ConvertArrayToXlData unchanged, provided a
                // double-to-XlValue converter exists.
                if (rank.IsChoice1Of3)
                {
                    Type converterType = t.GetElementType();
                    return InvokeByName<FSharpOption<Converter<T, XlInterop.XlData>>>(
                        "GetFromArray2DConverterIntoXlData_", new[] { converterType, t }, callerExpr);
                }
                if (rank.IsChoice2Of3)
                {
                    Type converterType = t.GetElementType();
                    return InvokeByName<FSharpOption<Converter<T, XlInterop.XlData>>>(
                        "GetFromArray1DConverterIntoXlData_", new[] { converterType, t }, callerExpr);
                }
                return null;
            }

            /// <summary>
            /// Priority list for decoding a pointer into T. Compositions through XlValue or XlData
            /// come early only when the user registered their second leg, so a custom leg outranks
            /// a built-in direct converter; otherwise they come after it. Any step may give None,
            /// and laziness keeps later steps from being computed once one succeeds.
            /// </summary>
            private IEnumerable<FSharpOption<Converter<IntPtr, T>>> IntoConverterSequence<T>()
            {
                // (InfoFromXl, T) custom
                yield return __XlCustomConverter<IntPtr, T>.Value;

                // (InfoFromXl, ToXlValue, T) with a custom converter from XlValue
                if (__XlCustomConverter<XlInterop.XlValue, T>.Value != null)
                {
                    // Can still be None if no IntPtr-to-XlValue leg exists; the sequence then
                    // moves on.
                    yield return GetViaXlValue<IntPtr, T>();
                }

                // (InfoFromXl, ToXlData, T) with a custom converter from XlData
                if (__XlCustomConverter<XlInterop.XlData, T>.Value != null)
                {
                    yield return GetViaXlData<IntPtr, T>();
                }

                // (InfoFromXl, T) built-in
                yield return __XlConverter<IntPtr, T>.Value;

                // (InfoFromXl, ToXlValue, T)
                yield return GetViaXlValue<IntPtr, T>();

                // (InfoFromXl, ToXlData, T)
                yield return GetViaXlData<IntPtr, T>();

                // (InfoFromXl, T[], T)
                yield return GetConverterIntoArray<T>();

                // (InfoFromXl, P, T)
                yield return GetExplicitConverterInto<T>();
            }

            internal FSharpOption<Converter<IntPtr, T>> GetConverterInto<T>()
            {
                // None when no step in the sequence produces a converter.
                return IntoConverterSequence<T>().FirstOrDefault(x => x != null);
            }

            /// <summary>
            /// Mirror of IntoConverterSequence for encoding T into a pointer; the array and
            /// operator steps are given null, which makes them use DefaultCallerSize.
            /// </summary>
            private IEnumerable<FSharpOption<Converter<T, IntPtr>>> FromConverterSequence<T>()
            {
                // (T, InfoFromXl) custom
                yield return __XlCustomConverter<T, IntPtr>.Value;

                // (T, FromXlValue, InfoFromXl) with a custom converter into XlValue
                if (__XlCustomConverter<T, XlInterop.XlValue>.Value != null)
                {
                    yield return GetViaXlValue<T, IntPtr>();
                }

                // (T, ToXlData, InfoFromXl) with a custom converter into XlData
                if (__XlCustomConverter<T, XlInterop.XlData>.Value != null)
                {
                    yield return GetViaXlData<T, IntPtr>();
                }

                // (T, InfoFromXl) built-in
                yield return __XlConverter<T, IntPtr>.Value;

                // (T, FromXlValue, InfoFromXl)
                yield return GetViaXlValue<T, IntPtr>();

                // (T, ToXlData, InfoFromXl)
                yield return GetViaXlData<T, IntPtr>();

                // (T[], InfoFromXl, T)
                yield return GetConverterFromArray<T>(null);

                // (P, InfoFromXl, T)
                yield return GetExplicitConverterFrom<T>(null);
            }

            internal FSharpOption<Converter<T, IntPtr>> GetConverterFrom<T>()
            {
                return FromConverterSequence<T>().FirstOrDefault(x => x != null);
            }

            /// <summary>
            /// S is the element type and T the array type. The first leg turns T into S[] and is
            /// the identity when T is S[]; the elements are then converted by the
            /// custom-or-built-in S-to-XlValue converter and laid out by the caller's shape.
            /// </summary>
            internal FSharpOption<Converter<T, XlInterop.XlData>> GetFromArray1DConverterIntoXlData_<S, T>(FSharpFunc<Unit, Tuple<int, int>> getCallerSize)
            {
                FSharpOption<Converter<S, XlInterop.XlValue>> f = GetCustomOrBuiltConverter<S, XlInterop.XlValue>();
                FSharpOption<Converter<T, S[]>> g = __XlConverter<T, S[]>.Value;
                if (f != null && g != null)
                {
                    Converter<T, S[]> toArray = g.Value;
                    Converter<S[], XlInterop.XlData> c = GetFromArray1DConverterIntoXlData<S>(f.Value, getCallerSize);
                    return FSharpOption<Converter<T, XlInterop.XlData>>.Some(input => c(toArray(input)));
                }
                return null;
            }

            internal FSharpOption<Converter<T, XlInterop.XlData>> GetFromArray2DConverterIntoXlData_<S, T>(FSharpFunc<Unit, Tuple<int, int>> getCallerSize)
            {
                FSharpOption<Converter<S, XlInterop.XlValue>> f = GetCustomOrBuiltConverter<S, XlInterop.XlValue>();
                // Same construction for two-dimensional arrays, with T into S[,] as the first leg.
                FSharpOption<Converter<T, S[,]>> g = __XlConverter<T, S[,]>.Value;
                if (f != null && g != null)
                {
                    Converter<T, S[,]> toArray = g.Value;
                    Converter<S[,], XlInterop.XlData> c = GetFromArray2DConverterIntoXlData<S>(f.Value, getCallerSize);
                    return FSharpOption<Converter<T, XlInterop.XlData>>.Some(input => c(toArray(input)));
                }
                return null;
            }

            /// <summary>
            /// Tries every step of ToXlDataConverterSequence first, with explicit-operator
            /// compositions as the last resort.
            /// </summary>
            private IEnumerable<FSharpOption<Converter<T, XlInterop.XlData>>> XlDataConverterSequence<T>(FSharpFunc<Unit, Tuple<int, int>> getCallerSize)
            {
                // T into XlValue, then into XlData; T into XlData; T[,] or T[] into XlData
                foreach (FSharpOption<Converter<T, XlInterop.XlData>> converter in ToXlDataConverterSequence<T>(getCallerSize))
                {
                    yield return converter;
                }

                // T explicitly into P, then into XlData
                yield return GetExplicitConverterFromIntoXlData<T>(getCallerSize);
            }

            internal FSharpOption<Converter<T, XlInterop.XlData>> GetConverterFromTtoObject<T>(FSharpFunc<Unit, Tuple<int, int>> getCallerSize)
            {
                // None when no step of XlDataConverterSequence applies.
                return XlDataConverterSequence<T>(getCallerSize).FirstOrDefault(x => x != null);
            }

            /// <summary>
            /// Returns (rows, columns) of an operand: one by one for any scalar type, otherwise the
            /// inclusive bounds of a reference or the dimensions of an array.
            /// </summary>
            internal static unsafe Tuple<int, int> getXlOper12Size(XlInterop.XlOper12* ptr)
            {
                XlInterop.XlOper12 input = *ptr;

                switch (input.XType)
                {
                    case XlInterop.XlType12.XlTypeNum:
                    case XlInterop.XlType12.XlTypeStr:
                    case XlInterop.XlType12.XlTypeBool:
                    case XlInterop.XlType12.XlTypeErr:
                    case XlInterop.XlType12.XlTypeMissing:
                    case XlInterop.XlType12.XlTypeNil:
                    case XlInterop.XlType12.XlTypeInt:
                        return new Tuple<int, int>(1, 1);
                    case XlInterop.XlType12.XlTypeSRef:
                        // Bounds are inclusive, so rows 2 to 5 and columns 1 to 3 give (4, 3).
                        return new Tuple<int, int>(input.XSRef.Ref.RowLast - input.XSRef.Ref.RowFirst + 1,
                                                   input.XSRef.Ref.ColLast - input.XSRef.Ref.ColFirst + 1);
                    case XlInterop.XlType12.XlTypeMulti:
                        return new Tuple<int, int>(input.XArray.Rows, input.XArray.Cols);
                    case XlInterop.XlType12.XlTypeRef12:
                        // The size comes from the Refs bounds of the structure LpMRef points to,
                        // measured inclusively as above.
                        XlInterop.XlMRef12 xMRef = *(XlInterop.XlMRef12*)input.XMRef.LpMRef;
                        return new Tuple<int, int>(xMRef.Refs.RowLast - xMRef.Refs.RowFirst + 1,
                                                   xMRef.Refs.ColLast - xMRef.Refs.ColFirst + 1);
                    default:
                        // Any other type tag is rejected, with the method name as the message.
                        throw new ArgumentException("getXlOper12Size");
                }
            }
        }
    }
}
