/*
 * Gathers helpers for code that works with F# types. The helpers cover option lookups on
 * concurrent dictionaries, union case names, Unix seconds, first-letter casing, URL query parsing,
 * subsequence search and splitting, retry loops, memoization, selective mailbox receives, an
 * option computation builder and a two-case Either union. The search helpers chain together:
 * indexOf finds the first match, indexesOf repeats it over the remaining suffix, and split cuts
 * the array at the offsets it yields. Either carries structural equality, hashing and ordering
 * with every Left before every Right, and the static Either class maps, binds and unwraps its
 * cases.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Reflection;


namespace Garviro.Utilities {

[AutoOpen]
public static partial class Utilities
{
public static Random rand => UtilityClosures.random;

/// <summary>
/// Returns Some with the stored value when the key is present, otherwise null, which F# reads as
/// None.
/// </summary>
public static FSharpOption<TValue> TryFind<TKey, TValue>(ConcurrentDictionary<TKey, TValue> @this, TKey x)
{
  var lookup = Tuple.Create(@this.TryGetValue(x, out var value), value);

  if (lookup.Item1)
    return FSharpOption<TValue>.Some(lookup.Item2);
  else
    return null;
}

/// <summary>
/// Reads the current value, applies update and stores the result, which is also returned; a missing
/// index makes the indexer read throw KeyNotFoundException before update runs.
/// </summary>
public static TValue Update<TKey, TValue>(ConcurrentDictionary<TKey, TValue> @this, TKey index, FSharpFunc<TValue, TValue> update)
{
  var result = update.Invoke(@this[index]);
  @this[index] = result;
  return result;
}

public static string getUnionName(Object o)
{
  Type utype = o.GetType();
  if (FSharpType.IsUnion(utype, null))
  {
    // The tag reader yields the zero-based case tag, which indexes into the case list returned by
    // GetUnionCases below.
    var uReader = FSharpValue.PreComputeUnionTagReader(utype, null);
    int unionTag = uReader.Invoke(o);
    var ucases = FSharpType.GetUnionCases(utype, null);
    var ucase = ucases[unionTag];
    return ucase.Name;
  }
  else
    return "Not a Union";
}

public static long unixTimeNow()
{
  var utcDate = DateTime.UtcNow;
  // One tick is 100 ns, so dividing by 10,000,000 gives whole seconds, truncated; for example 1.5
  // s after the epoch is 15,000,000 ticks, which gives 1.
  var unixTimestamp = (long)(utcDate.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / 10000000;
  return unixTimestamp;
}

public static long toUnixTime(DateTime dt)
{
  // ToUniversalTime treats a DateTime of Unspecified kind as local time before converting.
  var utcDate = dt.ToUniversalTime();
  var unixTimestamp = (long)(utcDate.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / 10000000;
  return unixTimestamp;
}

public static object[] ToObjectArray(IList @this)
{
  // Boxes each element into a new object array in list order.
  return SeqModule.ToArray<object>(@this.Cast<object>());
}

public static string TrimSuffix(string @this, string end)
{
  // Removes at most one copy of the suffix, so "a.txt.txt" trimmed by ".txt" gives "a.txt"; an
  // empty end matches and leaves the string whole.
  if (@this.EndsWith(end))
    return @this.Substring(0, @this.Length - end.Length);
  else
    return @this;
}

public static string capitalize(string str)
{
  // MapIndexed upper-cases only the character at index 0, so "hello world" becomes "Hello world"
  // and an empty string stays empty.
  return StringModule.MapIndexed(FSharpFunc<int, FSharpFunc<char, char>>.FromConverter(i => FSharpFunc<char, char>.FromConverter(c =>
  {
    switch (i)
    {
      case 0:
        {
          return char.ToUpper(c);
        }
      default:
        {
          return c;
        }
    }
  })), str);
}

public static string decapitalize(string str)
{
  // Mirrors capitalize but lower-cases index 0, so "Name" becomes "name".
  return StringModule.MapIndexed(FSharpFunc<int, FSharpFunc<char, char>>.FromConverter(i => FSharpFunc<char, char>.FromConverter(c =>
  {
    switch (i)
    {
      case 0:
        {
          return char.ToLower(c);
        }
      default:
        {
          return c;
        }
    }
  })), str);
}

public static Tuple<string, Tuple<string, FSharpOption<string>>[]> extractQueryParameters(string url)
{
  if (url.Contains("?"))
  {
    // Splits at the last '?', so "a?b?c=1" gives the base "a?b" and the query "c=1".
    int endOfUrl = url.LastIndexOf('?');
    string _url = url.Substring(0, endOfUrl);
    string queryString = url.Substring(endOfUrl + 1, url.Length - (endOfUrl + 1));
    Tuple<string, FSharpOption<string>>[] values = ArrayModule.Map(FSharpFunc<string, Tuple<string, FSharpOption<string>>>.FromConverter((x) =>
    {
      // A count of 2 keeps any later '=' in the value, so "x=a=b" gives ("x", Some "a=b"), while
      // "flag" gives ("flag", None); an empty query yields one ("", None) entry.
      var parts = x.Split(new char[] { '=' }, 2);

      if (parts.Length == 2)
      {
        string val = parts[1];
        string name = parts[0];
        return new Tuple<string, FSharpOption<string>>(name, FSharpOption<string>.Some(val));
      }
      else
      {
        if (parts.Length == 1)
        {
          string name = parts[0];
          return new Tuple<string, FSharpOption<string>>(name, null);
        }
        else
          return Operators.FailWith<Tuple<string, FSharpOption<string>>>("this cannot happen");
      }
    }), queryString.Split(new char[] { '&' }));
    return new Tuple<string, Tuple<string, FSharpOption<string>>[]>(_url, values);
  }

  return new Tuple<string, Tuple<string, FSharpOption<string>>[]>(url, ArrayModule.Empty<Tuple<string, FSharpOption<string>>>());
}

public static Dictionary<string, string> queryToDictFromUrl(string url)
{
  var dict = new Dictionary<string, string>();
  // Unlike extractQueryParameters, this splits at the first '?'.
  var queryPair = url.Split(new char[] { '?' }, 2);

  if (queryPair != null && queryPair.Length == 2)
  { 
    var queryStr = queryPair[1];
    var queries = queryStr.Split(new char[] { '&' });
    SeqModule.Iterate(FSharpFunc<string, Unit>.FromConverter((x) =>
    {
      // A plain split means only pairs with exactly one '=' are kept; "a" and "a=b=c" are skipped,
      // and a repeated name such as "?x=1&x=2" makes Dictionary.Add throw ArgumentException.
      var splitted = x.Split(new char[] { '=' });
      
      if (splitted != null && splitted.Length == 2)
      { 
        string val = splitted[1];
        string name = splitted[0];
        dict.Add(name, val);
        return null;
      }
      else
        return null;
    }), queries);
  }
  
  return dict;
}

/// <summary>
/// Tries each start from 0 to collection.Length - search.Length and returns the first start where
/// no zipped pair differs under F# generic equality. For example, [2;3] in [1;2;3] fails at 0 and
/// matches at 1, giving Some 1. A search longer than the collection gives an empty range and None,
/// while an empty search gives Some 0.
/// </summary>
public static FSharpOption<int> indexOf<t>(t[] search, t[] collection) =>
      ArrayModule.TryFind(FSharpFunc<int, bool>.FromConverter(i =>
        !ArrayModule.Exists(FSharpFunc<Tuple<t, t>, bool>.FromConverter(tupledArg =>
          {
            var x = tupledArg.Item1;
            var y = tupledArg.Item2;
            return !LanguagePrimitives.HashCompare.GenericEqualityIntrinsic(x, y);
          }), ArrayModule.Zip(search, ArrayModule.GetSubArray(collection, i, search.Length)))), SeqModule.ToArray(Operators.CreateSequence(Operators.OperatorIntrinsics.RangeInt32(0, 1, collection.Length - search.Length))));

public static IEnumerable<int> indexesOf<t>(t[] search, t[] collection) =>
      SeqModule.Unfold(FSharpFunc<int, FSharpOption<Tuple<int, int>>>.FromConverter(index =>
      {
        // Searches only the suffix from index, so the offset found is relative to that suffix and
        // is added back to index to get the absolute position.
        var found = Utilities.indexOf(search, ArrayModule.GetSubArray(collection, index, collection.Length - index));

        if (found != null)
        {
          var offset = found.Value;
          // The next search begins after the whole match, so matches never overlap. For example,
          // [0] in [0;5;0] yields 0 and then 2, and the search then stops on the empty suffix.
          var newIndex = index + offset + search.Length;
          return FSharpOption<Tuple<int, int>>.Some(new Tuple<int, int>(index + offset, newIndex));
        }
        else
          return null;
      }), 0);

public static t[][] split<t>(t[] search, t[] collection)
{
  // The lazy indexes sequence is enumerated by both arguments of the zip below, so the search runs
  // once for each.
  var indexes = Utilities.indexesOf(search, collection);
  return SeqModule.ToArray(SeqModule.Map(FSharpFunc<Tuple<int, int>, t[]>.FromConverter(tupledArg =>
    {
      var start = tupledArg.Item1;
      var end = tupledArg.Item2;
      // Starts are 0 and then each match plus the separator length; ends are each match and then
      // collection.Length. For example, separator [0] in [1;0;2;0] gives the pieces [1], [2] and
      // [].
      return ArrayModule.GetSubArray(collection, start, end - start);
    }), SeqModule.Zip(SeqModule.Append(FSharpList<int>.Cons(0, FSharpList<int>.Empty), SeqModule.Map(FSharpFunc<int, int>.FromConverter(x => x + search.Length), indexes)), SeqModule.Append(indexes, FSharpList<int>.Cons(collection.Length, FSharpList<int>.Empty)))));
}

public static Utilities.OptionBuilder maybe => UtilityClosures.option;

/// <summary>
/// Each failure is passed to handle before the next attempt. With limit 3 and f always failing,
/// handle runs three times and the result is None; a limit of 1 or less allows one attempt, and an
/// exception thrown by handle escapes.
/// </summary>
public static FSharpOption<b> retry<b>(int limit, FSharpFunc<Exception, Unit> handle, FSharpFunc<Unit, b> f)
{
  try
  {
      var result = f.Invoke(null);
      return FSharpOption<b>.Some(result);
  }
  catch (Exception ex)
  {
      handle.Invoke(ex);
      if (limit > 1)
          return retry<b>(limit - 1, handle, f);
      else
          return (FSharpOption<b>) null;
  }
}

/// <summary>
/// Same attempt counting as retry, but the outer Delay defers all work until the async starts, and
/// each retry binds computation again, so it is re-run rather than reused.
/// </summary>
public static FSharpAsync<FSharpOption<T>> retryAsync<T>(int limit, FSharpFunc<Exception, Unit> errorHandler, FSharpAsync<T> computation)
{
  var ab = ExtraTopLevelOperators.DefaultAsyncBuilder;
  return ab.Delay<FSharpOption<T>>(FSharpFunc<Unit, FSharpAsync<FSharpOption<T>>>.FromConverter((outerUnit) =>
  {
    return ab.TryWith<FSharpOption<T>>(ab.Delay<FSharpOption<T>>(FSharpFunc<Unit, FSharpAsync<FSharpOption<T>>>.FromConverter((unitVar) =>
      ab.Bind<T, FSharpOption<T>>(computation, FSharpFunc<T, FSharpAsync<FSharpOption<T>>>.FromConverter((_arg1) =>
      {
        return ab.Return<FSharpOption<T>>(FSharpOption<T>.Some(_arg1));
      })))), FSharpFunc<Exception, FSharpAsync<FSharpOption<T>>>.FromConverter((_arg2) =>
      {
        errorHandler.Invoke(_arg2);
        if (limit > 1)
          return ab.ReturnFrom<FSharpOption<T>>(retryAsync<T>(limit - 1, errorHandler, computation));
        else
          return ab.Return<FSharpOption<T>>(null);
      })); 
  }));
}

/// <summary>
/// The cache lives in the closure, so each call to memoize gets its own table; results are stored
/// only when f returns, so a throwing f is called again next time.
/// </summary>
public static FSharpFunc<a, b> memoize<a, b>(FSharpFunc<a, b> f)
{
  var cache = new Dictionary<a, b>();
  return FSharpFunc<a, b>.FromConverter(x => 
  {
    var lookup = Tuple.Create(cache.TryGetValue(x, out var cached), cached);

    if (lookup.Item1)
      return lookup.Item2;
    else
    {
      var result = f.Invoke(x);
      cache[x] = result;
      return result;
    }
  });
}

public static FSharpAsync<b> ReceiveUntil<Msg, b>(FSharpMailboxProcessor<Msg> @this, FSharpFunc<Msg, FSharpOption<b>> pick)
{
  // Declared first and assigned afterwards so that the lambda can call loop recursively through
  // the captured variable.
  FSharpFunc<Unit, FSharpAsync<b>> loop = null;
  loop = FSharpFunc<Unit, FSharpAsync<b>>.FromConverter((unitVar0) =>
  {
    var ab = ExtraTopLevelOperators.DefaultAsyncBuilder;
    return ab.Delay<b>(FSharpFunc<Unit, FSharpAsync<b>>.FromConverter((unitVar) =>
    {
      return ab.Bind<Msg, b>(@this.Receive(null), FSharpFunc<Msg, FSharpAsync<b>>.FromConverter((_arg1) =>
      {
        var msg = _arg1;
        // Each message that pick maps to None has already been taken off the queue by Receive and
        // is dropped before the next receive.
        var picked = pick.Invoke(msg);

        if (picked != null)
        {
          var result = picked.Value;
          return ab.Return<b>(result);
        }
        else
          return ab.ReturnFrom<b>(loop.Invoke(null));
      }));
    }));
  });
  return loop.Invoke(null);
}

[Serializable]
public partial class OptionBuilder
{
  /// <summary>
  /// A None input short-circuits the rest of the chain without calling f.
  /// </summary>
  public FSharpOption<b> Bind<a, b>(FSharpOption<a> x, FSharpFunc<a, FSharpOption<b>> f) => x == null ? null : f.Invoke(x.Value);

  /// <summary>
  /// Returns Some of unit, so a maybe block that ends without return yields Some rather than None.
  /// </summary>
  public FSharpOption<Unit> Zero() => FSharpOption<Unit>.Some(null);

  public FSharpOption<a> Return<a>(a x) => FSharpOption<a>.Some(x);

  public FSharpOption<a> ReturnFrom<a>(FSharpOption<a> x) => x;

  /// <summary>
  /// Delay passes the thunk through unchanged, and Run invokes it, so the body runs when the
  /// builder applies Run.
  /// </summary>
  public FSharpFunc<Unit, FSharpOption<a>> Delay<a>(FSharpFunc<Unit, FSharpOption<a>> f) => f;

  public FSharpOption<a> Run<a>(FSharpFunc<Unit, FSharpOption<a>> f) => f.Invoke(null);

  /// <summary>
  /// Checks cond again after each body that returns Some; a body returning None ends the loop with
  /// None through Bind.
  /// </summary>
  public FSharpOption<Unit> While<a>(FSharpFunc<Unit, bool> cond, FSharpFunc<Unit, FSharpOption<a>> f)
  {
    if (cond.Invoke(null))
      return Bind<a, Unit>(f.Invoke(null), FSharpFunc<a, FSharpOption<Unit>>.FromConverter(_arg1 => While<a>(cond, f)));
    else
      return Zero();
  }
}

/// <summary>
/// Two-case union whose internal constructor limits subclasses to this assembly, in practice the
/// nested Left and Right; Tag is 0 for Left and 1 for Right.
/// </summary>
[Serializable]
[DebuggerDisplay("{__DebugDisplay(),nq}")]
public abstract class Either<left, right> : IEquatable<Utilities.Either<left, right>>, IStructuralEquatable, IComparable<Utilities.Either<left, right>>, IComparable, IStructuralComparable
{
  internal Either()
  {
  }

  public static Utilities.Either<left, right> NewLeft(left item)
  {
    return new Left(item);
  }

  public bool IsLeft => this is Left;

  public static Utilities.Either<left, right> NewRight(right item)
  {
    return new Right(item);
  }

  public bool IsRight => this is Right;

  /// <summary>
  /// Any instance that is not Right reports tag 0.
  /// </summary>
  public int Tag => this is Right ? 1 : 0;

  internal object __DebugDisplay()
  {
    return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<Utilities.Either<left, right>, string>>(new PrintfFormat<FSharpFunc<Utilities.Either<left, right>, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
  }

  public int CompareTo(Utilities.Either<left, right> obj)
  {
    return CompareTo(obj, LanguagePrimitives.GenericComparer);
  }

  public int CompareTo(object obj)
  {
    // Throws InvalidCastException for an object of another type; a null argument reaches the null
    // check and yields 1.
    return CompareTo((Utilities.Either<left, right>)obj);
  }

  public int CompareTo(object obj, IComparer comp)
  {
    var that = (Utilities.Either<left, right>)obj;
    return CompareTo(that, comp);
  }

  private int CompareTo(Utilities.Either<left, right> that, IComparer comp)
  {
    // Any instance sorts after null.
    if (that == null)
      return 1;

    int thisTag = Tag;
    int thatTag = that.Tag;
    // Differing tags give -1 or 1, so every Left orders before every Right whatever the items are.
    if (thisTag != thatTag)
      return thisTag - thatTag;

    if (this is Left)
      return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<left>(comp, ((Left)this).item, ((Left)that).item);
    else
      return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<right>(comp, ((Right)this).item, ((Right)that).item);
  }

  public int GetHashCode(IEqualityComparer comp)
  {
    int tag = Tag;
    int itemHash;
    if (this is Left)
      itemHash = LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<left>(comp, ((Left)this).item);
    else
      itemHash = LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<right>(comp, ((Right)this).item);
    // Adds (tag << 6) + (tag >> 2), which is 0 for Left and 64 for Right, so Left x and Right x
    // with equal item hashes get different results.
    return -1640531527 + (itemHash + ((tag << 6) + (tag >> 2)));
  }

  public sealed override int GetHashCode()
  {
    // Uses the same generic comparer as Equals, so values that compare equal also hash equal.
    return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
  }

  public bool Equals(object obj, IEqualityComparer comp)
  {
    var that = obj as Utilities.Either<left, right>;
    if (that == null)
      return false;
    // Values with different tags are never equal, even when their items are.
    if (Tag != that.Tag)
      return false;

    if (this is Left)
      return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<left>(comp, ((Left)this).item, ((Left)that).item);
    else
      return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<right>(comp, ((Right)this).item, ((Right)that).item);
  }

  public bool Equals(Utilities.Either<left, right> obj)
  {
    if (obj == null)
      return false;
    if (Tag != obj.Tag)
      return false;

    // Uses the ER equality intrinsic rather than a caller-supplied comparer, unlike Equals(object,
    // IEqualityComparer).
    if (this is Left)
      return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<left>(((Left)this).item, ((Left)obj).item);
    else
      return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<right>(((Right)this).item, ((Right)obj).item);
  }

  public sealed override bool Equals(object obj)
  {
    var that = obj as Utilities.Either<left, right>;
    if (that != null)
      return Equals(that);
    else
      return false;
  }

  [Serializable]
  [DebuggerDisplay("{__DebugDisplay(),nq}")]
  public class Left : Utilities.Either<left, right>
  {
    internal readonly left item;

    internal Left(left item)
    {
      this.item = item;
    }

    public left Item => item;
  }

  [Serializable]
  [DebuggerDisplay("{__DebugDisplay(),nq}")]
  public class Right : Utilities.Either<left, right>
  {
    internal readonly right item;

    internal Right(right item)
    {
      this.item = item;
    }

    public right Item => item;
  }
}

public static class Either
{
  public static bool isLeft<a, b>(Utilities.Either<a, b> x)
  {
    // Anything that is not Right counts as Left, including a null reference.
    if (x is Utilities.Either<a, b>.Right)
      return false;
    else
      return true;
  }

  public static Utilities.Either<b, c> mapl<a, b, c>(FSharpFunc<a, b> f, Utilities.Either<a, c> x)
  {
    // A Right is rebuilt with the new Left type parameter, and f is applied only to a Left.
    var right = x as Utilities.Either<a, c>.Right;
    if (right != null)
      return Utilities.Either<b, c>.NewRight(right.Item);
    else
      return Utilities.Either<b, c>.NewLeft(f.Invoke(((Utilities.Either<a, c>.Left)x).Item));
  }

  public static Utilities.Either<c, b> mapr<a, b, c>(FSharpFunc<a, b> f, Utilities.Either<c, a> x)
  {
    // The reverse of mapl: f is applied only to a Right, and a Left is rebuilt.
    var right = x as Utilities.Either<c, a>.Right;
    if (right != null)
      return Utilities.Either<c, b>.NewRight(f.Invoke(right.Item));
    else
      return Utilities.Either<c, b>.NewLeft(((Utilities.Either<c, a>.Left)x).Item);
  }

  public static Utilities.Either<b, c> bindl<a, b, c>(FSharpFunc<a, Utilities.Either<b, c>> f, Utilities.Either<a, c> x)
  {
    var right = x as Utilities.Either<a, c>.Right;
    // f returns an Either itself, so its result is returned as is rather than wrapped again.
    if (right != null)
      return Utilities.Either<b, c>.NewRight(right.Item);
    else
      return f.Invoke(((Utilities.Either<a, c>.Left)x).Item);
  }

  /// <summary>
  /// Both cases share type a, so whichever item is present can be returned directly.
  /// </summary>
  public static a value<a>(Utilities.Either<a, a> x)
  {
    var right = x as Utilities.Either<a, a>.Right;
    if (right != null)
      return right.Item;
    else
      return ((Utilities.Either<a, a>.Left)x).Item;
  }
}
}
}
