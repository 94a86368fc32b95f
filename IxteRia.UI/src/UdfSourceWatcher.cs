/*
 * Uses a single shared instance whose set of watchers is rebuilt under a lock each time
 * WatcherPaths is set. The old watchers are disposed, then each path gets a FileSystemWatcher on
 * its folder, filtered to the file's name. Every watcher event goes to OnFileChanged, which raises
 * Changed without saying which file changed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IxteRia.UI
{
    /// <summary>
    /// Watches the user's UDF files and raises Changed when one of them is written, created or
    /// renamed, so that the add-in reloads them. Setting WatcherPaths replaces the watched set.
    /// </summary>
    public class UdfSourceWatcher
    {
        static readonly UdfSourceWatcher _instance = new UdfSourceWatcher();
        readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();

        public static UdfSourceWatcher Instance
        {
            get { return _instance; }
        }

        public event EventHandler Changed;

        public string[] WatcherPaths
        {
            set
            {
                lock (_watchers)
                {
                    foreach (var w in _watchers)
                        w.Dispose();
                    _watchers.Clear();
                    foreach (var path in value)
                    {
                        string folder = Path.GetDirectoryName(Path.GetFullPath(path));
                        // A path whose folder does not exist is skipped, so that file stays
                        // unwatched until the paths are set again.
                        if (!Directory.Exists(folder))
                            continue;
                        var w = new FileSystemWatcher(folder, Path.GetFileName(path));
                        w.Changed += OnFileChanged;
                        w.Created += OnFileChanged;
                        w.Renamed += OnFileChanged;
                        w.EnableRaisingEvents = true;
                        _watchers.Add(w);
                    }
                }
            }
        }

        void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // The handler is copied first, so removing the last one in between cannot cause a null
            // call. Handlers run on a watcher's thread, not the UI thread.
            var changed = Changed;
            if (changed != null)
                changed(this, EventArgs.Empty);
        }
    }
}
