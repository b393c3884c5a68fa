/*
 * Watches the shared files folder for new in* and out* files. Outgoing files are handled at once
 * on the watcher's event thread: after waiting until the writer releases the file, each one is
 * size-checked, then either moved to InProgress and given to OutFile or archived if too large.
 * Incoming files only raise a flag, which InFilesExist reports and clears, with a folder scan as
 * fallback. BeginWatch also sweeps out files already present, since the watcher reports only new
 * ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Service.Logging;
using System.Threading;

namespace Service
{
    internal class FilesWatcher
    {
        private FileSystemWatcher _inWatcher;
        private FileSystemWatcher _outWatcher;
        private bool _newInFiles = false;

        private IDictionary<string, OutFile> _filesInProcess = new Dictionary<string, OutFile>();

        public FilesWatcher()
        {
            FileManager fileManager = FileManager.Instance;
            _inWatcher = new FileSystemWatcher(fileManager.InFilesDirectory, fileManager.InFilesTemplate);
            _outWatcher = new FileSystemWatcher(fileManager.OutFilesDirectory, fileManager.OutFilesTemplate);
            _inWatcher.Created += OnInFileCreated;
            _outWatcher.Created += OnOutFileCreated;
            // Archive, InProgress and Config sit under the watched folder, so subfolders are
            // excluded and files moved into them are not seen again.
            _inWatcher.IncludeSubdirectories = _outWatcher.IncludeSubdirectories = false;
        }

        public void BeginWatch()
        {
            _inWatcher.EnableRaisingEvents = true;
            _outWatcher.EnableRaisingEvents = true;
            // Events are enabled before the sweep so that a file created during the sweep still
            // raises an event.
            CheckForNewOutFiles();
        }
        public void EndWatch()
        {
            _inWatcher.EnableRaisingEvents = false;
            _outWatcher.EnableRaisingEvents = false;
        }

        private void OnInFileCreated(object sender, FileSystemEventArgs e)
        {
            Log.Message("New 'in' file: " + e.FullPath);
            _newInFiles = true;
        }
        private void OnOutFileCreated(object sender, FileSystemEventArgs e)
        {
            Log.Message("New 'out' file: " + e.FullPath);
            if (EnsureFileIsWritable(e))
                HandleOutFile(e.FullPath);
        }

        /// <summary>
        /// Tries to open the file for writing every half second, up to 120 attempts or about a
        /// minute, since a file still being written cannot be opened that way. Whatever the
        /// outcome, it then waits one more second before returning whether it succeeded.
        /// </summary>
        private bool EnsureFileIsWritable(FileSystemEventArgs e)
        {
            bool isWritable = false;
            int attempts = 0;
            do
            {
                try
                {
                    File.OpenWrite(e.FullPath).Dispose();
                    isWritable = true;
                }
                catch (IOException)
                {
                    Log.Message("UnauthorizedAccessException");
                    Thread.Sleep(500);
                }
            } while (!isWritable && ++attempts < 120); // wait for up to 1 minute, then return false

            Thread.Sleep(1000); // wait for network drives to synch...

            return isWritable;
        }

        public bool InFilesExist
        {
            get
            {
                // Reading this property resets the flag, so each notification is reported once;
                // without a notification it scans the in folder for in* files.
                bool res = _newInFiles;
                if (!res)
                {
                    Log.Message("Haven't received notifications of new 'in' files, so checking them manually...");
                    res = FileManager.Instance.GetInFiles().Length > 0;
                    Log.Message(res ? "Found" : "Not found");
                }
                _newInFiles = false;
                return res;
            }
        }

        public bool CheckForNewOutFiles()
        {
            bool res = false;
            string[] outFiles = FileManager.Instance.GetOutFiles();
            foreach (string file in outFiles)
            {
                res = true;
                HandleOutFile(file);
            }
            return res;
        }

        private void HandleOutFile(string file)
        {
            try
            {
                if (CanBeHandled(file))
                {
                    // Once moved, the file is no longer in the out folder, so a later sweep or
                    // event cannot pick it up again; OutFile works on the InProgress copy.
                    string newPath = FileManager.Instance.MoveToInProgress(file); // this should be done first!
                    new OutFile(newPath);
                }
                else
                    FileManager.Instance.MoveToArchive(file);
            }
            catch (Exception e)
            {
                // Errors from one file are logged so that the sweep in CheckForNewOutFiles goes on
                // with the next file.
                Logging.Log.Error(e);
            }
        }

        /// <summary>
        /// Accepts files of 0 to 102400 bytes inclusive. A 150000-byte file is logged as an error
        /// and, in HandleOutFile, archived unsent.
        /// </summary>
        public static bool CanBeHandled(string file)
        {
            long size = new FileInfo(file).Length;
            const long LOW = 0;
            const long HIGH = 1024 * 100;
            if (size < LOW || size > HIGH)
            {
                Log.Error(string.Format("File {0} has unnacceptable size ({1} bytes). Only 0..100Kb files can be handled", file, size));
                return false;
            }
            return true;
        }
    }
}
