/*
 * Singleton that resolves the working folders from StoredData once and does all file listing and
 * moving for the service. Incoming and outgoing files share the FilesPath folder and are told
 * apart by their name prefix, in* or out*. Archive, InProgress and Config subfolders, which ini
 * settings can override, are created under that folder on first use. Outgoing files are moved to
 * InProgress before processing and to Archive when rejected, renamed as needed so nothing already
 * there is overwritten.
 */
using System;
using System.IO;

namespace Service
{
    internal class FileManager
    {
        private static FileManager _instance = new FileManager();

        private string _inDirectory;
        private string _outDirectory;
        private string _archiveDirectory;
        private string _inProgressDirectory;
        private string _confDirectory;

        private FileManager()
        {
            StoredData storedData = StoredData.Instance;
            // Both directories are the FilesPath value itself, so a missing FilesPath setting
            // makes this constructor throw and the type unusable.
            _inDirectory = storedData.GetFilesPath();
            _outDirectory = storedData.GetFilesPath();
            _archiveDirectory = storedData.GetFilesPath("ArchiveFilesPath", "Archive");
            _inProgressDirectory = storedData.GetFilesPath("InProgressFilesPath", "InProgress");
            _confDirectory = storedData.GetFilesPath("ConfFilesPath", "Config");
        }

        public static FileManager Instance { get { return _instance; } }

        public string OutFilesDirectory { get { return _outDirectory; } }
        public string InFilesDirectory { get { return _inDirectory; } }
        public string ConfFilesDirectory { get { return _confDirectory; } }
        public string InProgressFilesDirectory { get { return _inProgressDirectory; } }

        public string OutFilesTemplate { get { return "out*"; } }
        public string InFilesTemplate { get { return "in*"; } }

        public string[] GetOutFiles()
        {
            string[] res = Directory.GetFiles(_outDirectory, OutFilesTemplate);
            // Sorting by full path gives a fixed order, so files are processed in the order of
            // their names.
            Array.Sort(res); // alphabetically
            return res;
        }
        public string[] GetInFiles()
        {
            string[] res = Directory.GetFiles(_inDirectory, InFilesTemplate);
            Array.Sort(res); // alphabetically
            return res;
        }
        public string[] GetInProgressFiles()
        {
            // InProgress holds files moved from the out folder, so the out* pattern is reused
            // here.
            string[] res = Directory.GetFiles(_inProgressDirectory, OutFilesTemplate);
            Array.Sort(res); // alphabetically
            return res;
        }

        public string MoveToArchive(string file)
        {
            return MoveTo(file, _archiveDirectory);
        }
        public string MoveToInProgress(string file)
        {
            return MoveTo(file, _inProgressDirectory);
        }

        /// <summary>
        /// Keeps the name and extension and adds a counter when the destination is taken. Moving
        /// out1.txt when out1.txt already exists gives out1.0.txt, then out1.1.txt, and so on.
        /// Returns the path actually used.
        /// </summary>
        private string MoveTo(string sourceFile, string targetDir)
        {
            string name = Path.GetFileNameWithoutExtension(sourceFile);
            string ext = Path.GetExtension(sourceFile);
            string nameWithDir = Path.Combine(targetDir, name);
            string destination = nameWithDir + ext;
            // if there are files with the same name in InProgress (for some reason)
            // we must avoid overwriting them
            int i = 0; 
            while (File.Exists(destination))
                destination = string.Format("{0}.{1}{2}", nameWithDir, i++, ext);
            // when working with network drive, File.Move very rarely failed
            // copy+delete were implemented to eliminate the error
            File.Copy(sourceFile, destination); 
            // The source is deleted only after the copy succeeded; if Delete throws, the file
            // exists in both places.
            File.Delete(sourceFile);
            return destination;
        }

        public string[] GetConfFiles()
        {
            return Directory.GetFiles(_confDirectory, "channel-*.txt");
        }

        /// <summary>
        /// For channel A this gives channel-A.txt in the config folder, which matches the pattern
        /// GetConfFiles lists.
        /// </summary>
        public string GetConfFilePath(string channel)
        {
            return Path.Combine(_confDirectory, string.Format("channel-{0}.txt", channel));
        }
    }
}
