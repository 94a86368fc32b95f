/*
 * Finds hex color literals such as #fff or #1A2B3C in editor text and draws a 2-pixel bar in that
 * color under each one. The tagger runs a regex over each requested range and yields one tag per
 * match, holding the parsed color and a span mapped back to snapshot offsets. The adornment
 * manager turns each tag into a frozen rectangle on the shared layer definition, which is read
 * when each manager is constructed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Tagging.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;
using ActiproSoftware.Windows.Media;

namespace Garviro.CC
{

    public static class ColorPreview
    {
        [Serializable]
        public class ColorPreviewTag : ITag
        {
            internal Color color;
            public Color Color
            {
                get
                {
                    return this.color;
                }
                set
                {
                    this.color = value;
                }
            }
        }

        [Serializable]
        public class ColorPreviewTagger : TaggerBase<ColorPreviewTag>
        {
            public ColorPreviewTagger(ICodeDocument document) : base("ColorPreview", null, document)
            {
            }

            public override IEnumerable<TagSnapshotRange<ColorPreviewTag>> GetTags(NormalizedTextSnapshotRangeCollection snapshotRanges, object parameter)
            {
                // A null collection yields no tags rather than throwing.
                if (snapshotRanges != null)
                {
                    foreach (TextSnapshotRange snapshotRange in snapshotRanges)
                    {
                        string text = snapshotRange.Text;
                        // Six digits are tried before three, and the trailing \b rejects longer
                        // runs: "#abcd" yields no match, while "#abc;" matches "#abc". Letters
                        // match in either case.
                        MatchCollection matches = Regex.Matches(text, "\\#([a-f0-9]{6}|[a-f0-9]{3})\\b", RegexOptions.IgnoreCase);
                        if (matches.Count > 0)
                        {
                            foreach (Match m in matches)
                            {
                                ColorPreviewTag tag = new ColorPreviewTag()
                                {
                                    Color = UIColor.FromWebColor(m.Value).ToColor()
                                };
                                // Match indexes are relative to the range text, so the range start
                                // is added: a range at offset 100 with a match at index 4, length
                                // 7, gives the span 104 to 111.
                                yield return new TagSnapshotRange<ColorPreviewTag>(TextSnapshotRange.FromSpan(snapshotRange.Snapshot, snapshotRange.StartOffset + m.Index, m.Length), tag);
                            }
                        }
                    }
                }
            }
        }

        [Serializable]
        public class ColorPreviewAdornmentManager : DecorationAdornmentManagerBase<IEditorView, ColorPreviewTag>
        {
            /// <summary>
            /// Assigned by the static initialiser in REPL/CodeCompletion.cs.
            /// </summary>
            internal static AdornmentLayerDefinition layerDefinition;

            public ColorPreviewAdornmentManager(IEditorView view) : base(view, layerDefinition)
            {
            }

            public override void AddAdornment(ITextViewLine viewLine, TagSnapshotRange<ColorPreviewTag> tagRange, TextBounds bounds)
            {
                Rectangle element = new Rectangle()
                {
                    Width = bounds.Width,
                    Height = 2.0,
                    Fill = new SolidColorBrush(tagRange.Tag.Color)
                };
                // Freezing makes the brush unchangeable from here on, so later code cannot alter
                // the color it shows.
                element.Fill.Freeze();
                // The bar fills the bottom 2 pixels of the text bounds, with the left edge rounded
                // to a whole pixel.
                Point point = new Point(Math.Round(bounds.Left), bounds.Bottom - 2.0);
                // ExpandBothEdges lets the adornment's tracked range grow when text is inserted at
                // either end.
                this.AdornmentLayer.AddAdornment(element, point, viewLine, tagRange.SnapshotRange, TextRangeTrackingModes.ExpandBothEdges, null);
            }
            public static AdornmentLayerDefinition LayerDefinition
            {
                get
                {
                    return ColorPreviewAdornmentManager.layerDefinition;
                }
            }
        }
    }
}
