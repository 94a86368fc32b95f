/*
 * Keeps shared static state for XML document lookup: a string-keyed cache of loaded documents, a
 * list of search paths and a counter. The static constructor starts the cache and the path list
 * empty.
 */
using Microsoft.FSharp.Collections;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Garviro.Impl
{
    internal static class XMLDoc
    {
        /// <summary>
        /// Each entry pairs an XDocument with a string and a DateTime.
        /// </summary>
        internal static readonly Dictionary<string, Tuple<XDocument, string, DateTime>> documentCache;

        /// <summary>
        /// An immutable F# list, so it must be reassigned rather than changed in place.
        /// </summary>
        internal static FSharpList<string> searchPaths;

        /// <summary>
        /// The static constructor never sets this, so it starts at zero.
        /// </summary>
        internal static int counter;

        static XMLDoc()
        {
            Dictionary<string, Tuple<XDocument, string, DateTime>> cache = new Dictionary<string, Tuple<XDocument, string, DateTime>>();
            documentCache = cache;
            // Reading these static members runs the initializer of Garviro.CC.XmlDoc; the locals
            // themselves are never used afterwards.
            string v40Location = Garviro.CC.XmlDoc.v40Location;
            string v45Location = Garviro.CC.XmlDoc.v45Location;
            searchPaths = FSharpList<string>.Empty;
        }
    }
}
