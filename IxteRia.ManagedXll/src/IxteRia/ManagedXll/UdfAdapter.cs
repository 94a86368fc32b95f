/*
 * Turns public members of loaded assemblies into worksheet functions. toXlMember sorts each
 * reflected member into an XlMember case. For each case, getUdfInfo builds the registration text
 * and getXlDelegateInfo compiles an expression-tree delegate. That delegate takes raw IntPtr
 * arguments, converts them with XlConverter "into" converters, calls the member, and converts the
 * result or any caught exception back with a "from" converter. getRegInfo pairs the two halves,
 * and UdfPublisher.ReloadAssemblies runs the pass: it loads the configured DLLs, resets and
 * refills the custom converter registry, builds every registration, then numbers and de-duplicates
 * labels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

using static IxteRia.ManagedXll.XlConversion;



namespace IxteRia.ManagedXll
{
    #region UdfAdapter
    internal static partial class UdfAdapter
    {
        #region Constants
        /// <summary>
        /// Read from the add-in setup on each access. The async and observable builders embed the
        /// value as an expression constant when they build a delegate, so a later change reaches
        /// only delegates built after it.
        /// </summary>
        internal static string rtdProgId
        {
            get
            {
                return global::Bootstrap.AddInSetup.ProgId;
            }
        }
        #endregion

        #region Converters
        /// <summary>
        /// Builds, without running it, a call to the generic GetConverterFrom&lt;fromType&gt;() on
        /// the shared converter instance. The existence checks compile and run this call at once.
        /// convertFrom instead embeds it inside a larger tree, so there the lookup happens again
        /// every time the compiled worksheet function runs.
        /// </summary>
        internal static MethodCallExpression getConverterFromExpr(Type fromType)
        {
            // Captured as a constant, so the tree keeps whichever XlConverter.Instance object
            // existed when the tree was built.
            var xlConstant = Expression.Constant(XlConverter.Instance, typeof(XlConverter));
            // fromType becomes the method's type argument. Expression.Call throws while building
            // if no GetConverterFrom with one type parameter and no arguments can be bound.
            return Expression.Call(xlConstant, "GetConverterFrom", new System.Type[] { fromType });
        }

        /// <summary>
        /// The "into" counterpart: a call to GetConverterInto&lt;toType&gt;(), used to turn an
        /// incoming cell pointer into a .NET value.
        /// </summary>
        internal static MethodCallExpression getConverterToExpr(Type toType)
        {
            var xlConstant = Expression.Constant(XlConverter.Instance, typeof(XlConverter));
            return Expression.Call(xlConstant, "GetConverterInto", new System.Type[] { toType });
        }

        /// <summary>
        /// Answers whether a "from" converter exists by compiling a one-line lambda that calls
        /// GetConverterFrom&lt;fromType&gt;() and asks IsSome of the returned F# option. The option
        /// type has to be assembled by reflection because fromType is known only at run time. Each
        /// call compiles a fresh delegate, and classification repeats this for every result type it
        /// checks, so the probe costs far more than it looks.
        /// </summary>
        internal static bool converterFromExists(Type fromType)
        {
            var converterExpr = getConverterFromExpr(fromType);
            // The open FSharpOption<> definition, closed again below over the converter delegate
            // type.
            var optionDef = typeof(FSharpOption<object>).GetGenericTypeDefinition();
            var converterFromLambda = typeof(System.Converter<object, object>).GetGenericTypeDefinition();
            // Assumes a "from" converter has the shape Converter<fromType, IntPtr>: a .NET value
            // in, a cell pointer out. For fromType double this yields
            // FSharpOption<Converter<double, IntPtr>>. It must match GetConverterFrom's real
            // return type, or the call built on the next lines fails.
            var converterFromType = converterFromLambda.MakeGenericType(new System.Type[] { fromType, typeof(System.IntPtr) });
            // get_IsSome is bound as a static method that takes the option as its argument. That
            // form still answers when the lookup returns None, which this file represents as null.
            var isSomeProperty = optionDef.MakeGenericType(new System.Type[] { converterFromType }).GetMethod("get_IsSome");
            // The one-argument Expression.Call overload is the static form, so converterExpr is
            // passed as the argument rather than used as a call target.
            var isSomeExpr = Expression.Call(isSomeProperty, converterExpr);

            var lambda = Expression.Lambda<Func<bool>>(isSomeExpr);
            // Runs the lookup at once. An exception thrown by GetConverterFrom propagates to the
            // caller of this check.
            var res = lambda.Compile().Invoke();
            return res;
        }
        /// <summary>
        /// Same probe in the "into" direction, asking whether a cell pointer can be turned into
        /// toType.
        /// </summary>
        internal static bool converterToExists(Type toType)
        {
            var converterExpr = getConverterToExpr(toType);
            var optionDef = typeof(FSharpOption<object>).GetGenericTypeDefinition();
            var converterToLambda = typeof(System.Converter<object, object>).GetGenericTypeDefinition();
            // The "into" shape is Converter<IntPtr, toType>. For toType string this is
            // Converter<IntPtr, string>.
            var converterToType = converterToLambda.MakeGenericType(new System.Type[] { typeof(System.IntPtr), toType });
            var isSomeProperty = optionDef.MakeGenericType(new System.Type[] { converterToType }).GetMethod("get_IsSome");

            var isSomeExpr = Expression.Call(isSomeProperty, converterExpr);

            var lambda = Expression.Lambda<Func<bool>>(isSomeExpr);
            var res = lambda.Compile().Invoke();
            return res;
        }

        /// <summary>
        /// Returns Some of an expression that reads .Value from a fresh lookup call, after the
        /// existence probe has passed. The lookup in that expression runs again whenever the
        /// enclosing tree runs. None is returned as null, so callers either compare with null or
        /// rely on the converter existing.
        /// </summary>
        internal static FSharpOption<MemberExpression> getConverterFromOption(Type fromType)
        {
            if (converterFromExists(fromType))
            {
                var expr = getConverterFromExpr(fromType);
                // Reading Value on the option yields the Converter delegate itself, which
                // convertFrom then invokes.
                return FSharpOption<MemberExpression>.Some(Expression.Property(expr, "Value"));
            }
            else
            {
                // None is returned as null, the value getRegInfo and the option checks elsewhere
                // test against.
                return null;
            }
        }

        /// <summary>
        /// "Into" counterpart of getConverterFromOption, with the same null-for-None result.
        /// </summary>
        internal static FSharpOption<MemberExpression> getConverterToOption(Type toType)
        {
            if (converterToExists(toType))
            {
                var expr = getConverterToExpr(toType);
                return FSharpOption<MemberExpression>.Some(Expression.Property(expr, "Value"));
            }
            else
            {
                return null;
            }
        }

        /// <summary>The XLOPER12 pointer xlPrm converted into toType; a converter must exist.</summary>
        internal static Expression convertTo(Expression xlPrm, Type toType)
        {
            // Invokes the "into" converter delegate on xlPrm, whose type must be IntPtr. The
            // builders pass one of the Prm lambda parameters here. If no converter exists, reading
            // Value on the null option throws while the tree is being built, not when the function
            // runs.
            return Expression.Invoke(getConverterToOption(toType).Value, xlPrm);
        }

        /// <summary>The value converted into a new XLOPER12 pointer; a converter must exist.</summary>
        internal static Expression convertFrom(Expression value)
        {
            // value.Type selects the converter. A call expression uses the callee's declared
            // return type, and the catch variable uses Exception, so that one converter turns
            // every caught error into the cell result.
            return Expression.Invoke(getConverterFromOption(value.Type).Value, value);
        }

        /// <summary>A type can be read from a cell: a concrete, closed type with an "into" converter.</summary>
        internal static bool isTargetValid(Type f)
        {
            // Examples: int and string pass the shape tests. An interface type fails because it is
            // neither a value type nor a class. An open List<T> fails on
            // ContainsGenericParameters, and a ref int fails on IsByRef. Because &&
            // short-circuits, the costly converter probe runs only for types that passed every
            // cheap test.
            return f.IsByRef == false && ((f.IsValueType) || f.IsClass) && f.IsAbstract == false && f.ContainsGenericParameters == false && f.IsGenericTypeDefinition == false && converterToExists(f);
        }

        /// <summary>A parameter is usable when its type can be read from a cell.</summary>
        internal static bool isParameterValid(ParameterInfo p)
        {
            // out and ref parameters have by-ref types and are therefore rejected by
            // isTargetValid.
            return isTargetValid(p.ParameterType);
        }
        #endregion
        #region Method and Constructor properties
        /// <summary>
        /// fromTypes are values that must be written to cells (results). toTypes must be readable
        /// from cells, such as the declaring type of an instance method. prms are the member's
        /// parameters, and maxParams is the largest count allowed. For example, static double
        /// F(double, int) with fromTypes [double], toTypes [] and maxParams 32 passes when a "from"
        /// converter for double and "into" converters for double and int exist.
        /// </summary>
        internal static bool signatureIsOK(FSharpList<Type> fromTypes, FSharpList<Type> toTypes, ParameterInfo[] prms, int maxParams)
        {
            // Same shape rules as isTargetValid, but probing the "from" direction, because these
            // types flow out of the function.
            var isSourceValid = new Func<Type, bool>(f => (f.IsByRef == false && ((f.IsValueType) || f.IsClass) && f.IsAbstract == false && f.ContainsGenericParameters == false && f.IsGenericTypeDefinition == false && converterFromExists(f)));

            // Aggregate seeded with true gives true for an empty list. It enumerates every
            // element, so every probe in the list runs even after one has failed.
            var isReturnOK = fromTypes.Select(isSourceValid).Aggregate(true, (e1, e2) => e1 && e2);

            // The && skips the toTypes probes when a result type has already failed. Despite its
            // name, this flag covers both the result and target checks.
            var isParamOK = isReturnOK && toTypes.Select(isTargetValid).Aggregate(true, (e1, e2) => e1 && e2);

            // Example: a 33-parameter static method with maxParams 32 is rejected here, before any
            // parameter probe is compiled.
            if (!(isParamOK && prms.Length <= maxParams))
                return false;

            // Every parameter type must also satisfy isParameterValid, and a method with more
            // parameters than maxParams is rejected before any isParameterValid call; an empty
            // parameter list passes.
            return prms.Select(p => isParameterValid(p)).Aggregate(true, (b, p) => b && p);
        }

        #endregion


        #region XlMember
        /// <summary>
        /// Hashes the wrapped ConstructorInfo or MethodInfo with the supplied comparer, then adds
        /// the tag mixed as (tag &lt;&lt; 6) + (tag &gt;&gt; 2). Two cases wrapping the same
        /// MethodInfo therefore usually hash differently; for tag 3 the mix adds 192. XlOther wraps
        /// nothing and hashes to 9.
        /// </summary>
        internal static int GetHashCodeWithComparer(IEqualityComparer comp, XlMember @this, Unit unitVar)
        {
            var tag = @this.Tag;
            switch (tag)
            {
                case 0: // XlConstructor
                    // For tag 0 the mix term is 0, so only the constant and the constructor's hash
                    // remain.
                    return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<ConstructorInfo>(comp, ((XlMember.XlConstructor)@this).item) + ((tag << 6) + (tag >> 2)));
                case 1: // XlSyncStatic
                    return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<MethodInfo>(comp, ((XlMember.XlSyncStatic)@this).item) + ((tag << 6) + (tag >> 2)));
                case 2: // XlFSharpAsyncStatic
                    return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<MethodInfo>(comp, ((XlMember.XlFSharpAsyncStatic)@this).item) + ((tag << 6) + (tag >> 2)));
                case 3: // XlAsyncStatic
                    return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<MethodInfo>(comp, ((XlMember.XlAsyncStatic)@this).item) + ((tag << 6) + (tag >> 2)));
                case 4: // XlInstance
                    return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<MethodInfo>(comp, ((XlMember.XlInstance)@this).item) + ((tag << 6) + (tag >> 2)));
                case 5: // XlDataConverter
                    return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<MethodInfo>(comp, ((XlMember.XlDataConverter)@this).item) + ((tag << 6) + (tag >> 2)));
                case 6: // XlObservableStatic
                    return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<MethodInfo>(comp, ((XlMember.XlObservableStatic)@this).item) + ((tag << 6) + (tag >> 2)));
                case 7: // XlOpen
                    return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<MethodInfo>(comp, ((XlMember.XlOpen)@this).item) + ((tag << 6) + (tag >> 2)));
                case 8: // XlClose
                    return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<MethodInfo>(comp, ((XlMember.XlClose)@this).item) + ((tag << 6) + (tag >> 2)));
                // Reached for tag 9 and for any tag outside 0 to 8.
                default: // XlOther
                    return 9;
            }
        }

        /// <summary>
        /// Casts that to the same subclass as this, so a mismatched case would throw
        /// InvalidCastException. Both Equals overloads compare _tag before calling in, which keeps
        /// the casts valid. Any two XlOther values are equal.
        /// </summary>
        internal static bool EqualsWithComparer(XlMember @this, XlMember that, IEqualityComparer comp, Unit unitVar)
        {
            switch (@this.Tag)
            {
                case 0:
                    return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<ConstructorInfo>(comp, ((XlMember.XlConstructor)@this).item, ((XlMember.XlConstructor)that).item);
                case 1:
                    return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<MethodInfo>(comp, ((XlMember.XlSyncStatic)@this).item, ((XlMember.XlSyncStatic)that).item);
                case 2:
                    return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<MethodInfo>(comp, ((XlMember.XlFSharpAsyncStatic)@this).item, ((XlMember.XlFSharpAsyncStatic)that).item);
                case 3:
                    return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<MethodInfo>(comp, ((XlMember.XlAsyncStatic)@this).item, ((XlMember.XlAsyncStatic)that).item);
                case 4:
                    return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<MethodInfo>(comp, ((XlMember.XlInstance)@this).item, ((XlMember.XlInstance)that).item);
                case 5:
                    return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<MethodInfo>(comp, ((XlMember.XlDataConverter)@this).item, ((XlMember.XlDataConverter)that).item);
                case 6:
                    return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<MethodInfo>(comp, ((XlMember.XlObservableStatic)@this).item, ((XlMember.XlObservableStatic)that).item);
                case 7:
                    return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<MethodInfo>(comp, ((XlMember.XlOpen)@this).item, ((XlMember.XlOpen)that).item);
                case 8:
                    return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<MethodInfo>(comp, ((XlMember.XlClose)@this).item, ((XlMember.XlClose)that).item);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Same contract as EqualsWithComparer, except that the wrapped reflection objects are
        /// compared with F#'s default equality instead of a supplied comparer.
        /// </summary>
        internal static bool EqualsDefault(XlMember @this, XlMember obj, Unit unitVar)
        {
            switch (@this.Tag)
            {
                case 0:
                    return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<ConstructorInfo>(((XlMember.XlConstructor)@this).item, ((XlMember.XlConstructor)obj).item);
                case 1:
                    return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<MethodInfo>(((XlMember.XlSyncStatic)@this).item, ((XlMember.XlSyncStatic)obj).item);
                case 2:
                    return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<MethodInfo>(((XlMember.XlFSharpAsyncStatic)@this).item, ((XlMember.XlFSharpAsyncStatic)obj).item);
                case 3:
                    return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<MethodInfo>(((XlMember.XlAsyncStatic)@this).item, ((XlMember.XlAsyncStatic)obj).item);
                case 4:
                    return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<MethodInfo>(((XlMember.XlInstance)@this).item, ((XlMember.XlInstance)obj).item);
                case 5:
                    return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<MethodInfo>(((XlMember.XlDataConverter)@this).item, ((XlMember.XlDataConverter)obj).item);
                case 6:
                    return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<MethodInfo>(((XlMember.XlObservableStatic)@this).item, ((XlMember.XlObservableStatic)obj).item);
                case 7:
                    return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<MethodInfo>(((XlMember.XlOpen)@this).item, ((XlMember.XlOpen)obj).item);
                case 8:
                    return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<MethodInfo>(((XlMember.XlClose)@this).item, ((XlMember.XlClose)obj).item);
                default:
                    return true;
            }
        }

        /// <summary>
        /// A tagged union. The base holds only _tag, each nested subclass fixes its tag in its
        /// constructor and holds one reflection object, and XlOther is one shared tagless instance.
        /// Code switches on Tag and then casts, so each tag must stay paired with its subclass: 0
        /// constructor, 1 sync static, 2 F# async, 3 async, 4 instance, 5 data converter, 6
        /// observable, 7 open, 8 close, 9 other.
        /// </summary>
        [System.Serializable]
        [System.Diagnostics.DebuggerDisplayAttribute("{__DebugDisplay(),nq}")]
        internal class XlMember : IEquatable<XlMember>, IStructuralEquatable
        {
            /// <summary>
            /// Set once by the constructor. Every IsXl… property and every switch in this file
            /// reads it.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            internal readonly int _tag;

            /// <summary>
            /// The only XlOther object. IsXlOther and the equality helpers go by tag, so a
            /// separately created tag-9 object behaves the same.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            internal static readonly XlMember _unique_XlOther = new XlMember(9);


            /// <summary>
            /// Accepts any int. Values outside 0 to 9 fall to the default branches, which treat
            /// them like XlOther.
            /// </summary>
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal XlMember(Int32 _tag)
            {
                this._tag = _tag;
            }

            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal int Tag
            {
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                get
                {
                    return _tag;
                }
            }

            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            [System.Runtime.CompilerServices.SpecialName()]
            internal object __DebugDisplay()
            {
                // Formats the value with F#'s "%+0.8A" structured printing, for the
                // DebuggerDisplay attribute on this class and its subclasses.
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<XlMember, string>>(new PrintfFormat<FSharpFunc<XlMember, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
            }

            #region XlMember Factory Methods
            /// <summary>
            /// The factories return the base type. Callers test Tag or an IsXl… property before
            /// casting back to read item.
            /// </summary>
            internal static XlMember NewXlConstructor(ConstructorInfo item)
            {
                return new XlConstructor(item);
            }
            /// <summary>
            /// Each IsXl… property compares Tag with its case number. RegisterCustomConverter,
            /// InvokeXlOpen and InvokeXlClose guard their casts with these.
            /// </summary>
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal bool IsXlConstructor
            {
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                get { return (Tag == 0); }
            }

            internal static XlMember NewXlSyncStatic(MethodInfo item)
            {
                return new XlSyncStatic(item);
            }
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal bool IsXlSyncStatic
            {
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                get { return (Tag == 1); }
            }

            internal static XlMember NewXlFSharpAsyncStatic(MethodInfo item)
            {
                return new XlFSharpAsyncStatic(item);
            }
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal bool IsXlFSharpAsyncStatic
            {
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                get { return (Tag == 2); }
            }

            internal static XlMember NewXlAsyncStatic(MethodInfo item)
            {
                return new XlAsyncStatic(item);
            }
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal bool IsXlAsyncStatic
            {       
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                get { return (Tag == 3); }
            }

            internal static XlMember NewXlInstance(MethodInfo item)
            {
                return new XlInstance(item);
            }
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal bool IsXlInstance
            {
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                get { return (Tag == 4); }
            }

            internal static XlMember NewXlDataConverter(MethodInfo item)
            {
                return new XlDataConverter(item);
            }
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal bool IsXlDataConverter
            {
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                get { return (Tag == 5); }
            }

            internal static XlMember NewXlObservableStatic(MethodInfo item)
            {
                return new XlObservableStatic(item);
            }
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal bool IsXlObservableStatic
            {
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                get { return (Tag == 6); }
            }

            internal static XlMember NewXlOpen(MethodInfo item)
            {
                return new XlOpen(item);
            }
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal bool IsXlOpen
            {
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                get { return (Tag == 7); }
            }

            internal static XlMember NewXlClose(MethodInfo item)
            {
                return new XlClose(item);
            }
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal bool IsXlClose
            {
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                get { return (Tag == 8); }
            }

            /// <summary>
            /// Returns the shared instance. Classification returns it for every member it cannot
            /// use.
            /// </summary>
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal static XlMember XlOther
            {
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                get { return _unique_XlOther; }
            }
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal bool IsXlOther
            {
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                get { return (Tag == 9); }
            }
            #endregion


            /// <summary>
            /// IStructuralEquatable hashing routed to the tag-mixing helper above.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                return UdfAdapter.GetHashCodeWithComparer(comp, this, null);
            }

            /// <summary>
            /// Uses F#'s GenericEqualityComparer, so hashes agree with Equals when XlMember values
            /// are used as dictionary or set keys.
            /// </summary>
            public sealed override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Checks type and then tag before the helper, whose casts need both sides to be the
            /// same case. For example, an XlSyncStatic and an XlAsyncStatic wrapping the same
            /// MethodInfo have tags 1 and 3, so the result is false without reading item.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                var that = obj as XlMember;
                if (that == null)
                    return false;
                if (_tag != that._tag)
                    return false;
                return UdfAdapter.EqualsWithComparer(this, that, comp, null);
            }

            /// <summary>
            /// Typed equality: null and differing tags give false, and matching tags compare the
            /// wrapped members with default F# equality.
            /// </summary>
            public bool Equals(XlMember obj)
            {
                if (obj == null)
                    return false;
                if (_tag != obj._tag)
                    return false;
                return UdfAdapter.EqualsDefault(this, obj, null);
            }

            /// <summary>
            /// A non-XlMember argument, including null, gives false; anything else goes to the
            /// typed overload.
            /// </summary>
            public sealed override bool Equals(object obj)
            {
                var obj2 = obj as XlMember;
                if (obj2 == null)
                    return false;
                return Equals(obj2);
            }


            #region XlMember type definitions
            /// <summary>
            /// Each case subclass passes its fixed tag to the base and stores one reflection
            /// object. CompilationMapping marks item as field 0 of union case n.
            /// </summary>
            [System.Diagnostics.DebuggerDisplayAttribute("{__DebugDisplay(),nq}")]
            [System.Serializable]
            [System.Runtime.CompilerServices.SpecialName]
            internal class XlConstructor : XlMember
            {
                      /// <summary>
                      /// Read directly by the hashing, equality and delegate builders after they
                      /// cast on Tag.
                      /// </summary>
                      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
                      internal readonly ConstructorInfo item;
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                internal XlConstructor(ConstructorInfo item)
                : base(0)
                    { this.item = item; }

                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
[CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                internal ConstructorInfo Item { [System.Diagnostics.DebuggerNonUserCodeAttribute()] get { return item; } }
            }

            [System.Diagnostics.DebuggerDisplayAttribute("{__DebugDisplay(),nq}")]
            [System.Serializable]
            [System.Runtime.CompilerServices.SpecialName]
            internal class XlSyncStatic : XlMember
            {
                      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
                      internal readonly MethodInfo item;
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                internal XlSyncStatic(MethodInfo item)
                : base(1)
                    { this.item = item; }

                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
[CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                internal MethodInfo Item { [System.Diagnostics.DebuggerNonUserCodeAttribute()] get { return item; } }
            }

            [System.Diagnostics.DebuggerDisplayAttribute("{__DebugDisplay(),nq}")]
            [System.Serializable]
            [System.Runtime.CompilerServices.SpecialName]
            internal class XlFSharpAsyncStatic : XlMember
            {
                      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
                      internal readonly MethodInfo item;
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                internal XlFSharpAsyncStatic(MethodInfo item)
                : base(2)
                    { this.item = item; }

                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
[CompilationMapping(SourceConstructFlags.Field, 2, 0)]
                internal MethodInfo Item { [System.Diagnostics.DebuggerNonUserCodeAttribute()] get { return item; } }
            }

            [System.Diagnostics.DebuggerDisplayAttribute("{__DebugDisplay(),nq}")]
            [System.Serializable]
            [System.Runtime.CompilerServices.SpecialName]
            internal class XlAsyncStatic : XlMember
            {
                      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
                      internal readonly MethodInfo item;
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                internal XlAsyncStatic(MethodInfo item)
                : base(3)
                    { this.item = item; }

                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
[CompilationMapping(SourceConstructFlags.Field, 3, 0)]
                internal MethodInfo Item { [System.Diagnostics.DebuggerNonUserCodeAttribute()] get { return item; } }
            }

            [System.Diagnostics.DebuggerDisplayAttribute("{__DebugDisplay(),nq}")]
            [System.Serializable]
            [System.Runtime.CompilerServices.SpecialName]
            internal class XlInstance : XlMember
            {
                      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
                      internal readonly MethodInfo item;
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                internal XlInstance(MethodInfo item)
                : base(4)
                    { this.item = item; }

                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
[CompilationMapping(SourceConstructFlags.Field, 4, 0)]
                internal MethodInfo Item { [System.Diagnostics.DebuggerNonUserCodeAttribute()] get { return item; } }
            }

            [System.Diagnostics.DebuggerDisplayAttribute("{__DebugDisplay(),nq}")]
            [System.Serializable]
            [System.Runtime.CompilerServices.SpecialName]
            internal class XlDataConverter : XlMember
            {
                      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
                      internal readonly MethodInfo item;
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                internal XlDataConverter(MethodInfo item)
                : base(5)
                    { this.item = item; }

                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
[CompilationMapping(SourceConstructFlags.Field, 5, 0)]
                internal MethodInfo Item { [System.Diagnostics.DebuggerNonUserCodeAttribute()] get { return item; } }
            }

            [System.Diagnostics.DebuggerDisplayAttribute("{__DebugDisplay(),nq}")]
            [System.Serializable]
            [System.Runtime.CompilerServices.SpecialName]
            internal class XlObservableStatic : XlMember
            {
                      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
                      internal readonly MethodInfo item;
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                internal XlObservableStatic(MethodInfo item)
                : base(6)
                    { this.item = item; }

                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
[CompilationMapping(SourceConstructFlags.Field, 6, 0)]
                internal MethodInfo Item { [System.Diagnostics.DebuggerNonUserCodeAttribute()] get { return item; } }
            }

            [System.Diagnostics.DebuggerDisplayAttribute("{__DebugDisplay(),nq}")]
            [System.Serializable]
            [System.Runtime.CompilerServices.SpecialName]
            internal class XlOpen : XlMember
            {
                      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
                      internal readonly MethodInfo item;
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                internal XlOpen(MethodInfo item)
                : base(7)
                    { this.item = item; }

                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
[CompilationMapping(SourceConstructFlags.Field, 7, 0)]
                internal MethodInfo Item { [System.Diagnostics.DebuggerNonUserCodeAttribute()] get { return item; } }
            }

            [System.Diagnostics.DebuggerDisplayAttribute("{__DebugDisplay(),nq}")]
            [System.Serializable]
            [System.Runtime.CompilerServices.SpecialName]
            internal class XlClose : XlMember
            {
                      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
                      internal readonly MethodInfo item;
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
                internal XlClose(MethodInfo item)
                : base(8)
                    { this.item = item; }

                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
[CompilationMapping(SourceConstructFlags.Field, 8, 0)]
                internal MethodInfo Item { [System.Diagnostics.DebuggerNonUserCodeAttribute()] get { return item; } }
            }
            #endregion
        
        }

        #endregion



        #region getXlDelegate
        /// <summary>
        /// Builds the delegate for a static method marked XlAsync. The user call is not made
        /// directly; it is wrapped in a lambda over the same IntPtr parameters. That lambda is
        /// handed to Util.CallAsync2 together with the slot count, the used argument pointers, a
        /// call id from Util.GetCallHashCode and the ProgId. CallAsync2's result is what gets
        /// converted back for the cell.
        /// </summary>
        internal static FSharpOption<XlDelegateInfo> MakeAsyncDelegateInfo(XlMember xlMember, Unit unitVar)
        {
            var mInfo = ((XlMember.XlAsyncStatic)xlMember).item;
            var prms = mInfo.GetParameters();
            var i = prms.Length;
            // The delegate width is fixed at 16 or 32 slots, whatever the arity. Examples: 3
            // parameters give 16 slots and 20 give 32. Classification caps static functions at 32
            // parameters.
            var count = (i <= 16) ? 16 : 32;
            ParameterExpression[] xlPrms = new ParameterExpression[count];
            // Every slot is an IntPtr parameter named Prm0, Prm1 and so on. Slots past the
            // method's arity are accepted but never read.
            for (var j = 0; j <= count - 1; ++j)
                xlPrms[j] = Expression.Parameter(typeof(System.IntPtr), string.Format("Prm{0}", j));

            // The Select index pairs method parameter k with slot Prm{k}, so argument order
            // follows parameter order.
            Expression[] pExprs = prms.Select((p, i2) => convertTo(xlPrms[i2], p.ParameterType)).ToArray();

            Expression exr = Expression.Call(mInfo, pExprs);
            // The user call is wrapped in a lambda and not invoked here, so CallAsync2 decides
            // when it runs. Past 16 arguments it is the Arg32DelegateT that InvokeArg32 invokes.
            var exrLambda = (count == 16) ? Expression.Lambda(exr, xlPrms)
                                          : Expression.Lambda(typeof(Arg32DelegateT<>).MakeGenericType(mInfo.ReturnType), exr, xlPrms);
            var progId = Expression.Constant(rtdProgId);
            var typeName = Expression.Constant(mInfo.DeclaringType.FullName);
            var methodName = Expression.Constant(mInfo.Name);
            var countExpr = Expression.Constant(count);
            // Holds only the used pointers. For 3 parameters it is {Prm0, Prm1, Prm2}, so unused
            // slots play no part in the call id.
            var prmArray = Expression.NewArrayInit(typeof(System.IntPtr), xlPrms.Take(prms.Length));
            // The call id is computed from the declaring type's full name, the method name and
            // those argument pointers.
            Expression uid = Expression.Call(typeof(Util).GetMethod("GetCallHashCode"), typeName, methodName, prmArray);
            // Closed over the method's declared return type. CallAsync2's return type then decides
            // which "from" converter convertFrom selects.
            Expression exr2 = Expression.Call(typeof(Util).GetMethod("CallAsync2").MakeGenericMethod(mInfo.ReturnType), exrLambda, countExpr, prmArray, uid, progId);

            Expression xlExpr = convertFrom(exr2);
            var prmExc = Expression.Parameter(typeof(Exception), "PrmExc");
            // Any exception thrown by argument conversion, the call, CallAsync2 or the result
            // conversion is caught and turned into a cell value by the Exception "from" converter.
            // The finished delegate returns a pointer instead of throwing.
            Expression blockExpr = Expression.TryCatch(xlExpr, new CatchBlock[]{
                Expression.Catch( prmExc, convertFrom(prmExc))});

            var lamExpr = Expression.Lambda(blockExpr, xlPrms);
            // With 16 slots the inferred delegate type is a Func with 16 IntPtr inputs. With 32 a
            // delegate type is generated to fit. XlDelegateInfo keeps count so getFuncPtr can
            // match it.
            var lamDele = lamExpr.Compile();
            return FSharpOption<XlDelegateInfo>.Some(new XlDelegateInfo(lamDele, count));
        }

        /// <summary>
        /// For a static method returning F#'s Async&lt;T&gt;. Unlike the XlAsync case, the method
        /// itself runs each time the delegate runs, and its Async value goes to Util.CallAsync1
        /// with the call id and ProgId. CallAsync1's result is converted back, and errors are
        /// caught exactly as in the other builders.
        /// </summary>
        internal static FSharpOption<XlDelegateInfo> MakeFSharpAsyncDelegateInfo(XlMember xlMember, Unit unitVar)
        {
            var mInfo = ((XlMember.XlFSharpAsyncStatic)xlMember).item;
            // The Async type argument. For FSharpAsync<double> this is double, which closes
            // CallAsync1 and so picks the result converter. Classification has already required
            // exactly one generic argument.
            var retType = mInfo.ReturnType.GetGenericArguments()[0];
            var prms = mInfo.GetParameters();
            var i = prms.Length;
            var count = (i <= 16) ? 16 : 32;
            ParameterExpression[] xlPrms = new ParameterExpression[count];
            for (var j = 0; j <= count - 1; ++j)
                xlPrms[j] = Expression.Parameter(typeof(System.IntPtr), string.Format("Prm{0}", j));

            Expression[] pExprs = prms.Select((p, i2) => convertTo(xlPrms[i2], p.ParameterType)).ToArray();

            Expression exr = Expression.Call(mInfo, pExprs);
            var progId = Expression.Constant(rtdProgId);
            var typeName = Expression.Constant(mInfo.DeclaringType.FullName);
            var methodName = Expression.Constant(mInfo.Name);
            var prmArray = Expression.NewArrayInit(typeof(System.IntPtr), xlPrms.Take(prms.Length));
            Expression uid = Expression.Call(typeof(Util).GetMethod("GetCallHashCode"), typeName, methodName, prmArray);
            Expression exr2 = Expression.Call(typeof(Util).GetMethod("CallAsync1").MakeGenericMethod(retType), exr, uid, progId);

            Expression xlExpr = convertFrom(exr2);
            var prmExc = Expression.Parameter(typeof(Exception), "PrmExc");
            Expression blockExpr = Expression.TryCatch(xlExpr, new CatchBlock[]{
                Expression.Catch( prmExc, convertFrom(prmExc))});

            var lamExpr = Expression.Lambda(blockExpr, xlPrms);
            var lamDele = lamExpr.Compile();
            return FSharpOption<XlDelegateInfo>.Some(new XlDelegateInfo(lamDele, count));
        }

        /// <summary>
        /// Same structure as the F# async builder, but for a static method returning
        /// IObservable&lt;T&gt;, whose value goes to Util.CallRx. T is taken from the return type
        /// and closes CallRx.
        /// </summary>
        internal static FSharpOption<XlDelegateInfo> MakeObservableDelegateInfo(XlMember xlMember, Unit unitVar)
        {
            var mInfo = ((XlMember.XlObservableStatic)xlMember).item;
            var retType = mInfo.ReturnType.GetGenericArguments()[0];
            var prms = mInfo.GetParameters();
            var i = prms.Length;
            var count = (i <= 16) ? 16 : 32;
            ParameterExpression[] xlPrms = new ParameterExpression[count];
            for (var j = 0; j <= count - 1; ++j)
                xlPrms[j] = Expression.Parameter(typeof(System.IntPtr), string.Format("Prm{0}", j));

            Expression[] pExprs = prms.Select((p, i2) => convertTo(xlPrms[i2], p.ParameterType)).ToArray();

            Expression exr = Expression.Call(mInfo, pExprs);
            var progId = Expression.Constant(rtdProgId);
            var typeName = Expression.Constant(mInfo.DeclaringType.FullName);
            var methodName = Expression.Constant(mInfo.Name);
            var prmArray = Expression.NewArrayInit(typeof(System.IntPtr), xlPrms.Take(prms.Length));
            Expression uid = Expression.Call(typeof(Util).GetMethod("GetCallHashCode"), typeName, methodName, prmArray);
            Expression exr2 = Expression.Call(typeof(Util).GetMethod("CallRx").MakeGenericMethod(retType), exr, uid, progId);

            Expression xlExpr = convertFrom(exr2);
            var prmExc = Expression.Parameter(typeof(Exception), "PrmExc");
            Expression blockExpr = Expression.TryCatch(xlExpr, new CatchBlock[]{
                Expression.Catch( prmExc, convertFrom(prmExc))});

            var lamExpr = Expression.Lambda(blockExpr, xlPrms);
            var lamDele = lamExpr.Compile();
            return FSharpOption<XlDelegateInfo>.Some(new XlDelegateInfo(lamDele, count));
        }

        /// <summary>
        /// Slot 0 of an instance delegate holds the target object, so slot i maps to parameter i -
        /// 1. For example, i = 1 reads prms[0] from Prm1. Only called with i from 1 up to
        /// prms.Length.
        /// </summary>
        internal static Expression ConvertArgument(ParameterInfo[] prms, ParameterExpression[] xlPrms, int i)
        {
            return convertTo(xlPrms[i], prms[i - 1].ParameterType);
        }

        /// <summary>
        /// Prm0 is converted into the declaring type and used as the call target, and the method's
        /// parameters occupy Prm1 onwards. The width counts the target: 15 parameters need 16
        /// slots, while 16 parameters need 17 and get 32. ClassifyMember caps instance methods at
        /// 31 parameters so the target still fits. No call id or ProgId is involved; the call is
        /// synchronous.
        /// </summary>
        internal static FSharpOption<XlDelegateInfo> MakeInstanceDelegateInfo(XlMember xlMember, Unit unitVar)
        {
            var mInfo = ((XlMember.XlInstance)xlMember).item;
            var prms = mInfo.GetParameters();
            var i = prms.Length + 1;
            var count = (i <= 16) ? 16 : 32;
            ParameterExpression[] xlPrms = new ParameterExpression[count];
            for (var j = 0; j <= count - 1; ++j)
                xlPrms[j] = Expression.Parameter(typeof(System.IntPtr), string.Format("Prm{0}", j));

            // Range(1, n) yields 1 through n, and nothing when the method has no parameters.
            Expression[] pExprs = Enumerable.Range(1, prms.Length).Select(i2 => ConvertArgument(prms, xlPrms, i2)).ToArray();

            // The converted Prm0 is the instance on which the method is called. Its "into"
            // converter was probed during classification.
            Expression exr = Expression.Call(convertTo(xlPrms[0], mInfo.DeclaringType), mInfo, pExprs);
            Expression xlExpr = convertFrom(exr);
            var prmExc = Expression.Parameter(typeof(Exception), "PrmExc");
            Expression blockExpr = Expression.TryCatch(xlExpr, new CatchBlock[]{
                Expression.Catch( prmExc, convertFrom(prmExc))});

            var lamExpr = Expression.Lambda(blockExpr, xlPrms);
            var lamDele = lamExpr.Compile();
            return FSharpOption<XlDelegateInfo>.Some(new XlDelegateInfo(lamDele, count));
        }

        /// <summary>
        /// Dispatches on the case. Constructors and plain static methods are built inline, and the
        /// async, F# async, instance and observable cases use the builders above. Data converters,
        /// open and close hooks and XlOther return null, so getRegInfo registers none of them as
        /// functions.
        /// </summary>
        internal static FSharpOption<XlDelegateInfo> getXlDelegateInfo(UdfAdapter.XlMember xlMember)
        {
            switch (xlMember.Tag)
            {
                case 0: // XlConstructor
                    {
                        var cInfo = ((XlMember.XlConstructor)xlMember).item;
                        var prms = cInfo.GetParameters();
                        var i = prms.Length;
                        // Same 16-or-32 width rule as the other builders. toXlMember allows
                        // constructors up to 32 parameters.
                        var count = (i <= 16) ? 16 : 32;
                        ParameterExpression[] xlPrms = new ParameterExpression[count];
                        for (var j = 0; j <= count - 1; ++j)
                            xlPrms[j] = Expression.Parameter(typeof(System.IntPtr), string.Format("Prm{0}", j));
                        Expression[] pExprs = prms.Select((p, i2) => convertTo(xlPrms[i2], p.ParameterType)).ToArray();
                        // Creates the object from the converted arguments. The cell receives it
                        // through the declaring type's "from" converter, which toXlMember probed
                        // as the result type.
                        Expression exr = Expression.New(cInfo, pExprs);
                        Expression xlExpr = convertFrom(exr);
                        var prmExc = Expression.Parameter(typeof(Exception), "PrmExc");

                        Expression blockExpr = Expression.TryCatch(xlExpr, new CatchBlock[]{
                          Expression.Catch( prmExc, convertFrom(prmExc))});

                        var lamExpr = Expression.Lambda(blockExpr, xlPrms);
                          var lamDele = lamExpr.Compile() ;
                          return FSharpOption<XlDelegateInfo>.Some(new XlDelegateInfo(lamDele, count));
                    }
                case 1: // XlSyncStatic
                    {
                        var mInfo = ((XlMember.XlSyncStatic)xlMember).item;
                        var prms = mInfo.GetParameters();
                        var i = prms.Length;
                        var count = (i <= 16) ? 16 : 32;
                        ParameterExpression[] xlPrms = new ParameterExpression[count];
                        for (var j = 0; j <= count - 1; ++j)
                            xlPrms[j] = Expression.Parameter(typeof(System.IntPtr), string.Format("Prm{0}", j));
                        Expression[] pExprs = prms.Select((p, i2) => convertTo(xlPrms[i2], p.ParameterType)).ToArray();

                        // A static call with no target. The result passes through the "from"
                        // converter for the method's return type.
                        Expression exr = Expression.Call(mInfo, pExprs);
                        Expression xlExpr = convertFrom(exr);
                        var prmExc = Expression.Parameter(typeof(Exception), "PrmExc");

                        Expression blockExpr = Expression.TryCatch(xlExpr, new CatchBlock[]{
                          Expression.Catch( prmExc, convertFrom(prmExc))});

                        var lamExpr = Expression.Lambda(blockExpr, xlPrms);
                        var lamDele = lamExpr.Compile();
                        return FSharpOption<XlDelegateInfo>.Some(new XlDelegateInfo(lamDele, count));
                    }
                case 2: // XlFSharpAsyncStatic
                    return MakeFSharpAsyncDelegateInfo(xlMember, null);
                case 3: // XlAsyncStatic
                    return MakeAsyncDelegateInfo(xlMember, null);
                case 4: // XlInstance
                    return MakeInstanceDelegateInfo(xlMember, null);
                case 6: // XlObservableStatic
                    return MakeObservableDelegateInfo(xlMember, null);
                default:
                    return null; // Reverse dataconverters are currently not supported.
            }
        }
        #endregion

        #region getUdfInfo
        /// <summary>
        /// Keeps letters, digits and dots and maps every other character to '_'.
        /// Char.IsLetterOrDigit accepts any Unicode letter, not only ASCII.
        /// </summary>
        internal static char SanitizeChar(char x)
        {
            return (Char.IsLetterOrDigit(x) || x == '.') ? x : '_';
        }

        /// <summary>
        /// Example: "2nd-Value" becomes "2nd_Value", and since '2' is not a letter a leading
        /// underscore gives "_2nd_Value". The name must be non-empty because xlChars[0] is read.
        /// </summary>
        internal static string toXlValidName(string name)
        {
            var xlChars = name.ToCharArray().Select(x => SanitizeChar(x)).ToArray(); 
            return (Char.IsLetter(xlChars[0])) ? new String(xlChars) :"_" + new String(xlChars); 
        }

        /// <summary>
        /// Help label for slot i of an instance function. Slot 0, the object, is labelled with the
        /// declaring type name; slot i uses parameter i - 1's type name. Both end with a space. For
        /// Account.Deposit(double amount) the labels are "Account " and "Double ".
        /// </summary>
        internal static string ParamLabelPrefix(MethodInfo m, ParameterInfo[] prms, int i)
        {
            if (i == 0)
                return m.DeclaringType.Name + " ";
            return prms[i - 1].ParameterType.Name + " ";
        }

        /// <summary>
        /// Builds the registration text for each function case: type string, function name,
        /// comma-joined argument names, macro type, category, empty function help and per-argument
        /// help. Constructors register as "Type.New" and instance methods as "Type.Method", both
        /// under the assembly name. Static kinds use the sanitized method name under
        /// "Assembly.Type". Converters, hooks and XlOther return null.
        /// </summary>
        internal static FSharpOption<UdfInfo> getUdfInfo(XlMember xlMember)
        {
            switch (xlMember.Tag)
            {
                case 0: // XlConstructor
                    {
                        var cInfo = ((XlMember.XlConstructor)xlMember).item;
                        // "!" is appended to the type string only when XlVolatileAttribute is
                        // declared directly on the member, since inheritance lookup is off.
                        var volatileAttr = (cInfo.GetCustomAttributes(typeof(XlVolatileAttribute), false).LongLength > 0) ? "!" : "";
                        var asmName = cInfo.DeclaringType.Assembly.GetName().Name;
                        var prms = cInfo.GetParameters();
                        var category = string.Format("{0}", asmName);
                        // One 'Q' per value slot, the first for the result. A constructor with 2
                        // parameters gives "QQQ", or "QQQ!" when volatile.
                        var funTypeString = new string('Q', prms.Length + 1) + volatileAttr;
                        // Sanitized type name plus ".New". For class Point the label is
                        // "Point.New".
                        var funNameString = string.Format("{0}.New", toXlValidName(cInfo.DeclaringType.Name));
                        var funPrmString = string.Join(", ", prms.Select(x => x.Name).ToArray());
                        var macroType = @"1";
                        var funHelp = "";
                        // One help entry per parameter, its type name followed by a space, such as
                        // "Double ".
                        var argsHelp = prms.Select(x =>x.ParameterType.Name + " ").ToArray();
                        return FSharpOption<UdfInfo>.Some(new UdfInfo(funTypeString, funNameString, funPrmString, macroType, category, funHelp, argsHelp));
                    }
                case 1: // XlSyncStatic
                    {
                        var mInfo = ((XlMember.XlSyncStatic)xlMember).item;
                        var volatileAttr = (mInfo.GetCustomAttributes(typeof(XlVolatileAttribute), false).LongLength > 0) ? "!" : "";
                        var asmName = mInfo.DeclaringType.Assembly.GetName().Name;
                        var prms = mInfo.GetParameters();
                        // Static functions are grouped under assembly name plus declaring type
                        // name, e.g. "MyLib.MathFuncs".
                        var category = string.Format("{0}.{1}", asmName, mInfo.DeclaringType.Name );
                        var funTypeString = string.Format("{0}{1}", new string('Q', prms.Length + 1), volatileAttr);
                        var funNameString = toXlValidName(mInfo.Name);
                        var funPrmString = string.Join(", ", prms.Select(x =>x.Name).ToArray());
                        var macroType = @"1";
                        var funHelp = "";
                        var argsHelp = prms.Select(x =>x.ParameterType.Name + " ").ToArray();
                        return FSharpOption<UdfInfo>.Some(new UdfInfo(funTypeString, funNameString, funPrmString, macroType, category, funHelp, argsHelp));
                    }
                case 3: // XlAsyncStatic
                    {
                        var aInfo = ((XlMember.XlAsyncStatic)xlMember).item;
                        var volatileAttr = (aInfo.GetCustomAttributes(typeof(XlVolatileAttribute), false).LongLength > 0) ? "!" : "";
                        var asmName = aInfo.DeclaringType.Assembly.GetName().Name;
                        var prms = aInfo.GetParameters();
                        var category = string.Format("{0}.{1}", asmName, aInfo.DeclaringType.Name );
                        var funTypeString = string.Format("{0}{1}", new string('Q', prms.Length + 1), volatileAttr);
                        // The suffix test ignores case and uses the current culture. "FetchAsync"
                        // and "Fetchasync" stay as they are, while "Fetch" becomes "FetchAsync".
                        var funNameString = (aInfo.Name.EndsWith("async", true, null)) ? toXlValidName(aInfo.Name) : string.Format("{0}{1}", toXlValidName(aInfo.Name), "Async");
                        var funPrmString = string.Join(", ", prms.Select(x =>x.Name).ToArray());
                        var macroType = @"1";
                        var funHelp = "";
                        var argsHelp = prms.Select(x =>x.ParameterType.Name + " ").ToArray();
                        return FSharpOption<UdfInfo>.Some(new UdfInfo(funTypeString, funNameString, funPrmString, macroType, category, funHelp, argsHelp));
                    }
                case 2: // XlFSharpAsyncStatic
                    {
                        var aInfo = ((XlMember.XlFSharpAsyncStatic)xlMember).item;
                        var volatileAttr = (aInfo.GetCustomAttributes(typeof(XlVolatileAttribute), false).LongLength > 0) ? "!" : "";
                        var asmName = aInfo.DeclaringType.Assembly.GetName().Name;
                        var prms = aInfo.GetParameters();
                        var category = string.Format("{0}.{1}", asmName, aInfo.DeclaringType.Name );
                        var funTypeString = string.Format("{0}{1}", new string('Q', prms.Length + 1), volatileAttr);
                        var funNameString = toXlValidName(aInfo.Name);
                        var funPrmString = string.Join(", ", prms.Select(x =>x.Name).ToArray());
                        var macroType = @"1";
                        var funHelp = "";
                        var argsHelp = prms.Select(x =>x.ParameterType.Name + " ").ToArray();
                        return FSharpOption<UdfInfo>.Some(new UdfInfo(funTypeString, funNameString, funPrmString, macroType, category, funHelp, argsHelp));
                    }
                case 6: // XlObservableStatic
                    {
                        var oInfo = ((XlMember.XlObservableStatic)xlMember).item;
                        var volatileAttr = (oInfo.GetCustomAttributes(typeof(XlVolatileAttribute), false).LongLength > 0) ? "!" : "";
                        var asmName = oInfo.DeclaringType.Assembly.GetName().Name;
                        var prms = oInfo.GetParameters();
                        var category = string.Format("{0}.{1}", asmName, oInfo.DeclaringType.Name );
                        var funTypeString = string.Format("{0}{1}", new string('Q', prms.Length + 1), volatileAttr);
                        var funNameString = toXlValidName(oInfo.Name);
                        var funPrmString = string.Join(", ", prms.Select(x =>x.Name).ToArray());
                        var macroType = @"1";
                        var funHelp = "";
                        var argsHelp = prms.Select(x =>x.ParameterType.Name + " ").ToArray();
                        return FSharpOption<UdfInfo>.Some(new UdfInfo(funTypeString, funNameString, funPrmString, macroType, category, funHelp, argsHelp));
                    }
                case 4: // XlInstance
                    {
                        var iInfo = ((XlMember.XlInstance)xlMember).item;
                        var volatileAttr = (iInfo.GetCustomAttributes(typeof(XlVolatileAttribute), false).LongLength > 0) ? "!" : "";
                        var asmName = iInfo.DeclaringType.Assembly.GetName().Name;
                        var prms = iInfo.GetParameters();
                        var category = string.Format("{0}", asmName);
                        // Two more 'Q' than parameters: one for the result and one for the target
                        // object. Deposit(double) gives "QQQ".
                        var funTypeString = new string('Q', prms.Length + 2) + volatileAttr;
                        // The dot survives sanitizing, so Account.Deposit registers as
                        // "Account.Deposit".
                        var funNameString = toXlValidName(string.Format("{0}.{1}", iInfo.DeclaringType.Name, iInfo.Name));
                        // The first argument is named "this", then the method's own parameter
                        // names, e.g. "this, amount".
                        var funPrmString = string.Join(", ", Enumerable.Range(0, prms.Length + 1).Select(i => (i == 0) ? "this" : prms[i - 1].Name).ToArray());
                        var macroType = @"1";
                        var funHelp = "";
                        var argsHelp = Enumerable.Range(0, prms.Length + 1).Select(i => ParamLabelPrefix(iInfo, prms, i)).ToArray();
                        return FSharpOption<UdfInfo>.Some(new UdfInfo(funTypeString, funNameString, funPrmString, macroType, category, funHelp, argsHelp));
                     }
                 default:
                   return null; // reverse converters are currently unsupported
            }
        }
        #endregion

        #region Monitoring Methods and Adding Converters
        /// <summary>
        /// Both halves are computed for every member, and registration info results only when both
        /// are Some. The name text is left empty here; ReloadAssemblies replaces it with "Func{i}".
        /// XlDelegates.getFuncPtr turns the compiled delegate and its 16-or-32 width into the
        /// address stored in the info.
        /// </summary>
        internal static FSharpOption<XlFunctionRegInfo> getRegInfo(UdfAdapter.XlMember xlMember)
        {
            var uInfo = getUdfInfo(xlMember);
            var xInfo = getXlDelegateInfo(xlMember);
            if ((uInfo != null) && (xInfo != null))
                return FSharpOption<XlFunctionRegInfo>.Some(new XlFunctionRegInfo(uInfo.Value, @"", XlDelegates.getFuncPtr(xInfo.Value.DelegateValue, xInfo.Value.ParameterCount)));
            else
                return null;
        }

        /// <summary>
        /// Tried for static methods that failed the plain function test. F# async is tried first,
        /// then IObservable&lt;T&gt;. Both require exactly one generic argument on the return type,
        /// and that element type must have a "from" converter. FSharpAsync&lt;double&gt; gives
        /// XlFSharpAsyncStatic and IObservable&lt;int&gt; gives XlObservableStatic.
        /// Task&lt;double&gt;, lacking its own converter, ends as XlOther.
        /// </summary>
        internal static UdfAdapter.XlMember ClassifyMethodFallback(MemberInfo m, MethodInfo methInfo, Unit unitVar)
        {
            // The F# async type is recognised by type name and by its assembly's simple name.
            // signatureIsOK comes earlier in the chain, so the converter probes run even for
            // return types that then fail these name tests.
            if (methInfo.IsStatic
                && methInfo.ReturnType != typeof(void)
                && m.GetCustomAttributes(typeof(Microsoft.FSharp.Core.CLIEventAttribute), false).Length == 0
                && !methInfo.IsGenericMethod
                && methInfo.ReturnType.GetGenericArguments().Length == 1
                && signatureIsOK(
                    FSharpList<Type>.Cons(methInfo.ReturnType.GetGenericArguments()[0], FSharpList<Type>.Empty),
                    FSharpList<Type>.Empty,
                    methInfo.GetParameters(),
                    32)
                && string.Equals(methInfo.ReturnType.Name, "FSharpAsync`1")
                && string.Equals(methInfo.ReturnType.Assembly.GetName().Name, "FSharp.Core")
                )
                return XlMember.NewXlFSharpAsyncStatic(methInfo);

            // The return type must equal IObservable<T> exactly, so a concrete class that merely
            // implements IObservable<T> is not matched.
            if (methInfo.IsStatic
                && methInfo.ReturnType != typeof(void)
                && m.GetCustomAttributes(typeof(Microsoft.FSharp.Core.CLIEventAttribute), false).Length == 0
                && !methInfo.IsGenericMethod
                && methInfo.ReturnType.GetGenericArguments().Length == 1
                && signatureIsOK(
                    FSharpList<Type>.Cons(methInfo.ReturnType.GetGenericArguments()[0], FSharpList<Type>.Empty),
                    FSharpList<Type>.Empty,
                    methInfo.GetParameters(),
                    32)
                && methInfo.ReturnType == typeof(IObservable<>).MakeGenericType(methInfo.ReturnType.GetGenericArguments())
                )
                return XlMember.NewXlObservableStatic(methInfo);

            // Also reached for static void methods and generic methods that are not hooks or
            // converters.
            return XlMember.XlOther;
        }

        /// <summary>
        /// Order decides precedence. A non-generic, parameterless method carrying exactly one
        /// XlWorkbookOpen attribute is an open hook even if it could also serve as a function; the
        /// close hook is checked next. Only then come the sync and async function tests, and
        /// finally the fallback.
        /// </summary>
        internal static UdfAdapter.XlMember ClassifyStaticMethod(MemberInfo m, MethodInfo methInfo, Unit unitVar)
        {
            //run at initialization of workbook
            if (!methInfo.IsGenericMethod
                && methInfo.GetCustomAttributes(typeof(XlWorkbookOpenAttribute), false).Length == 1
                && methInfo.GetParameters().Length == 0)
                return XlMember.NewXlOpen(methInfo);

            //run at termination of workbook
            if (!methInfo.IsGenericMethod
                && methInfo.GetCustomAttributes(typeof(XlWorkbookCloseAttribute), false).Length == 1
                && methInfo.GetParameters().Length == 0)
                return XlMember.NewXlClose(methInfo);

            // Requires a non-void, non-generic method without CLIEvent, whose return type has a
            // "from" converter and whose parameters all have "into" converters, at most 32 of
            // them.
            if (methInfo.ReturnType != typeof(void)
                && m.GetCustomAttributes(typeof(Microsoft.FSharp.Core.CLIEventAttribute), false).Length == 0
                && !methInfo.IsGenericMethod
                && signatureIsOK(FSharpList<Type>.Cons(methInfo.ReturnType, FSharpList<Type>.Empty), FSharpList<Type>.Empty, methInfo.GetParameters(), 32))
            {
                // XlAsync only chooses async over sync after the signature has passed. The
                // method's declared return type therefore needs its own "from" converter even when
                // it is async.
                if (methInfo.GetCustomAttributes(typeof(XlAsyncAttribute), false).Length == 1)
                    return XlMember.NewXlAsyncStatic(methInfo);
                return XlMember.NewXlSyncStatic(methInfo);
            }

            return ClassifyMethodFallback(m, methInfo, null);
        }

        /// <summary>
        /// Callers pass only method members, as toXlMember does, because of the cast. Among
        /// statics, a data converter is recognised first: exactly one XlConverter attribute, one
        /// parameter and a non-void result. Such a method never becomes a worksheet function.
        /// Instance methods go straight to the function test.
        /// </summary>
        internal static UdfAdapter.XlMember ClassifyMember(MemberInfo m, Unit unitVar)
        {
            var methInfo = (MethodInfo)m;
            if (methInfo.IsStatic)
            {
                if (!methInfo.IsGenericMethod
                    && methInfo.GetCustomAttributes(typeof(XlConverterAttribute), false).Length == 1
                    && methInfo.GetParameters().Length == 1
                    && methInfo.ReturnType != typeof(void))
                    return XlMember.NewXlDataConverter(methInfo);
                return ClassifyStaticMethod(m, methInfo, null);
            }

            // The cap of 31 leaves room for the target object within the 32-slot delegate. The
            // declaring type must have an "into" converter so a cell value can be turned back into
            // the object, and the return type needs a "from" converter.
            if (!methInfo.IsGenericMethod
                && methInfo.ReturnType != typeof(void)
                && signatureIsOK(FSharpList<Type>.Cons(methInfo.ReturnType, FSharpList<Type>.Empty), FSharpList<Type>.Cons(methInfo.DeclaringType, FSharpList<Type>.Empty), methInfo.GetParameters(), 31))
                return XlMember.NewXlInstance(methInfo);

            return XlMember.XlOther;
        }

        /// <summary>
        /// Entry point of classification for any member. Properties, fields, events and nested
        /// types are XlOther. A constructor qualifies when it is not static, so type initializers
        /// are excluded. It also needs a "from" converter for its declaring type and at most 32
        /// convertible parameters.
        /// </summary>
        internal static UdfAdapter.XlMember toXlMember(MemberInfo m)
        {
            var mt = m.MemberType;
            switch(mt)
            {
                case MemberTypes.Constructor:
                    {
                        var cInfo = (ConstructorInfo)m;
                        if (
                            !cInfo.IsGenericMethod
                            && !cInfo.IsStatic
                            && signatureIsOK(FSharpList<Type>.Cons(cInfo.DeclaringType, FSharpList<Type>.Empty), FSharpList<Type>.Empty, cInfo.GetParameters(), 32)
                            )
                            return XlMember.NewXlConstructor(cInfo);
                        else
                            return XlMember.XlOther;
                    }
                case MemberTypes.Method:
                    return ClassifyMember(m, null);
                default:
                    return XlMember.XlOther;
            } 
        }

        /// <summary>
        /// Other cases are ignored, so every classified member can be passed in.
        /// </summary>
        internal static void RegisterCustomConverter(XlMember mem)
        {
            if (mem.IsXlDataConverter)
            {
                var conv = ((XlMember.XlDataConverter)mem).item;
                // Adds the converter method to the shared XlCustomConverter registry, which
                // ReloadAssemblies resets before refilling.
                XlConversion.XlCustomConverter.Instance.Add(conv);
            }
        }

        internal static void addCustomConvertersFromType(Type ty)
        {
            // GetMethods returns the public instance and static methods, including inherited ones.
            // ToArray classifies all of them before any is registered, and each classification
            // runs the converter probes for that method.
            var xlMems = ty.GetMethods().Select(m => toXlMember(m)).ToArray();
            foreach (var l in xlMems) {
                RegisterCustomConverter(l);
            }
        }

        /// <summary>
        /// Invokes the parameterless static hook with no target and no arguments. Any exception,
        /// including the TargetInvocationException that wraps one thrown by the hook itself, is
        /// discarded so the remaining hooks still run.
        /// </summary>
        internal static void InvokeXlOpen(XlMember mem)
        {
            if (mem.IsXlOpen)
            {
                var m = ((XlMember.XlOpen)mem).item;
                try
                {
                    m.Invoke(null, null);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Classifies every public method of the type and runs only those that came out as open
        /// hooks, in GetMethods order.
        /// </summary>
        internal static void runXlOpenFromType(Type ty)
        {
            var xlMems = ty.GetMethods().Select(m => toXlMember(m)).ToArray();
            foreach (var l in xlMems)
            {
                InvokeXlOpen(l);
            }
        }

        /// <summary>
        /// Close-hook counterpart of InvokeXlOpen, with the same discard of every exception.
        /// </summary>
        internal static void InvokeXlClose(XlMember mem)
        {
            if (mem.IsXlClose)
            {
                var m = ((XlMember.XlClose)mem).item;
                try
                {
                    m.Invoke(null, null);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Classifies every public method of the type and runs only the close hooks among them.
        /// </summary>
        internal static void runXlCloseFromType(Type ty)
        {
            var xlMems = ty.GetMethods().Select(m => toXlMember(m)).ToArray();
            foreach (var l in xlMems)
            {
                InvokeXlClose(l);
            }
        }

        /// <summary>
        /// Registers converters assembly by assembly and type by type. GetTypes throws
        /// ReflectionTypeLoadException when a type cannot be loaded, and nothing here catches it,
        /// so the loop stops there.
        /// </summary>
        internal static void addCustomConvertersFromAssemblies(IEnumerable<System.Reflection.Assembly> asms)
        {
            foreach (var a in asms)
            {
                foreach (var t in a.GetTypes())
                    addCustomConvertersFromType(t);
            }
        }

        /// <summary>
        /// Open hooks run in assembly order, then in type order within each assembly.
        /// </summary>
        internal static void runXlOpenFromAssemblies(IEnumerable<System.Reflection.Assembly> asms)
        {
            foreach (var a in asms)
            {
                foreach (var t in a.GetTypes())
                    runXlOpenFromType(t);
            }
        }

        /// <summary>
        /// Close hooks run in the same assembly and type order as the open hooks.
        /// </summary>
        internal static void runXlCloseFromAssemblies(IEnumerable<System.Reflection.Assembly> asms)
        {
            foreach (var a in asms)
            {
                foreach (var t in a.GetTypes())
                    runXlCloseFromType(t);
            }
        }

        internal static Type[] getXlRibbonsFromAssembly(System.Reflection.Assembly asm)
        {
            var ts = asm.GetTypes();
            // Compares BaseType directly, so only direct subclasses of XlRibbon are returned; a
            // class derived from such a subclass is not.
            return ts.Where(t => t.BaseType == typeof(IxteRia.Ribbon.XlRibbon)).ToArray();
        }

        internal static Type[] getXlRibbonsFromAssemblies(IEnumerable<System.Reflection.Assembly> asms)
        {
            // Same direct-subclass rule, flattened across assemblies in their given order.
            return asms.Select(asm => asm.GetTypes().Where(t => t.BaseType == typeof(IxteRia.Ribbon.XlRibbon)).ToArray()).SelectMany(ts => ts).ToArray();
        }
        #endregion
        #region Function registration info
        /// <summary>
        /// Repeats until every LabelText is distinct, changing the array in place and returning it.
        /// Each duplicated label gets suffixes 0, 1, 2 in array order, so three "Sum" entries
        /// become "Sum0", "Sum1" and "Sum2". A new name can collide with an existing one, such as
        /// an earlier "Sum0", which is why counting starts over each round.
        /// </summary>
        internal static XlFunctionRegInfo[] makeUniqueLabels(XlFunctionRegInfo[] infos)
        {
            while (true)
            {
                // Counts are rebuilt from scratch each round so that names changed in the last
                // round are seen.
                var labelCounts = new Dictionary<string, int>();
                for (var i = 0; i <= infos.Length - 1; ++i)
                {
                    var funcLabel = infos[i].UdfDetails.LabelText;
                    if (labelCounts.ContainsKey(funcLabel))
                        labelCounts[funcLabel] = labelCounts[funcLabel] + 1;
                    else
                        labelCounts.Add(funcLabel, 1);
                }

                // The number of distinct labels equals the array length only when there are no
                // duplicates. An empty array returns at once.
                if (labelCounts.Count == infos.Length)
                    return infos;

                foreach (var labelCount in labelCounts)
                {
                    if (labelCount.Value > 1)
                    {
                        // The suffix counter restarts at 0 for each duplicated label, and even the
                        // first occurrence gets a suffix.
                        var j = 0;
                        for (var i = 0; i <= infos.Length - 1; ++i)
                            if (string.Equals(infos[i].UdfDetails.LabelText, labelCount.Key))
                            {
                                var oldInfo = infos[i].UdfDetails;
                                var newInfo = new UdfInfo(oldInfo.TypeText, labelCount.Key + j.ToString(), oldInfo.ArgumentText, oldInfo.MacroTypeText, oldInfo.CategoryText, oldInfo.FunHelpText, oldInfo.ArgsHelpList);
                                // Only the label changes. NameText and FunctionAddress are carried
                                // over from the old entry.
                                infos[i] = new XlFunctionRegInfo(newInfo, infos[i].NameText, infos[i].FunctionAddress);
                                j = j + 1;
                            }
                    }
                }
                // Go back and compare again
            }
        }

        #endregion
        #region Get registration info

        internal static XlFunctionRegInfo[] getFunctionRegInfos(System.Reflection.Assembly asm)
        {
            // GetMembers returns public members of every kind, and each is classified and passed
            // to getRegInfo, compiling delegates for those that qualify. Entries whose option is
            // null are dropped before unwrapping.
            var infos = asm.GetTypes().SelectMany(ty => ty.GetMembers().Select(m => toXlMember(m)).Select(x => getRegInfo(x)))
                .Where(x => x != null).Select(x => x.Value);
            return infos.ToArray();
        }

        #endregion

        #region Monitor file changes

        /// <summary>
        /// Checks the file as given first, relative to the current directory. Only then does it try
        /// folder combined with file. Null, meaning None, results when neither exists or when
        /// folder is null or empty. Path.Combine returns file unchanged when file is rooted.
        /// </summary>
        internal static FSharpOption<string> getFullPath(string folder, string file) 
        {
          if (File.Exists(file)) 
            return FSharpOption<string>.Some(file);
          else if (!String.IsNullOrEmpty(folder)) {
            var full = Path.Combine(folder, file);
            if (File.Exists(full))
              return FSharpOption<string>.Some(full);
            else 
              return null;
          }
          else 
            return null;
        }

        /// <summary>
        /// Reads the whole file and loads it from the byte array, so the loaded assembly does not
        /// keep that file path as its location. Any failure, from a missing file to an invalid
        /// image, becomes None, which getAssemblies drops.
        /// </summary>
        internal static FSharpOption<System.Reflection.Assembly> LoadAssemblyOrNone(string path)
        {
            try
            {
                return FSharpOption<System.Reflection.Assembly>.Some(Assembly.Load(File.ReadAllBytes(path)));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Paths come from the user configuration and keep their order. Files that cannot be loaded
        /// are dropped without notice.
        /// </summary>
        internal static System.Reflection.Assembly[] getAssemblies()
        {
            var paths = XlConfiguration.getUserConfigUdfSourceDlls();
            var optionAssemblies = paths.Select(path => LoadAssemblyOrNone(path)).ToArray();
            var assemblies = optionAssemblies.Where(x => x != null).Select(x => x.Value).ToArray();
            return assemblies;
        }
        #endregion

        #region publish UDFs
        /// <summary>
        /// Every field is static, so all instances, including the one behind Instance, read and
        /// write the same state through the getter and setter pairs.
        /// </summary>
        [System.Serializable]
        internal class UdfPublisher
        {
            /// <summary>
            /// Empty until ReloadAssemblies fills it.
            /// </summary>
            internal static XlFunctionRegInfo[] _regFuncs = new XlFunctionRegInfo[0];
            /// <summary>
            /// Starts true. In this class it is changed only through SetRegInfoInit.
            /// </summary>
            internal static bool _isInit = true;
            /// <summary>
            /// Starts as IntPtr.Zero and is changed only through SetThunks.
            /// </summary>
            internal static IntPtr _thunks = IntPtr.Zero;
            internal static string _fakeFun = @"fakeFun";
            internal static string _fakeType = @"fakeType";
            internal static UdfPublisher _instance = new UdfPublisher();

            internal static UdfAdapter.UdfPublisher Instance
            {
                get
                {
                    return _instance;
                }
            }

            internal bool GetRegInfoInit()
            {
                return _isInit;
            }

            internal void SetRegInfoInit(bool v)
            {
                _isInit = v;
            }

            internal IntPtr GetThunks()
            {
                return _thunks;
            }

            internal void SetThunks(IntPtr v)
            {
                _thunks = v;
            }

            internal string GetFakeFun()
            {
                return _fakeFun;
            }

            internal void SetFakeFun(string v)
            {
                _fakeFun = v;
            }

            internal string GetFakeType()
            {
                return _fakeType;
            }

            internal void SetFakeType(string v)
            {
                _fakeType = v;
            }

            internal XlFunctionRegInfo[] GetRegInfos()
            {
                return _regFuncs;
            }

            internal void SetRegInfos(XlFunctionRegInfo[] v)
            {
                _regFuncs = v;
            }

            /// <summary>
            /// Loads the configured DLLs, clears the custom converter registry, and registers the
            /// converters from all assemblies before any function is classified. Only after that
            /// are the registration infos built. Calling it again rebuilds _regFuncs from scratch
            /// rather than adding to it.
            /// </summary>
            internal void ReloadAssemblies()
            {
                var asms = UdfAdapter.getAssemblies();
                XlConversion.XlCustomConverter.Instance.Reset();
                addCustomConvertersFromAssemblies(asms);

                // Names follow position across all assemblies, so the third function overall gets
                // "Func2". Numbering happens before labels are de-duplicated, and makeUniqueLabels
                // changes only labels, so the Func numbers stay positional.
                _regFuncs = UdfAdapter.makeUniqueLabels(asms.SelectMany(x => UdfAdapter.getFunctionRegInfos(x)).Select((x, i) => new XlFunctionRegInfo(x.UdfDetails, string.Format("Func{0}", i), x.FunctionAddress)).ToArray());
            }

        } //end UdfPublisher
        #endregion
    }
    #endregion
}
