using System;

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
            /// <summary>
            /// Must be the view whose events were subscribed, since OnClosed detaches from this
            /// one.
            /// </summary>
            internal IEditorView view;

            static AdornmentLayerDefinition layerDefinintion;

            /// <summary>Gets the default adornment layer definition.</summary>
            public static AdornmentLayerDefinition LayerDefinition { get { return layerDefinintion; } }

            public void OnViewTextAreaLayout(object sender, TextViewTextAreaLayoutEventArgs e)
            { this.updateAdorners(e.View); }

            public void OnSelectionChanged(object sender, EditorViewSelectionEventArgs e) 
            { 
                Func<ITextView, Unit> updateFn = 
                        delegate(ITextView textView) { 
                            // Null is returned because F# represents the unit value as null.
                            this.updateAdorners(textView); return null; 
                        };
                updateFn(e.View); 
            }

            protected override void OnClosed()
            {
                var view = this.view;
                // A freshly created delegate still removes the earlier subscription because
                // delegates compare by target and method. Detaching before clearing stops a layout
                // or selection event from redrawing guides afterwards.
                view.TextAreaLayout -=
                    new EventHandler<TextViewTextAreaLayoutEventArgs>(this.OnViewTextAreaLayout);
                view.SelectionChanged -=
                    new EventHandler<EditorViewSelectionEventArgs>(this.OnSelectionChanged);
                var clear = AdornmentLayer.RemoveAllAdornments();
                base.OnClosed();
            }
        }
    }
}
