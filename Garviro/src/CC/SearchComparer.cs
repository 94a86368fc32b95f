/*
 *
 * Sorts builtin members after the number inside the argument list
 * then sorts to alphabetic order.
 *
 */

namespace Garviro.CC
{
    using System;
    using System.Collections.Generic;
    using System.Web;
    using System.Windows.Controls;
    using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
    using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
    using Microsoft.FSharp.Core;

    /// <summary>
    /// Used to sort the built-in members in a custom way.
    /// </summary>
    public class SearchComparer : System.Collections.Generic.IComparer<ICompletionItem> {
        int System.Collections.Generic.IComparer<ICompletionItem>.Compare(ICompletionItem xc, ICompletionItem yc) {
            var xx = xc.Text;  // to put in alphabetic order before
            var yy = yc.Text;
            // Plain ordinal text order is the fallback for every case that lacks a parsed number.
            var result = xx.CompareTo(yy);
            {
                const Int32 MAX_TOKENS = 3;
                const Int32 FUNCN = 0;
                const Int32 ARGC = 1;
                const Int32 ARGN = 2;
                // Splitting into at most 3 tokens means text with two spaces in a row, such as "f
                // 5", gives an empty middle token, and the third token keeps the remaining text.
                var Xsemantic = xx.Split(new[] { ' ' }, MAX_TOKENS);
                var Ysemantic = yy.Split(new[] { ' ' }, MAX_TOKENS);
                // An entry of the numbered form sorts before one that is not, whichever side it is.
                var Ynumbered = Ysemantic.Length == MAX_TOKENS && String.Equals(Ysemantic[ARGC], "");
                if (Xsemantic != null && Xsemantic.Length == MAX_TOKENS) {
                    if (String.Equals(Xsemantic[ARGC], "")) {
                        var Xname = Xsemantic[ARGN];
                        var Xfunc = Xsemantic[FUNCN];

                        if (Ysemantic != null && Ysemantic.Length == MAX_TOKENS) {
                            if (String.Equals(Ysemantic[ARGC], "")) {
                                var Yname = Ysemantic[ARGN];
                                var Yfunc = Ysemantic[FUNCN];
                                int xv;
                                // Only when both third tokens parse as integers are the entries
                                // ordered by number.
                                if (Int32.TryParse(Xname, out xv)) {
                                    int yv;
                                    if (Int32.TryParse(Yname, out yv)) {
                                        // The arguments are reversed, so larger numbers sort
                                        // first: 5 before 2; equal numbers go in text order.
                                        var byNumber = yv.CompareTo(xv);
                                        return byNumber != 0 ? byNumber : result;
                                    }

                                    else {
                                        return result;
                                    }
                                }

                                else {
                                    return result;
                                }
                            }
                            else {
                                // The x entry has the numbered form but y does not, so x sorts
                                // first.
                                return -1;
                            }
                        }
                        else {
                            return -1;
                        }
                    }
                    else {
                        return Ynumbered ? 1 : result;
                    }
                }
                else {
                    return Ynumbered ? 1 : result;
                }
            }
        }
    }
}
