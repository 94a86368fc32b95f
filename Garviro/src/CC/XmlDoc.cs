/*
 * Turns F# compiler tooltip data into display text by pulling documentation from XML comment files
 * and from inline doc strings. Tooltip elements go through formatDataTipElement and
 * formatXmlComment. Signature-based comments are resolved by getXElement, which finds the XML file
 * beside the assembly with getXDocument and then the member element with getXmlDocElem. Loaded
 * documents are kept in a shared static cache stamped with the time they were loaded. The
 * directories searched for relative XML paths come from initDocumentFolders, which must run first
 * for such paths to resolve anywhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Compiler.SourceCodeServices;
using Microsoft.Win32;

namespace Garviro.CC {
    static public partial class XmlDoc {
        /// <summary>
        /// Keyed by the requested XML path; each value holds the parsed document, the path it was
        /// actually found at, and when it was loaded or last confirmed current.
        /// </summary>
        internal static Dictionary<string, Tuple<XDocument, string, DateTime>> xDocumentCache = new Dictionary<string, Tuple<XDocument, string, DateTime>>();
        /// <summary>
        /// Searched in order when an XML path is relative; stays empty until initDocumentFolders
        /// fills it.
        /// </summary>
        internal static FSharpList<string> dirsToTry = FSharpList<string>.Empty;

        /// <summary>
        /// Reference assembly folder under Program Files (x86); initDocumentFolders places it first
        /// in dirsToTry.
        /// </summary>
        public static string v40Location => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Reference Assemblies\Microsoft\Framework\.NETFramework\v4.0");
        public static string v45Location => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Reference Assemblies\Microsoft\Framework\.NETFramework\v4.5");

        internal static XName xn(string name) => XName.Get(name);

        internal static string escape(string text) => Garviro.Utilities.ActiproHtml.escape(text);

        /// <summary>
        /// The member documented under key in the XML file beside the assembly file.
        /// </summary>
        internal static FSharpOption<XElement> getXElement(string file, string key) {
            FSharpOption<XDocument> doc = getXDocument(file);
            // An FSharpOption that is null stands for None, so a missing file yields None without
            // looking up the key.
            return doc == null ? null : getXmlDocElem(key, doc.Value);
        }

        /// <summary>
        /// The tooltip's elements, each formatted, with an empty line between them.
        /// </summary>
        public static string getToolTip(FSharpToolTipText tip) {
            // Elements that format to an empty string are dropped, so they add no extra blank
            // lines between the others.
            return string.Join("\n\n", tip.Item.Select(formatDataTipElement).Where(text => text != ""));
        }

        /// <summary>
        /// Builds dirsToTry from the v4.0 reference folder followed by the default value of each
        /// subkey under the AssemblyFoldersEx registry key.
        /// </summary>
        public static void initDocumentFolders(){
            try {
                // The 32-bit registry view is opened explicitly, so the same key is read from both
                // 32-bit and 64-bit processes.
                using var rkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using var key = rkey.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\v4.0.30319\AssemblyFoldersEx", false);
                IEnumerable<string> folders = key.GetSubKeyNames().Select(subkey => {
                    using RegistryKey k = key.OpenSubKey(subkey, false);
                    return k.GetValue("").ToString();
                });
                // ToList enumerates the lazy Select here, while key is still open; each subkey is
                // opened and disposed inside that enumeration.
                dirsToTry = FSharpList<string>.Cons(v40Location, SeqModule.ToList(folders));
                key.Close();
            }
            catch (Exception ex) {
                // Any registry failure is only logged, and dirsToTry keeps its previous value.
                Garviro.Utilities.Logging.debug("Registry Key Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the parsed XML file that sits beside the given file, with the extension swapped
        /// to xml. A cached copy is reused for ten seconds after it was stored. After that it is
        /// reused only if the file has not been written since it was stored; otherwise the file is
        /// loaded again.
        /// </summary>
        static internal FSharpOption<XDocument> getXDocument(string file) {
            // Any exception from the existence check counts as not found.
            Func<string, FSharpOption<string>> tryExists = s => {
                try {
                    if (Garviro.FS.FileSystem.fileSystem.SafeExists(s)) {
                        return FSharpOption<string>.Some(s);
                    }
                    else {
                        return null;
                    }
                }
                catch (Exception) {
                    return null;
                }
            };
            Func<string, FSharpOption<XDocument>> tryLoad = xmlFile => {
                FSharpOption<string> path;
                if (Garviro.FS.FileSystem.fileSystem.IsPathRootedShim(xmlFile)) {
                    path = tryExists(xmlFile);
                }
                else {
                    // The first directory in dirsToTry that contains the file wins; if none does,
                    // path is null.
                    path = dirsToTry.Select(d => tryExists(Path.Combine(d, xmlFile))).FirstOrDefault(found => found != null);
                }
                if (path != null) {
                    string foundPath = path.Value;
                    try {
                        using var stream = Garviro.FS.FileSystem.fileSystem.FileStreamReadShim(foundPath);
                        XDocument xdoc = XDocument.Load(stream);
                        // The cache key is the requested name (xmlFile), not foundPath, so a
                        // relative name is not searched for again while its entry is reused.
                        xDocumentCache[xmlFile] = new Tuple<XDocument, string, DateTime>(xdoc, foundPath, DateTime.Now); // cache for 10 seconds
                        return FSharpOption<XDocument>.Some(xdoc);
                    }
                    catch (Exception exn) {
                        Garviro.Utilities.Logging.debug("Failed to load " + xmlFile + ". " + exn.Message);
                        return null;
                    }
                }
                else {
                    return null;
                }
            };
            string xmlPath = Path.ChangeExtension(file, "xml");
            Tuple<XDocument, string, DateTime> cached;
            // On a cache miss, tryLoad both loads the file and adds it to the cache.
            if (!xDocumentCache.TryGetValue(xmlPath, out cached)) return tryLoad(xmlPath);
            XDocument xd = cached.Item1;
            DateTime oldTime = cached.Item3;
            string cachedPath = cached.Item2;
            if ((DateTime.Now - oldTime).TotalSeconds < 10) {
                return FSharpOption<XDocument>.Some(xd);
            }
            // If the entry was stored after the file's last write, the file is unchanged; the
            // timestamp is renewed so the next ten seconds skip this file-system check.
            if (oldTime > Garviro.FS.FileSystem.fileSystem.GetLastWriteTimeShim(cachedPath)) {
                xDocumentCache[xmlPath] = new Tuple<XDocument, string, DateTime>(xd, cachedPath, DateTime.Now);
                return FSharpOption<XDocument>.Some(xd);
            }
            else return tryLoad(xmlPath);
        }

        // generic functions to help with XML Documentation in tooltips
        static internal string getCref(XElement xe) {
            XAttribute cref = xe.Attribute(xn("cref"));
            if (cref == null) return "";
            string value = cref.Value;
            // A cref shorter than two characters has no prefix and is returned whole.
            if (value.Length < 2) return value;
            char kind = value[0];
            char separator = value[1];
            // Only the prefixes E, F, M, N, P and T are stripped; any other first character leaves
            // the value whole.
            if ("EFMNPT".IndexOf(kind) >= 0 && separator == ':') {
                return value.Substring(2);
            }
            return value;
        }

        /// <summary>
        /// Flattens one level of child nodes into plain text. A see element becomes its cref and a
        /// paramref its name. Text nodes are copied as they are, and any other element gives its
        /// inner text. Comments and processing instructions are skipped.
        /// </summary>
        static internal string elemToText(XElement xe) {
            XNode curNode = xe.FirstNode;
            StringBuilder txt = new StringBuilder();
            while (curNode != null) {
                XElement e = curNode as XElement;
                if (e != null && e.Name == xn("see")) {
                    txt.Append(getCref(e));
                }
                else if (e != null && e.Name == xn("paramref")) {
                    txt.Append(e.Attribute(xn("name")).Value);
                }
                else if (curNode is XText) {
                    txt.Append(((XText)curNode).Value);
                }
                else if (e != null) {
                    txt.Append(e.Value);
                }
                curNode = curNode.NextNode;
            }
            return txt.ToString();
        }

        static internal string getSummary(XElement xe) {
            XElement summary = xe.Element(xn("summary"));
            if (summary != null) {
                // Line breaks are collapsed: a summary of "\n   Gets a value\n   quickly.\n"
                // becomes "Gets a value quickly.".
                string[] lines = elemToText(summary).Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                return string.Join(" ", lines.Select(s => s.Trim()));
            }
            else return "";
        }

        /// <summary>
        /// Lists only the cref of each exception element, without its description, each on a
        /// tab-indented line under an "Exceptions:" heading.
        /// </summary>
        static internal string getExceptions(XElement xe) {
            IEnumerable<XElement> exc = xe.Elements(xn("exception"));
            if (exc.Count() > 0) {
                Func<string, string> indent = s => "\t" + s.Trim();
                Func<XElement, string> getText = e => getCref(e);
                return "\n\nExceptions:\n" + string.Join("\n", exc.Select(getText).Select(indent));
            }
            else return "";
        }

        /// <summary>
        /// Each param element becomes a "name: description" line; the block starts with a blank
        /// line so it can follow a summary directly.
        /// </summary>
        static internal string getParams(XElement xe) {
            IEnumerable<XElement> ps = xe.Elements(xn("param"));
            if (ps.Any()) {
                List<string> lines = ps.Select(p => {
                    string name = p.Attribute(xn("name")).Value;
                    string desc = elemToText(p);
                    return name + ": " + desc;
                }).ToList();
                return "\n\n" + string.Join("\n", lines);
            }
            else return "";
        }

        /// <summary>
        /// Finds the first member under doc/members whose name attribute equals the key exactly and
        /// case-sensitively; if none matches, the result is None (null).
        /// </summary>
        internal static FSharpOption<XElement> getXmlDocElem(string key, XDocument doc) {
            XElement found = doc.Element(xn("doc")).Element(xn("members")).Elements(xn("member"))
                .FirstOrDefault(xe => string.Equals(xe.Attribute(xn("name")).Value, key));
            return found == null ? null : FSharpOption<XElement>.Some(found);
        }

        /// <summary>
        /// Left holds parsed XML for formatting; Right holds a finished display string that callers
        /// return as is.
        /// </summary>
        internal static Garviro.Utilities.Utilities.Either<XElement, string> getStringOrXml(string s) {
            // try xml. if this fails, it's just an unqualified string
            string s2 = s.Trim();
            if (s2.StartsWith("<summary>") && s2.EndsWith(">")) {
                try {
                    // Inline docs usually hold several top-level elements (summary, param, …), so
                    // a phantom root element is wrapped around them to make them parse as one
                    // element.
                    return Garviro.Utilities.Utilities.Either<XElement, string>.NewLeft(XElement.Parse("<phantom>" + s2 + "</phantom>"));
                }
                catch (XmlException) {
                    return Garviro.Utilities.Utilities.Either<XElement, string>.NewRight(escape(s2));
                }
            }
            else {
                // Text between garviro markers is returned as is, without escaping.
                FSharpOption<string> xtext = Garviro.Utilities.String.between("<garviro>", "</garviro>", s2);
                if (xtext != null) {
                    return Garviro.Utilities.Utilities.Either<XElement, string>.NewRight(xtext.Value);
                }
                else return Garviro.Utilities.Utilities.Either<XElement, string>.NewRight(escape(s2));
            }
        }

        internal static string formatXmlComment(FSharpXmlDoc cmt) {
            // The summary and exception list are escaped together, after they are built from the
            // XML.
            Func<XElement, string> formatXElem = xe => escape(getSummary(xe) + getExceptions(xe));
            // Comments given by signature are looked up in the assembly's XML file, None gives an
            // empty string, and any other comment is taken as inline text.
            if (cmt is FSharpXmlDoc.XmlDocFileSignature) {
                FSharpXmlDoc.XmlDocFileSignature subj = (FSharpXmlDoc.XmlDocFileSignature)cmt;
                string key = subj.Item2;
                string file = subj.Item1;
                FSharpOption<XElement> elem = getXElement(file, key);
                if (elem != null) return formatXElem(elem.Value);
                else return "";
            }
            else if (cmt.IsNone) {
                return "";
            }
            else {
                FSharpXmlDoc.Text subj = (FSharpXmlDoc.Text)cmt;
                string text = subj.Item;
                Garviro.Utilities.Utilities.Either<XElement, string> parsed = getStringOrXml(text);
                if (parsed is Garviro.Utilities.Utilities.Either<XElement, string>.Right) return ((Garviro.Utilities.Utilities.Either<XElement, string>.Right)parsed).item;
                else return formatXElem(((Garviro.Utilities.Utilities.Either<XElement, string>.Left)parsed).item);
            }
        }

        /// <summary>
        /// Single elements render as signature, blank line, comment. Groups render as their
        /// signatures, then the comment of the first overload only. Composition errors render as
        /// their message.
        /// </summary>
        internal static string formatDataTipElement(FSharpToolTipElement el) {
            if (el.IsSingle) {
                FSharpToolTipElement.Single subj = (FSharpToolTipElement.Single)el;
                string sig = subj.Item1;
                FSharpXmlDoc comment = subj.Item2;
                return escape(sig) + "\n\n" + formatXmlComment(comment);
            }
            else if (el.IsGroup) {
                FSharpToolTipElement.Group subj = (FSharpToolTipElement.Group)el;
                FSharpList<Tuple<string, FSharpXmlDoc>> es = subj.Item;
                FSharpList<Tuple<string, FSharpXmlDoc>> ess = es;
                string more = "";
                // At most ten overloads are listed: with 13, the first 10 signatures are shown and
                // "   (+3 other overloads)" is appended after the comment.
                if (es.Length > 10) {
                    ess = ListModule.OfSeq(es.Take(10));
                    more = "   (+" + (es.Length - 10) + " other overloads)";
                }
                string signatures = string.Join("\n", ess.Select(tuple => escape(tuple.Item1)));
                return signatures + "\n\n" + formatXmlComment(ess.Head.Item2) + more;
            }
            else if (el.IsCompositionError) {
                FSharpToolTipElement.CompositionError subj = (FSharpToolTipElement.CompositionError)el;
                string errText = subj.Item;
                return "Composition error: " + errText;
            }
            else return "";
        }

        /// <summary>
        /// Builds parameter help from the first tooltip element only, using summary plus parameter
        /// lines instead of summary plus exceptions; unlike formatXmlComment, the text from XML is
        /// not escaped.
        /// </summary>
        public static string getParamInfo(FSharpToolTipText dataTipText) {
            FSharpList<FSharpToolTipElement> es = dataTipText.Item;
            Func<XElement, string> formatParam = xe => getSummary(xe) + getParams(xe);
            FSharpXmlDoc comment = null;
            if (!es.IsEmpty) {
                if (es.Head.IsSingle) {
                    comment = ((FSharpToolTipElement.Single)es.Head).Item2;
                }
                else if (es.Head.IsGroup) {
                    FSharpList<Tuple<string, FSharpXmlDoc>> group = ((FSharpToolTipElement.Group)es.Head).Item;
                    if (!group.IsEmpty) comment = group.Head.Item2;
                }
            }
            if (comment == null) {
                // With no comment to use, F# %A formatting of the element list is returned as a
                // diagnostic text.
                return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<FSharpList<FSharpToolTipElement>, string>, Unit, string, string>("Bad formatParam: %A")).Invoke(es);
            }
            if (comment is FSharpXmlDoc.XmlDocFileSignature) {
                FSharpXmlDoc.XmlDocFileSignature subj = (FSharpXmlDoc.XmlDocFileSignature)comment;
                string key = subj.Item2;
                string file = subj.Item1;
                FSharpOption<XElement> elem = getXElement(file, key);
                if (elem != null) return formatParam(elem.Value);
                else return "";
            }
            else if (comment.IsNone) {
                return "";
            }
            else {
                string summary = ((FSharpXmlDoc.Text)comment).Item;
                Garviro.Utilities.Utilities.Either<XElement, string> parsed = getStringOrXml(summary);
                // A Right result is already finished text, whether escaped or taken from garviro
                // markers, so it is returned unchanged.
                if (parsed is Garviro.Utilities.Utilities.Either<XElement, string>.Right) return ((Garviro.Utilities.Utilities.Either<XElement, string>.Right)parsed).item;
                else return formatParam(((Garviro.Utilities.Utilities.Either<XElement, string>.Left)parsed).item);
            }
        }
    }
}
