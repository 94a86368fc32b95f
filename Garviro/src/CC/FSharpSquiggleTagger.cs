/*
 * Supplies squiggle tags for an F# code document from an error list that outside code hands in.
 * SetCurrentErrorRanges replaces the stored array of range, classification and message entries,
 * then raises a tags-changed event over the whole current snapshot, so GetTags runs again and
 * returns a sequence built over this tagger and the requested ranges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Tagging.Implementation;

namespace Garviro.CC
    {
    [Serializable]
    public partial class FSharpSquiggleTagger : TaggerBase<ISquiggleTag>
        {
        internal ICodeDocument document;
        internal Tuple<TextSnapshotRange, IClassificationType, string>[] currentErrors;

        public FSharpSquiggleTagger(ICodeDocument document) : base("FSharpSquiggle", null, document)
            {
            this.document = document;
            // Starts as an empty array rather than null, so there is an array to tag before any
            // errors arrive.
            this.currentErrors = new Tuple<TextSnapshotRange, IClassificationType, string>[0];
            }

        public override IEnumerable<TagSnapshotRange<ISquiggleTag>> GetTags(NormalizedTextSnapshotRangeCollection snapshotRanges, object parameter)
            {
            return new Garviro.REPL.CodeCompletion.SquiggleTagSequence(this, snapshotRanges, default(TextSnapshotRange), null, default(TextSnapshotRange), null, default(TextSnapshotRange), null, null, null, null, 0, null);
            }

        public void SetCurrentErrorRanges(Tuple<TextSnapshotRange, IClassificationType, string>[] ranges)
            {
            // Only the array reference is stored, so later edits by the caller to the same array
            // show up here.
            this.currentErrors = ranges;
            // The whole snapshot is marked changed because the new ranges may lie anywhere in the
            // document.
            TagsChangedEventArgs args = new TagsChangedEventArgs(((ITextDocument)this.Document).CurrentSnapshot.SnapshotRange);
            this.OnTagsChanged(args);
            }
        }
    }
