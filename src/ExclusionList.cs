using System.IO;

namespace Updater
{
    /// <summary>
    /// Manages exclusion rules for file and folder operations
    /// </summary>
    internal class ExclusionList
    {
        /// <summary>
        /// Case-insensitive sets, matching Windows file names: "CONFIG.INI" in a list protects
        /// config.ini. Bare file names match in any folder.
        /// </summary>
        private readonly HashSet<string> excludedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> excludedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> excludedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> protectedFilePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Action<string>? logCallback;

        // Always excluded system folders (should not be deleted/modified)
        private static readonly string[] AlwaysExcludedFolders = { "Temp", "Updater" };

        /// <summary>
        /// Rules are read once, here, from files.txt and folders.txt beside the updater executable,
        /// not from the target folder. A missing list file only logs a warning.
        /// </summary>
        public ExclusionList(Action<string>? logCallback = null)
        {
            this.logCallback = logCallback;

            // Always load from Updater folder (where this DLL is located)
            string updaterFolder = AppDomain.CurrentDomain.BaseDirectory;

            Log($"Loading exclusion rules from: {updaterFolder}");

            // Load from files.txt and folders.txt in Updater folder
            LoadExclusionLists(updaterFolder);

            // Add always excluded folders programmatically
            foreach (string folder in AlwaysExcludedFolders)
            {
                // Added after the lists are read, so Temp (the staging folder) and Updater stay
                // protected even when folders.txt is missing or empty.
                excludedFolders.Add(folder);
            }

            Log($"Exclusion rules loaded:");
            Log($"  - {excludedFiles.Count} protected files");
            Log($"  - {excludedExtensions.Count} protected extensions");
            Log($"  - {excludedFolders.Count} protected folders");
            Log($"  - {protectedFilePaths.Count} protected file paths");
        }

        /// <summary>
        /// Load exclusion lists from text files in Updater folder
        /// </summary>
        private void LoadExclusionLists(string updaterFolder)
        {
            // Load files.txt
            string filesTxtPath = Path.Combine(updaterFolder, "files.txt");
            if (File.Exists(filesTxtPath))
            {
                string content = File.ReadAllText(filesTxtPath);
                // Entries are comma-separated and trimmed, so line breaks after commas are fine,
                // and empty entries are skipped. Example: "config.ini, *.log" gives the file name
                // config.ini and the extension ".log".
                string[] entries = content.Split(',');

                foreach (string entry in entries)
                {
                    string trimmedEntry = entry.Trim();
                    if (string.IsNullOrEmpty(trimmedEntry)) continue;

                    // "*.log" is stored as ".log" to match Path.GetExtension, which includes the
                    // dot and returns only the last extension, so "a.tar.gz" is compared as ".gz".
                    if (trimmedEntry.StartsWith("*."))
                    {
                        // Extension pattern (e.g., *.log, *.config)
                        string extension = trimmedEntry.Substring(1); // Remove *
                        excludedExtensions.Add(extension);
                    }
                    else if (trimmedEntry.Contains("\\") || trimmedEntry.Contains("/"))
                    {
                        // File path with subfolder (e.g., Application\Resources\Images\logo.png)
                        string normalizedPath = trimmedEntry.Replace('/', '\\');
                        // Path entries are relative to the target folder, in the form
                        // Path.GetRelativePath yields, e.g. Application\Resources\Images\logo.png.
                        // They must match exactly, apart from case and slash direction.
                        protectedFilePaths.Add(normalizedPath);
                    }
                    else
                    {
                        // Specific filename (e.g., config.ini, license.txt)
                        excludedFiles.Add(trimmedEntry);
                    }
                }
            }
            else
            {
                Log($"WARNING: files.txt not found at {filesTxtPath}");
            }

            // Load folders.txt
            string foldersTxtPath = Path.Combine(updaterFolder, "folders.txt");
            if (File.Exists(foldersTxtPath))
            {
                string content = File.ReadAllText(foldersTxtPath);
                string[] entries = content.Split(',');

                foreach (string entry in entries)
                {
                    string trimmedEntry = entry.Trim();
                    if (string.IsNullOrEmpty(trimmedEntry)) continue;

                    // Add folder to excluded list, normalized here once as IsFolderExcluded
                    // normalizes the folder it checks, so "Data/Cache/" matches Data\Cache
                    excludedFolders.Add(trimmedEntry.Replace('/', '\\').Trim('\\'));
                }
            }
            else
            {
                Log($"WARNING: folders.txt not found at {foldersTxtPath}");
            }
        }

        /// <summary>
        /// Check if a file should be excluded from deletion
        /// </summary>
        public bool IsFileExcluded(string fileName, string? relativePath = null)
        {
            // Check if full relative path is excluded
            if (!string.IsNullOrEmpty(relativePath))
            {
                string normalizedPath = relativePath.Replace('/', '\\');
                if (protectedFilePaths.Contains(normalizedPath))
                {
                    return true;
                }
            }

            // Check if filename is excluded
            if (excludedFiles.Contains(fileName))
            {
                return true;
            }

            // Check if extension is excluded
            string extension = Path.GetExtension(fileName);
            // A file without an extension never matches an extension rule.
            if (!string.IsNullOrEmpty(extension) && excludedExtensions.Contains(extension))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check if a folder should be excluded from deletion
        /// </summary>
        public bool IsFolderExcluded(string folderPath)
        {
            // Normalize path separators
            string normalizedPath = folderPath.Replace('/', '\\').Trim('\\');

            // Exact match check
            if (excludedFolders.Contains(normalizedPath))
            {
                return true;
            }

            // Check if folder is within an excluded folder (e.g., Temp\SubFolder when Temp is excluded)
            foreach (string excludedFolder in excludedFolders)
            {
                // The trailing backslash keeps "Temp" from matching a sibling such as "Templates"
                // while still matching "Temp\Sub".
                if (normalizedPath.StartsWith(excludedFolder + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Check if a folder path is in the protected file paths (contains protected files)
        /// </summary>
        public bool FolderContainsProtectedFiles(string folderPath)
        {
            string normalizedPath = folderPath.Replace('/', '\\').Trim('\\');

            foreach (string protectedPath in protectedFilePaths)
            {
                // True for every ancestor of a protected path: "Application" and
                // "Application\Resources" both hold Application\Resources\Images\logo.png. Bare
                // names and extension rules are not considered here.
                if (protectedPath.StartsWith(normalizedPath + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private void Log(string message)
        {
            logCallback?.Invoke(message);
        }

        /// <summary>
        /// Get all excluded files (for debugging/logging)
        /// </summary>
        public IReadOnlyCollection<string> GetExcludedFiles() => excludedFiles;

        /// <summary>
        /// Get all excluded extensions (for debugging/logging)
        /// </summary>
        public IReadOnlyCollection<string> GetExcludedExtensions() => excludedExtensions;

        /// <summary>
        /// Get all excluded folders (for debugging/logging)
        /// </summary>
        public IReadOnlyCollection<string> GetExcludedFolders() => excludedFolders;

        /// <summary>
        /// Get all protected file paths (for debugging/logging)
        /// </summary>
        public IReadOnlyCollection<string> GetProtectedFilePaths() => protectedFilePaths;
    }
}
