/*
 * Draws thin light-gray vertical indentation guides in one syntax editor view. The constructor
 * subscribes to the view's layout and selection events, and each event rebuilds every guide from
 * the current snapshot. Closing unsubscribes both handlers and clears the layer before the base
 * close runs.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using ActiproSoftware.Text;

using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;
using Microsoft.FSharp.Core;

using Garviro.CC;
using Garviro;

namespace Garviro.CC
{
    public static partial class IndentAdorner
    {
        [Serializable]
        public partial class IndentAdornerManager :  AdornmentManagerBase<IEditorView>
        {
            internal IEditorView view;

            /// <summary>
            /// The static layer definition goes to the base constructor, so the adornment layer
            /// exists before either handler fires.
            /// </summary>
            public IndentAdornerManager(IEditorView view) : base(view, LayerDefinition)
            {
                this.view = view;
                view.TextAreaLayout += new EventHandler<TextViewTextAreaLayoutEventArgs>(this.OnViewTextAreaLayout);
                view.SelectionChanged += new EventHandler<EditorViewSelectionEventArgs>(this.OnSelectionChanged);
            }

            /// <summary>Draws a guide at every fourth column within each line's indentation.</summary>
            internal void updateAdorners(ITextView textView)
            {
                // Each call redraws from scratch, so old guides are cleared first; otherwise they
                // would pile up on every layout.
                AdornmentLayer.RemoveAllAdornments();
                foreach (ITextSnapshotLine line in textView.CurrentSnapshot.Lines)
                {
                    IEditorViewLine viewLine = this.view.GetViewLine(new TextPosition(line.Index, 0));
                    // Indent width counts characters, so a tab counts as one. The column starts at
                    // 4 and must stay below the width: a 12-character indent gets guides at 4 and
                    // 8, an 8-character indent only at 4. When the view gives no line, the line is
                    // skipped.
                    for (int col = 4; viewLine != null && col < line.FirstNonWhitespaceCharacterOffset - line.StartOffset; col += 4)
                    {
                        TextBounds bounds = viewLine.GetCharacterBounds(line.StartOffset + col);
                        // X1 and X2 keep their default 0, so the shape is a vertical stroke as
                        // tall as the character cell.
                        var guide = new Line { Y2 = bounds.Height, Stroke = Brushes.LightGray, StrokeThickness = 1 };
                        AdornmentLayer.AddAdornment(guide, new Point(Math.Round(bounds.Left), bounds.Top), null, null);
                    }
                }
            }

            internal static AdornmentLayerDefinition layerDefinition;

            /// <summary>Gets the default adornment layer definition.</summary>
            public static AdornmentLayerDefinition LayerDefinition { get { return layerDefinition; } }

            public void OnViewTextAreaLayout(object sender, TextViewTextAreaLayoutEventArgs e)
            { this.updateAdorners(e.View); }

            public void OnSelectionChanged(object sender, EditorViewSelectionEventArgs e) 
            { this.updateAdorners(e.View); }

            protected override void OnClosed()
            {
                var view = this.view;
                // A newly built delegate removes the earlier one because delegates compare by
                // target and method; without this the view would keep calling a closed manager.
                view.TextAreaLayout -=
                    new EventHandler<TextViewTextAreaLayoutEventArgs>(this.OnViewTextAreaLayout);
                view.SelectionChanged -=
                    new EventHandler<EditorViewSelectionEventArgs>(this.OnSelectionChanged);
                AdornmentLayer.RemoveAllAdornments();
                base.OnClosed();
            }
        }
    }
}
