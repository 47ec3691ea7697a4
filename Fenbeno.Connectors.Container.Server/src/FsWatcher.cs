/*
 * Watches the connectors folder and batches file-system changes before passing them to the
 * connector factory. Created, changed, deleted and renamed .dll files and created or changed .tag
 * files are queued in eventList, which switches on a one-second timer, while directory deletions
 * are handled at once by DirectoryRemoved. Each tick runs RaiseEvents on a task: ConsolidateEvents
 * collapses the queued events per path, created or changed files trigger processing of their
 * top-level connector folder, files still locked are kept in remainingEvents for a later tick, and
 * deletions go to the factory. BlockEvents and UnblockEvents let callers suppress processing,
 * during which batches are discarded. eventList, remainingEvents and the block flag are accessed
 * under syncRoot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Prism.ETL.Shared;
using Fenbeno.Connectors.Base;

namespace Fenbeno.Connectors.Container.Server
{
    /// <summary>
    /// Holds a raw watcher event until the next timer tick consolidates it.
    /// </summary>
    internal class FsEventInfo
    {
        internal FileSystemEventArgs Args { get; }

        internal FsEventInfo(FileSystemEventArgs args)
        {
            Args = args;
        }
    }

    public class FsWatcher : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ServerWrapper).FullName);
        private readonly FileSystemWatcher fsWatcher;
        private readonly FileSystemWatcher dirWatcher;
        private readonly FileSystemWatcher tagWatcher;
        private FileSystemEventHandler fsNewFilesHandler;
        private FileSystemEventHandler fsRemovedFilesHandler;
        private FileSystemEventHandler fsChangedFileHandler;
        /// <summary>
        /// One handler serves the Created, Changed and Deleted subscriptions; the event kind is
        /// read later from the args' ChangeType.
        /// </summary>
        private readonly FileSystemEventHandler handler;
        private readonly RenamedEventHandler fsRenamedFilesHandler;
        private readonly System.Timers.Timer timer;
        private readonly string connectorsPath;
        private readonly DataConnectorFactoryBase factory;
        private bool blockEvents;
        private readonly object syncRoot = new object();
        /// <summary>
        /// Events for files that were locked when processed, keyed by full path, merged back into
        /// the next consolidation.
        /// </summary>
        private readonly IDictionary<string, List<FsEvent>> remainingEvents = new ConcurrentDictionary<string, List<FsEvent>>();

        /// <summary>
        /// Raw events queued between ticks.
        /// </summary>
        private readonly List<FsEventInfo> eventList = new List<FsEventInfo>();
        /// <summary>
        /// Nothing is watched yet: Start subscribes the handlers and enables the watchers, so the
        /// handlers below, which use timer assigned further down, only run after construction ends.
        /// </summary>
        internal FsWatcher(DataConnectorFactoryBase factory)
        {
            this.connectorsPath = Path.Combine(ServerContext.Current.RootFolder, Settings.ConnectorsFolder);
            log.Debug($"FsWatcher constructor , connector folder = {connectorsPath}");
            this.factory = factory;
            this.fsWatcher = new FileSystemWatcher(connectorsPath, "*.dll")
            {
                IncludeSubdirectories = true
            };
            this.tagWatcher = new FileSystemWatcher(connectorsPath, "*.tag")
            {
                IncludeSubdirectories = true
            };
            // This watcher reports only directory-name changes; whether subfolders are included
            // depends on ScanSubFolders.
            this.dirWatcher = new FileSystemWatcher(connectorsPath){
                IncludeSubdirectories = Settings.ScanSubFolders,
                NotifyFilter = NotifyFilters.DirectoryName
            };

            this.handler = (sender, args) =>
            {
                lock (this.syncRoot)
                {
                    // The first event after an idle period starts the timer; ConsolidateEvents
                    // switches it off when a tick finds nothing.
                    if (!this.timer.Enabled)
                    {
                        this.timer.Enabled = true;
                    }
                    this.eventList.Add(new FsEventInfo(args));
                }
            };

            // A rename is queued as Deleted for the old path followed by Created for the new one,
            // e.g. a.dll renamed to b.dll gives Deleted a.dll then Created b.dll, so no Renamed
            // kind comes from this handler.
            this.fsRenamedFilesHandler = (sender, args) =>
            {
                lock (this.syncRoot)
                {
                    if (!this.timer.Enabled)
                    {
                        this.timer.Enabled = true;
                    }
                    // GetDirectoryName returns null only for a root path, in which case the
                    // connectors folder is used.
                    var oldDir = Path.GetDirectoryName(args.OldFullPath) ?? this.connectorsPath;
                    // OldName is relative to the watched folder and may contain subfolders, so
                    // only its file name is kept; FullPath then rebuilds to OldFullPath.
                    var deletedEventArgs = new FileSystemEventArgs(WatcherChangeTypes.Deleted, oldDir, Path.GetFileName(args.OldName));
                    this.eventList.Add(new FsEventInfo(deletedEventArgs));
                    var newDir = Path.GetDirectoryName(args.FullPath) ?? this.connectorsPath;
                    var createdEventArgs = new FileSystemEventArgs(WatcherChangeTypes.Created,
                        newDir, Path.GetFileName(args.Name));
                    this.eventList.Add(new FsEventInfo(createdEventArgs));
                }
            };
            // Ticks every 1000 ms and keeps ticking until a consolidation finds no events.
            this.timer = new System.Timers.Timer
            {
                Interval = 1000,
                AutoReset = true
            };

            this.timer.Elapsed += (s, e) =>
            {
                // Each tick starts its own task, so ticks do not wait for each other; because
                // consolidation drains the queues under the lock, each queued event reaches only
                // one task.
                Task.Factory.StartNew(RaiseEvents).ContinueWith(t =>
                {
                    // Runs only when the task faults or is cancelled; the exception is logged and
                    // not rethrown.
                    log.Warn($"Watcher task failed : {t.Exception?.Message}");
                }, TaskContinuationOptions.NotOnRanToCompletion);
            };
        }

        /// <summary>
        /// Each call adds the handlers again, so it is meant to run once after construction.
        /// </summary>
        public void Start()
        {
            this.fsNewFilesHandler = this.handler;
            this.fsRemovedFilesHandler = this.handler;
            this.fsChangedFileHandler = this.handler;

            this.fsWatcher.IncludeSubdirectories = true;
            this.fsWatcher.Filter = "*.dll";

            this.fsWatcher.Created += this.fsNewFilesHandler;
            this.fsWatcher.Changed += this.fsChangedFileHandler;
            this.fsWatcher.Deleted += this.fsRemovedFilesHandler;
            this.fsWatcher.Renamed += this.fsRenamedFilesHandler;
            this.fsWatcher.EnableRaisingEvents = true;

            // Directory deletions bypass the queue and are handled on the watcher's own thread.
            this.dirWatcher.Deleted += DirectoryRemoved;
            this.dirWatcher.EnableRaisingEvents = true;

            // .tag files raise only Created and Changed here; their deletion or rename produces no
            // event.
            this.tagWatcher.Created += this.fsNewFilesHandler;
            this.tagWatcher.Changed += this.fsChangedFileHandler;
            this.tagWatcher.IncludeSubdirectories = true;
            this.tagWatcher.Filter = "*.tag";
            this.tagWatcher.EnableRaisingEvents = true;
        }

        public void BlockEvents()
        {
            lock (this.syncRoot)
            {
                // Events still get queued while blocked; RaiseEvents discards them and
                // DirectoryRemoved ignores deletions.
                blockEvents = true;
                log.Debug("FsWatcher: Blocked updates from FileSystem.");
            }
        }

        public void UnblockEvents()
        {
            // The single-argument Timer constructor passes the timer itself as the callback state,
            // which is how the callback can dispose it.
            var timer = new Timer(s =>
            {
                var t = (Timer)s;

                // we should not update configuration while the system is reading it, so we wait an amount of
                // time before unblocking the file system events
                lock (this.syncRoot)
                {
                    this.blockEvents = false;
                }
            
                t.SafeDispose();
                log.Debug("FsWatcher: Unblocked updates from FileSystem.");
            });
            // Due in five seconds with a zero period, so the callback runs once.
            timer.Change(TimeSpan.FromSeconds(5), TimeSpan.Zero);
        }

        public void ForceUnblockEvents()
        {
            lock (this.syncRoot)
            {
                // Clears the flag immediately, without the five-second delay of UnblockEvents.
                blockEvents = false;
                log.Debug("FsWatcher: Force Unblocking updates from FileSystem.");
            }
        }

        public void Dispose()
        {
            log.Info($"FsWatcher: Stopping folder watcher ...");
            try
            {
                this.fsWatcher.Created -= this.fsNewFilesHandler;
                this.fsWatcher.Changed -= this.fsChangedFileHandler;
                this.fsWatcher.Deleted -= this.fsRemovedFilesHandler;
                this.fsWatcher.Renamed -= this.fsRenamedFilesHandler;

                this.dirWatcher.Deleted -= DirectoryRemoved;

                this.tagWatcher.Created -= this.fsNewFilesHandler;
                this.tagWatcher.Changed -= this.fsChangedFileHandler;
            }
            finally
            {
                this.fsWatcher.SafeDispose();
                this.dirWatcher.SafeDispose();
                this.tagWatcher.Dispose();
                this.timer.SafeDispose();
            }
        }

        private void RaiseEvents()
        {
            // Consolidation drains both queues under the lock before anything is processed.
            var currentEvents = ConsolidateEvents();

            if (currentEvents.Count == 0)
            {
                return;
            }

            lock (this.syncRoot)
            {
                // check if we are in a big re-org - block all events
                if (blockEvents)
                {
                    //clean up events
                    remainingEvents.Clear();
                    return;
                }                
            }

            foreach (var pair in currentEvents)
            {
                var filename = pair.Key;
                foreach (var fsEvent in currentEvents[pair.Key])
                {
                    switch (fsEvent)
                    {
                        case FsEvent.Created:
                        case FsEvent.Changed:
                            // A file that cannot be opened exclusively is kept in remainingEvents;
                            // since that makes the next consolidation non-empty, the timer keeps
                            // ticking and retries until the file is free.
                            if (!IsLocked(filename))
                            {
                                // The whole top-level connector folder is processed, not the
                                // single file; a file that no longer exists counts as unlocked and
                                // is processed this way too.
                                var folder = GetConnectorFolder(filename);
                                // GetConnectorFolder throws for files outside the connectors
                                // folder, which ends the task; the continuation logs it and the
                                // rest of the batch is not processed.
                                this.factory.ProcessFolder(folder);
                            }
                            else
                            {
                                lock (this.syncRoot)
                                {
                                    if (!remainingEvents.TryGetValue(filename, out List<FsEvent> fsEvents))
                                    {
                                        fsEvents = new List<FsEvent>();
                                        remainingEvents[filename] = fsEvents;
                                    }
                                    log.Debug($"FsWatcher: file {filename} is locked, waiting for its release.");
                                    fsEvents.Add(fsEvent);
                                }
                            }
                            break;
                        case FsEvent.Deleted:
                            log.Debug($"FsWatcher: Removing file {filename}.");
                            // Deletions get the full path and skip the lock check.
                            this.factory.ProcessRemovedFiles(filename);
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// The FileSystemWatcher recieves actions that we need to filter e.g. File EndsWith Ext vs Directory SomehingElse EndWith Ext.
        /// This method consolidates all the events in the queue that have not been processed yet.
        /// If a file gets created and removed we do not want to process it until we actually receive a delete event, so for that file we add just the 
        /// remove event but first clean up everything else about that file already gathered.
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, List<FsEvent>> ConsolidateEvents()
        {
            log.Debug("FsWatcher: Consolidating Events");
            //lock as the watcher and another pass can add events 
            lock (this.syncRoot)
            {
                // Retained locked-file events come first so new events for the same path are
                // judged against them; both queues are emptied inside one lock so handlers and
                // parallel tasks never see them half-drained.
                var potentialEvents = new Dictionary<string, List<FsEvent>>(this.remainingEvents);
                this.remainingEvents.Clear();
                var currentArgs = new List<FsEventInfo>(this.eventList);
                this.eventList.Clear();

                foreach (var newEventArgs in currentArgs)
                {
                    // The first event seen for a full path becomes that path's list.
                    if (!potentialEvents.TryGetValue(newEventArgs.Args.FullPath, out List<FsEvent> events))
                    {
                        events = new List<FsEvent>{ToFsEvent(newEventArgs.Args.ChangeType)};
                        potentialEvents.Add(newEventArgs.Args.FullPath, events);
                        continue;
                    }

                    // An empty list comes from the Created case below removing its only entry; the
                    // next event simply starts the list again.
                    if (events.Count == 0)
                    {
                        events.Add(ToFsEvent(newEventArgs.Args.ChangeType));
                        continue;
                    }

                    // Only the newest entry is compared with the incoming event.
                    var lastItemIndex = events.Count - 1;
                    switch (events[lastItemIndex])
                    {
                        // After Renamed every later event for the path is ignored.
                        case FsEvent.Renamed:
                            break;
                        // Created then Deleted leaves an empty list, so a file that appears and
                        // vanishes in one batch causes no action; Created then Changed or Created
                        // stays [Created].
                        case FsEvent.Created:
                            // Delete event but we never used the new file - which is the multiplication of 3 builds errors
                            if ((newEventArgs.Args.ChangeType & WatcherChangeTypes.Deleted) != 0 && events.Count > 0)
                            {
                                events.RemoveAt(lastItemIndex);
                            }
                            break;
                        // Changed then Deleted becomes [Deleted]; any other event leaves
                        // [Changed].
                        case FsEvent.Changed:
                            //After a change we got a delete we just need to make sure that the last item is the delete
                            if ((newEventArgs.Args.ChangeType & WatcherChangeTypes.Deleted) != 0 && events.Count > 0)
                            {
                                events.RemoveAt(lastItemIndex);
                                events.Add(ToFsEvent(newEventArgs.Args.ChangeType));
                            }
                            break;
                        // Deleted then Created becomes [Created], e.g. a dll replaced by delete
                        // and copy is processed once, with no removal; Changed or Deleted leaves
                        // [Deleted].
                        case FsEvent.Deleted:
                            //A file got a delete before a created but was not used yet, so the create replaces the delete
                            if ((newEventArgs.Args.ChangeType & WatcherChangeTypes.Created) != 0 && events.Count > 0 )
                            {
                                events.RemoveAt(lastItemIndex);
                                events.Add(ToFsEvent(newEventArgs.Args.ChangeType));
                            }
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }

                // The timer stops only when neither queue held anything; the next handler call
                // starts it again.
                if (potentialEvents.Count == 0)
                {
                    timer.Enabled = false;
                }
                return potentialEvents;
            }
        }

        /// <summary>
        /// Opening with FileShare.None fails with IOException while another handle is open; a
        /// missing file counts as unlocked, and other exceptions, such as access denial, reach the
        /// caller.
        /// </summary>
        private bool IsLocked(string filePath)
        {
            bool isBusy = false;
            FileStream stream = null;
            try
            {
                if (File.Exists(filePath) == false)
                {
                    return false;
                }
                
                stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                isBusy = true;
            }
            finally
            {
                // The stream is closed at once; only whether the open succeeded matters.
                stream?.Close();
            }
            return isBusy;
        }

        /// <summary>
        /// With combined flags Created wins over Deleted, and Deleted over Changed; a plain rename
        /// maps to Renamed.
        /// </summary>
        private static FsEvent ToFsEvent(WatcherChangeTypes watcherChangeTypes)
        {
            if ((watcherChangeTypes & WatcherChangeTypes.Created) != 0)
            {
                return FsEvent.Created;
            }

            if ((watcherChangeTypes & WatcherChangeTypes.Deleted) != 0)
            {
                return FsEvent.Deleted;
            }

            if ((watcherChangeTypes & WatcherChangeTypes.Changed) != 0)
            {
                return FsEvent.Changed;
            }

            return FsEvent.Renamed;
        }

        /// <summary>
        /// Returns the name of the folder directly under the connectors folder, e.g.
        /// root/Foo/bin/x.dll gives "Foo"; a file directly in the root leaves the loop unrun and
        /// returns null.
        /// </summary>
        private string GetConnectorFolder(string filename)
        {
            var rootFolder = new DirectoryInfo(connectorsPath);
            var file = new FileInfo(filename);
            var subFolder = file.Directory;

            if (!IsInside(subFolder, rootFolder))
            {
                throw new Exception($"FsWatcher: File {filename} is outside of Connectors folder.");
            }

            DirectoryInfo connectorFolder = null;
            while (!rootFolder.FullName.Equals(subFolder?.FullName, StringComparison.InvariantCultureIgnoreCase))
            {
                connectorFolder = subFolder;
                subFolder = connectorFolder?.Parent;
            }

            return connectorFolder?.Name;
        }

        /// <summary>
        /// Check if the path folder is inside of the folder root path
        /// </summary>
        /// <param name="path">folder to check</param>
        /// <param name="folder">root folder</param>
        /// <returns>bool</returns>
        private bool IsInside(DirectoryInfo path, DirectoryInfo folder)
        {
            // Paths are compared as text, case-insensitively, walking up parents until a match or
            // the drive root.
            if (String.Equals(path.FullName, folder.FullName, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            if (path.Parent == null)
            {
                return false;
            }

            if (String.Equals(path.Parent.FullName, folder.FullName, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return IsInside(path.Parent, folder);
        }

        private void DirectoryRemoved(object sender, FileSystemEventArgs e)
        {
            lock (this.syncRoot)
            {
                // While blocked a folder deletion is ignored outright, not queued for later.
                if (blockEvents)
                {
                    return;
                }
            }

            var rootFolder = new DirectoryInfo(connectorsPath);
            var path = new DirectoryInfo(e.FullPath);


            if (!IsInside(path, rootFolder))
            {
                throw new Exception($"Folder {path} is outside of Connectors folder.");
            }

            // Removal of the connectors folder itself is ignored.
            if (rootFolder.FullName.Equals(path.FullName, StringComparison.InvariantCultureIgnoreCase)){
                return;
            }
            var parent = path.Parent;
            // Walks up to the folder directly under the root, so deleting root/Foo/bin removes
            // connector folder "Foo".
            while (!rootFolder.FullName.Equals(parent?.FullName, StringComparison.InvariantCultureIgnoreCase))
            {
                path = parent;
                parent = path?.Parent;
            }

            var folderName = path?.Name;
            log.Debug($"FsWatcher: {folderName} folder removed");
            this.factory.RemoveConnectorFolder(folderName);
        }
    }
}
