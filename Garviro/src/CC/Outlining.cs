/*
 * Builds SyntaxEditor outlining ranges for F# text from indentation and line prefixes alone,
 * without a real parse. The parser creates an FSharpOutliningSource from the document's current
 * snapshot. Its constructor turns every line into a LineDetail record, then walks those records.
 * For each line after the first that starts with module or type, it searches forward for the first
 * later line that falls back to that indent or less, and makes a range from the declaration's
 * start to the end of the last non-blank, non-comment line before it. The outliner returns that
 * parse data from the document after translating it to the requested snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Collections;

using ActiproSoftware.Text;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining.Implementation;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.Implementation;

using Garviro.Utilities;

namespace Garviro.CC
{
    /// <summary>
    /// Groups the line record, the outlining source, the parser and the outliner with the small
    /// function and sequence classes that the constructor chain needs.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class Outlining
    {
        /// <summary>
        /// Immutable record made once per snapshot line by LineDetailOfLine. The offsets come
        /// straight from the snapshot line, and the flags come from a prefix test on the text with
        /// leading spaces removed. Equality, hashing and ordering all compare the nine fields by
        /// value.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class LineDetail : IEquatable<LineDetail>, IStructuralEquatable, IComparable<LineDetail>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// Zero-based position of the line, supplied by MapIndexed. OutliningRanges slices the
            /// array with it and BlockEnd builds index ranges from it, so it has to equal the
            /// record's position in the lines array.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 0)]
            public int index
            {
                get { return this.indexValue; }
            }

            [CompilationMapping(SourceConstructFlags.Field, 1)]
            public int startOffset
            {
                get { return this.startOffsetValue; }
            }

            /// <summary>
            /// Snapshot offset where the line's text ends. ContentLineEnd returns it, so a range
            /// stops at the end of the last content line inside the block.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 2)]
            public int endOffset
            {
                get { return this.endOffsetValue; }
            }

            /// <summary>
            /// Indent as a column relative to the line start, not an absolute offset, so lines can
            /// be compared by indentation. For example, a line starting at offset 120 whose text
            /// begins at 124 stores 4.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 3)]
            public int firstNonWhiteSpaceCharacter
            {
                get { return this.firstNonWhiteSpaceCharacterValue; }
            }

            /// <summary>
            /// Comment lines never close a block and are never chosen as the end of one.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 4)]
            public bool isComment
            {
                get { return this.isCommentValue; }
            }


            /// <summary>
            /// Set by a plain prefix test, so any trimmed line beginning with these letters counts,
            /// whether or not a keyword follows.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 5)]
            public bool isModule
            {
                get { return this.isModuleValue; }
            }

            [CompilationMapping(SourceConstructFlags.Field, 6)]
            public bool isType
            {
                get { return this.isTypeValue; }
            }

            /// <summary>
            /// A line starting with "|" never closes a block, so union cases written at the same
            /// indent as their type line stay inside the type's range.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 7)]
            public bool isUnion
            {
                get { return this.isUnionValue; }
            }

            /// <summary>
            /// Tested on the untrimmed text. Blank lines are skipped both when looking for the
            /// closing line and when choosing where the range ends.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 8)]
            public bool isNullOrWhiteSpace
            {
                get { return this.isNullOrWhiteSpaceValue; }
            }

            public LineDetail(int index, int startOffset, int endOffset, int firstNonWhiteSpaceCharacter, bool isComment, bool isModule, bool isType, bool isUnion, bool isNullOrWhiteSpace)
            {
                this.indexValue = index;
                this.startOffsetValue = startOffset;
                this.endOffsetValue = endOffset;
                this.firstNonWhiteSpaceCharacterValue = firstNonWhiteSpaceCharacter;
                this.isCommentValue = isComment;
                this.isModuleValue = isModule;
                this.isTypeValue = isType;
                this.isUnionValue = isUnion;
                this.isNullOrWhiteSpaceValue = isNullOrWhiteSpace;
            }

            /// <summary>
            /// Compares with relational operators instead of subtracting, so extreme values such as
            /// int.MinValue and int.MaxValue still order correctly.
            /// </summary>
            private static int CompareValues(int x, int y)
            {
                if (x < y)
                {
                    return -1;
                }
                return x > y ? 1 : 0;
            }

            /// <summary>
            /// Mixes the running hash, shifted left by 6 and right by 2, with the next value and a
            /// fixed constant. Overflow wraps, because C# integer arithmetic is unchecked by
            /// default.
            /// </summary>
            private static int CombineHash(int hash, int value)
            {
                return -1640531527 + (value + ((hash << 6) + (hash >> 2)));
            }

            /// <summary>
            /// Lexicographic order by field: index first, then the offsets, then the flags with
            /// false before true. Within one snapshot's array every index is distinct, so index
            /// alone decides the order there. A null argument makes this record sort after it.
            /// </summary>
            public int CompareTo(LineDetail obj)
            {
                if (obj == null)
                {
                    return 1;
                }
                int result = CompareValues(this.indexValue, obj.indexValue);
                if (result != 0)
                {
                    return result;
                }
                result = CompareValues(this.startOffsetValue, obj.startOffsetValue);
                if (result != 0)
                {
                    return result;
                }
                result = CompareValues(this.endOffsetValue, obj.endOffsetValue);
                if (result != 0)
                {
                    return result;
                }
                result = CompareValues(this.firstNonWhiteSpaceCharacterValue, obj.firstNonWhiteSpaceCharacterValue);
                if (result != 0)
                {
                    return result;
                }
                result = CompareValues(this.isCommentValue ? 1 : 0, obj.isCommentValue ? 1 : 0);
                if (result != 0)
                {
                    return result;
                }
                result = CompareValues(this.isModuleValue ? 1 : 0, obj.isModuleValue ? 1 : 0);
                if (result != 0)
                {
                    return result;
                }
                result = CompareValues(this.isTypeValue ? 1 : 0, obj.isTypeValue ? 1 : 0);
                if (result != 0)
                {
                    return result;
                }
                result = CompareValues(this.isUnionValue ? 1 : 0, obj.isUnionValue ? 1 : 0);
                if (result != 0)
                {
                    return result;
                }
                return CompareValues(this.isNullOrWhiteSpaceValue ? 1 : 0, obj.isNullOrWhiteSpaceValue ? 1 : 0);
            }

            /// <summary>
            /// A null argument reaches the typed overload and yields 1. An object of any other type
            /// throws InvalidCastException at the cast.
            /// </summary>
            public int CompareTo(object obj)
            {
                return CompareTo((LineDetail)obj);
            }

            /// <summary>
            /// The comparer argument is ignored, so the ordering is the same as the typed
            /// CompareTo.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                LineDetail other = (LineDetail)obj;
                return CompareTo(other);
            }

            /// <summary>
            /// Folds all nine fields in reverse declaration order, starting from 0, and ignores the
            /// comparer. Because Equals compares the same nine fields, equal records get equal
            /// hashes.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                int hash = 0;
                hash = CombineHash(hash, this.isNullOrWhiteSpaceValue ? 1 : 0);
                hash = CombineHash(hash, this.isUnionValue ? 1 : 0);
                hash = CombineHash(hash, this.isTypeValue ? 1 : 0);
                hash = CombineHash(hash, this.isModuleValue ? 1 : 0);
                hash = CombineHash(hash, this.isCommentValue ? 1 : 0);
                hash = CombineHash(hash, this.firstNonWhiteSpaceCharacterValue);
                hash = CombineHash(hash, this.endOffsetValue);
                hash = CombineHash(hash, this.startOffsetValue);
                hash = CombineHash(hash, this.indexValue);
                return hash;
            }

            /// <summary>
            /// Passes the F# generic equality comparer, which the overload above does not use.
            /// </summary>
            public sealed override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Returns false for null or for any non-LineDetail. Otherwise it matches the typed
            /// Equals, and the comparer is ignored.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                LineDetail other = obj as LineDetail;
                if (other == null)
                {
                    return false;
                }
                return this.Equals(other);
            }


            /// <summary>
            /// Compares every field with &amp;&amp;, stopping at the first mismatch.
            /// </summary>
            public bool Equals(LineDetail obj)
            {
                if (obj == null)
                {
                    return false;
                }
                return this.indexValue == obj.indexValue
                    && this.startOffsetValue == obj.startOffsetValue
                    && this.endOffsetValue == obj.endOffsetValue
                    && this.firstNonWhiteSpaceCharacterValue == obj.firstNonWhiteSpaceCharacterValue
                    && this.isCommentValue == obj.isCommentValue
                    && this.isModuleValue == obj.isModuleValue
                    && this.isTypeValue == obj.isTypeValue
                    && this.isUnionValue == obj.isUnionValue
                    && this.isNullOrWhiteSpaceValue == obj.isNullOrWhiteSpaceValue;
            }


            public sealed override bool Equals(object obj)
            {
                LineDetail lineDetail = obj as LineDetail;
                if (lineDetail != null)
                {
                    return this.Equals(lineDetail);
                }
                return false;
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal int indexValue;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal int startOffsetValue;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal int endOffsetValue;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal int firstNonWhiteSpaceCharacterValue;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool isCommentValue;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool isModuleValue;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool isTypeValue;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool isUnionValue;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool isNullOrWhiteSpaceValue;
        }

        /// <summary>
        /// Holds the collapsible ranges computed for one snapshot. It is also the parse data the
        /// parser returns, which is how FSharpOutliner finds it on the document later.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public class FSharpOutliningSource : RangeOutliningSourceBase, IParseData
        {
            /// <summary>
            /// Shared by every instance. The module definition marks ranges opened by a module
            /// line, and typeNodeDefinition marks those opened by a type line.
            /// </summary>
            internal static OutliningNodeDefinition moduleNodeDefinition;
            internal static OutliningNodeDefinition typeNodeDefinition;
            internal int outliningVersion;

            /// <summary>
            /// Reads each line's indent and kind, then adds one collapsible range per module or
            /// type declaration, ending where the indentation comes back to its level.
            /// </summary>
            public FSharpOutliningSource(ITextSnapshot snapshot) : base(snapshot)
            {
                // Materialises every line into an array first, because OutliningRanges slices it
                // by index and rescans forward from each declaration. MapIndexed supplies the
                // position that becomes LineDetail.index.
                LineDetail[] lines = SeqModule.ToArray(SeqModule.MapIndexed(new LineDetailOfLine(), new SnapshotLines(snapshot, null, null, 0, null)));
                // Each tuple is (start offset, end offset, isModule) and arrives in line order. A
                // declaration indented deeper than an enclosing one closes no later than the
                // enclosing one, so its range ends no later than its parent's.
                foreach (Tuple<int, int, bool> range in new OutliningRanges(snapshot, lines, null, 0, null, 0, null))
                {
                    // The third tuple item picks the node definition. Both range ends are absolute
                    // snapshot offsets.
                    this.AddNode(range.Item3 ? moduleNodeDefinition : typeNodeDefinition, new TextRange(range.Item1, range.Item2));
                }
            }
        }

        /// <summary>
        /// Function of (index, line) used by MapIndexed to build one LineDetail per snapshot line.
        /// </summary>
        [Serializable]
        internal class LineDetailOfLine : OptimizedClosures.FSharpFunc<int, ITextSnapshotLine, LineDetail>
        {
            internal LineDetailOfLine()
            {
            }

            public override LineDetail Invoke(int i, ITextSnapshotLine line)
            {
                string text = line.Text;
                // Only space characters are stripped, so a line indented with a tab keeps its tab
                // and matches none of the prefixes below.
                string text2 = text.TrimStart(new char[]
                {
                    ' '
                });
                // The four prefixes "//", "module", "type" and "|" cannot both match one string,
                // so each line sets at most one of those flags. The indent is turned into a column
                // by subtracting the line's start offset.
                return new LineDetail(i, line.StartOffset, line.EndOffset, line.FirstNonWhitespaceCharacterOffset - line.StartOffset, text2.StartsWith("//"), text2.StartsWith("module"), text2.StartsWith("type"), text2.StartsWith("|"), string.IsNullOrWhiteSpace(text));
            }
        }

        /// <summary>
        /// First of the three functions handed to EnumerateFromFunctions. Each time the sequence is
        /// enumerated it opens a new non-generic enumerator over the line collection.
        /// </summary>
        [Serializable]
        internal class OpenLinesEnumerator : FSharpFunc<Unit, IEnumerator>
        {
            internal OpenLinesEnumerator(ITextSnapshotLineCollection inputSequence)
            {
                this.inputSequence = inputSequence;
            }

            public override IEnumerator Invoke(Unit unitVar)
            {
                return ((IEnumerable)this.inputSequence).GetEnumerator();
            }

            /// <summary>
            /// Line collection captured at construction. Every opened enumerator walks this same
            /// collection.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ITextSnapshotLineCollection inputSequence;
        }

        /// <summary>
        /// Advances the enumerator. A false result ends the line sequence.
        /// </summary>
        [Serializable]
        internal class MoveNextLine : FSharpFunc<IEnumerator, bool>
        {
            internal MoveNextLine()
            {
            }

            public override bool Invoke(IEnumerator enumerator)
            {
                return enumerator.MoveNext();
            }
        }

        /// <summary>
        /// Casts the current element to a snapshot line. An element of another type would throw
        /// InvalidCastException.
        /// </summary>
        [Serializable]
        internal class CurrentLine : FSharpFunc<IEnumerator, ITextSnapshotLine>
        {
            internal CurrentLine()
            {
            }

            public override ITextSnapshotLine Invoke(IEnumerator enumerator)
            {
                return (ITextSnapshotLine)enumerator.Current;
            }
        }

        /// <summary>
        /// Resumable sequence that yields every line of snapshot.Lines in order. pc records
        /// progress: 0 not started, 1 enumerator just opened, 2 a line has been yielded, 3
        /// finished.
        /// </summary>
        [Serializable]
        [SpecialName]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class SnapshotLines : GeneratedSequenceBase<ITextSnapshotLine>
        {
            public SnapshotLines(ITextSnapshot snapshot, ITextSnapshotLine line, IEnumerator<ITextSnapshotLine> @enum, int pc, ITextSnapshotLine current)
            {
                this.snapshot = snapshot;
                this.line = line;
                this.@enum = @enum;
                this.pc = pc;
                this.current = current;
            }

            /// <summary>
            /// Returns 1 after placing the next line in current, and 0 once the lines run out.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<ITextSnapshotLine> next)
            {
                bool resume;
                switch (this.pc)
                {
                case 1:
                    resume = false;
                    break;
                case 2:
                    // When resuming after a yield, the previously yielded line is released before
                    // advancing.
                    this.line = null;
                    resume = true;
                    break;
                case 3:
                    // Once finished, every later call returns 0 without touching the enumerator.
                    this.current = null;
                    return 0;
                default:
                    // The first call (pc 0) opens the typed enumerator over the snapshot's lines.
                    ITextSnapshotLineCollection lines = this.snapshot.Lines;
                    this.@enum = Microsoft.FSharp.Core.CompilerServices.RuntimeHelpers.EnumerateFromFunctions<IEnumerator, ITextSnapshotLine>(
                        new OpenLinesEnumerator(lines), new MoveNextLine(), new CurrentLine()).GetEnumerator();
                    this.pc = 1;
                    resume = true;
                    break;
                }
                if (resume && this.@enum.MoveNext())
                {
                    this.line = this.@enum.Current;
                    this.pc = 2;
                    this.current = this.line;
                    return 1;
                }
                // On exhaustion, the inner enumerator is disposed and cleared, so later calls and
                // Close have nothing left to release.
                this.pc = 3;
                if (this.@enum != null)
                {
                    this.@enum.Dispose();
                }
                this.@enum = null;
                this.current = null;
                return 0;
            }

            /// <summary>
            /// Drives the state to 3, disposing the inner enumerator if enumeration started. pc is
            /// set to 3 before Dispose, so a throwing Dispose still ends the loop after one pass.
            /// The exception is unwrapped from RuntimeWrappedException and rethrown afterwards.
            /// </summary>
            public override void Close()
            {
                Exception error = null;
                while (this.pc != 3)
                {
                    try
                    {
                        if (this.pc != 0)
                        {
                            this.pc = 3;
                            if (this.@enum != null)
                            {
                                this.@enum.Dispose();
                            }
                        }
                        this.pc = 3;
                        this.current = null;
                    }
                    catch (Exception e)
                    {
                        object obj = e is RuntimeWrappedException ? ((RuntimeWrappedException)e).WrappedException : e;
                        error = (Exception)obj;
                    }
                }
                if (error != null)
                {
                    throw error;
                }
            }

            /// <summary>
            /// True only between the first and final GenerateNext, the states in which an inner
            /// enumerator may still be open and Close has work to do.
            /// </summary>
            public override bool CheckClose
            {
                get
                {
                    switch (this.pc)
                    {
                    case 0:
                    case 3:
                        return false;
                    default:
                        return true;
                    }
                }
            }

            public override ITextSnapshotLine LastGenerated
            {
                [DebuggerNonUserCode]
                get { return this.current; }
            }

            /// <summary>
            /// Returns a new instance at pc 0 over the same snapshot, so each enumeration restarts
            /// at the first line and shares no state with others.
            /// </summary>
            [DebuggerNonUserCode]
            public override IEnumerator<ITextSnapshotLine> GetFreshEnumerator()
            {
                return new SnapshotLines(this.snapshot, null, null, 0, null);
            }

            public ITextSnapshot snapshot;

            public ITextSnapshotLine line;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public IEnumerator<ITextSnapshotLine> @enum;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ITextSnapshotLine current;
        }

        /// <summary>
        /// Maps a line index to Some(endOffset) for a content line, and to None (null) for a blank
        /// or comment line. BlockEnd uses it to find where a block's text really stops.
        /// </summary>
        [Serializable]
        internal class ContentLineEnd : FSharpFunc<int, FSharpOption<int>>
        {
            internal ContentLineEnd(LineDetail[] lines)
            {
                this.lines = lines;
            }

            public override FSharpOption<int> Invoke(int x)
            {
                LineDetail lineDetail = this.lines[x];
                if (!lineDetail.isNullOrWhiteSpaceValue && !lineDetail.isCommentValue)
                {
                    return FSharpOption<int>.Some(
                        lineDetail.endOffsetValue);
                }
                return null;
            }

            public LineDetail[] lines;
        }

        /// <summary>
        /// For one declaration line1, decides whether line2 closes its block. If it does, it
        /// returns the end offset of the last content line before line2.
        /// </summary>
        [Serializable]
        internal class BlockEnd : FSharpFunc<LineDetail, FSharpOption<int>>
        {
            internal BlockEnd(LineDetail[] lines, LineDetail line1)
            {
                this.lines = lines;
                this.line1 = line1;
            }

            public override FSharpOption<int> Invoke(LineDetail line2)
            {
                // Line2 closes the block when it is real code, indented no deeper than the
                // declaration, and not a union case. For example, with type at column 0, an
                // indented member line continues the block, but a later unindented let line closes
                // it.
                if (!line2.isCommentValue && !line2.isNullOrWhiteSpaceValue && line2.firstNonWhiteSpaceCharacterValue <= this.line1.firstNonWhiteSpaceCharacterValue && !line2.isUnionValue)
                {
                    // Lists the indices from the declaration up to the line before line2,
                    // inclusive, then reverses them so TryPick meets the last line first. Line1
                    // always qualifies as content because it starts with module or type, so the
                    // search always finds a line, at worst the declaration itself.
                    FSharpList<int> fsharpList = ListModule.Reverse<int>(SeqModule.ToList<int>(Operators.CreateSequence<int>(
                        Operators.OperatorIntrinsics.RangeInt32(this.line1.indexValue, 1, line2.indexValue - 1))));
                    FSharpFunc<int, FSharpOption<int>> f = new ContentLineEnd(this.lines);
                    return SeqModule.TryPick<int, int>(f, fsharpList);
                }
                // None tells the caller's TryPick to keep scanning the next line.
                return null;
            }

            public LineDetail[] lines;

            public LineDetail line1;
        }

        /// <summary>
        /// Lazy sequence of outlining ranges, one per module or type line after the first line. It
        /// uses the same pc scheme as SnapshotLines.
        /// </summary>
        [Serializable]
        [SpecialName]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class OutliningRanges : GeneratedSequenceBase<Tuple<int, int, bool>>
        {
            public OutliningRanges(ITextSnapshot snapshot, LineDetail[] lines, LineDetail line1, int endOffset, IEnumerator<LineDetail> @enum, int pc, Tuple<int, int, bool> current)
            {
                this.snapshot = snapshot;
                this.lines = lines;
                this.line1 = line1;
                this.endOffset = endOffset;
                this.@enum = @enum;
                this.pc = pc;
                this.current = current;
            }

            public override int GenerateNext(ref IEnumerable<Tuple<int, int, bool>> next)
            {
                bool resume;
                switch (this.pc)
                {
                case 1:
                    resume = false;
                    break;
                case 2:
                    // After a yield, the previous range's end and declaration are cleared before
                    // scanning resumes.
                    this.endOffset = 0;
                    this.line1 = null;
                    resume = true;
                    break;
                case 3:
                    this.current = null;
                    return 0;
                default:
                    this.@enum = ((IEnumerable<LineDetail>)this.lines).GetEnumerator();
                    this.pc = 1;
                    resume = true;
                    break;
                }
                while (resume && this.@enum.MoveNext())
                {
                    this.line1 = this.@enum.Current;
                    // A declaration at index 0 is skipped, so a module or type on the very first
                    // line gets no range.
                    if ((this.line1.isModuleValue || this.line1.isTypeValue) && this.line1.indexValue != 0)
                    {
                        // The search window starts on the line after the declaration and runs to
                        // the last line, which closes the block when a file ends without a
                        // newline. Example: with 10 lines and the declaration at index 3, start is
                        // 4 and count is 10 - 1 - 3 = 6, covering indices 4 to 9.
                        int first = this.line1.indexValue + 1;
                        int last = this.lines.Length - 1;
                        int start = first < last ? first : last;
                        int remaining = this.lines.Length - 1 - this.line1.indexValue;
                        // A negative count would make GetSubArray throw, so it is floored at zero
                        // for a declaration on the last line.
                        int count = 0 < remaining ? remaining : 0;
                        // TryPick walks the window in line order and stops at the first line for
                        // which BlockEnd returns a value.
                        FSharpOption<int> fsharpOption = ArrayModule.TryPick<LineDetail, int>(new BlockEnd(this.lines, this.line1),
                            ArrayModule.GetSubArray<LineDetail>(this.lines, start, count));
                        // When no later line closes the block, as with the last type in a file,
                        // the range runs to the end of the text.
                        this.endOffset = Option.orDefault<int>(this.snapshot.Length, fsharpOption);
                        this.pc = 2;
                        // The range starts at the beginning of the declaration line, including its
                        // leading spaces.
                        this.current = new Tuple<int, int, bool>(this.line1.startOffsetValue, this.endOffset,
                            this.line1.isModuleValue);
                        return 1;
                    }
                    // Lines that are not declarations are passed over without yielding anything.
                    this.line1 = null;
                }
                this.pc = 3;
                if (this.@enum != null)
                {
                    this.@enum.Dispose();
                }
                this.@enum = null;
                this.current = null;
                return 0;
            }

            /// <summary>
            /// Same shutdown as SnapshotLines.Close: state reaches 3, the enumerator is disposed if
            /// started, and a Dispose exception is rethrown afterwards.
            /// </summary>
            public override void Close()
            {
                Exception error = null;
                while (this.pc != 3)
                {
                    try
                    {
                        if (this.pc != 0)
                        {
                            this.pc = 3;
                            if (this.@enum != null)
                            {
                                this.@enum.Dispose();
                            }
                        }
                        this.pc = 3;
                        this.current = null;
                    }
                    catch (Exception e)
                    {
                        object obj = e is RuntimeWrappedException ? ((RuntimeWrappedException)e).WrappedException : e;
                        error = (Exception)obj;
                    }
                }
                if (error != null)
                {
                    throw error;
                }
            }

            public override bool CheckClose
            {
                get
                {
                    switch (this.pc)
                    {
                    // Only the started, unfinished states need Close to release the lines
                    // enumerator.
                    case 0:
                    case 3:
                        return false;
                    default:
                        return true;
                    }
                }
            }

            public override Tuple<int, int, bool> LastGenerated
            {
                [DebuggerNonUserCode]
                get { return this.current; }
            }

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<int, int, bool>> GetFreshEnumerator()
            {
                // The fresh enumerator passes along the same lines array reference and restarts
                // scanning from the first record.
                return new OutliningRanges(this.snapshot, this.lines, null, 0, null, 0, null);
            }

            public ITextSnapshot snapshot;

            public LineDetail[] lines;

            public LineDetail line1;

            public int endOffset;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public IEnumerator<LineDetail> @enum;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<int, int, bool> current;
        }

        /// <summary>
        /// Computes nothing itself. It hands the editor whatever ranges the parser last stored on
        /// the document as parse data.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public class FSharpOutliner : IOutliner
        {
            IOutliningSource IOutliner.GetOutliningSource(ITextSnapshot snapshot)
            {
                // A document that is not a code document, or parse data that is missing or of
                // another type, gives null, meaning no outlining.
                ICodeDocument codeDocument = snapshot.Document as ICodeDocument;
                if (codeDocument != null)
                {
                    FSharpOutliningSource fsharpOutliningSource = codeDocument.ParseData as FSharpOutliningSource;
                    if (fsharpOutliningSource != null)
                    {
                        // The parse data may have been built on a different snapshot, so it is
                        // translated to the requested one before being returned.
                        fsharpOutliningSource.TranslateTo(snapshot);
                        return fsharpOutliningSource;
                    }
                    return null;
                }
                return null;
            }
        }

        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public class FSharpOutliningParser : ParserBase
        {
            /// <summary>
            /// Returns null when the request carries no snapshot.
            /// </summary>
            public override IParseData Parse(IParseRequest request)
            {
                ITextSnapshot snapshot = request.Snapshot;
                if (!LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<ITextSnapshot>(snapshot, null))
                {
                    // Builds from the document's current snapshot rather than the request's, so
                    // the ranges reflect the latest text. FSharpOutliner then translates them to
                    // whichever snapshot asks.
                    return new FSharpOutliningSource(request.Snapshot.Document.CurrentSnapshot);
                }
                return null;
            }
        }
    }
}
