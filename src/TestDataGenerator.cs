using System;
using System.Linq;

namespace Updater
{
    /// <summary>
    /// Builds a sample tree and matching exclusion lists, but not the Temp folder the update
    /// requires. With these lists, an update keeps the root config.ini and license.txt, every *.log
    /// and *.config file, logo.png with the files beside it in Images, Resources and Application,
    /// UserData and Updater. MyApp.exe, the root readme.txt and other unmatched files are deleted
    /// unless staged again.
    /// </summary>
    internal class TestDataGenerator
    {
        /// <summary>
        /// DEBUG ONLY: Creates a test structure with files and folders for exclusion testing.
        /// To use: Call GenerateTestData() from Form1_Load() or a button click handler.
        /// WARNING: This overwrites existing files in the target folder!
        /// </summary>
        public static void GenerateTestStructure(string basePath, Action<string>? logCallback = null)
        {
            if (!Directory.Exists(basePath)) Directory.CreateDirectory(basePath);

            // Create root level files (some will be protected)
            CreateFile(basePath, "MyApp.exe", "Main application executable");
            CreateFile(basePath, "config.ini", "Global configuration");
            CreateFile(basePath, "license.txt", "License information");
            CreateFile(basePath, "readme.txt", "Readme file");

            // Create protected folders at root level
            CreateFolderWithFiles(basePath, "DoNotTouch", new[] { "update.zip", "temp.dat" });
            // "Updater" is always excluded, so this folder survives whatever folders.txt contains.
            CreateFolderWithFiles(basePath, "Updater", new[] { "Updater.exe", "updater.dll" });
            CreateFolderWithFiles(basePath, "UserData", new[] { "profile.db", "settings.json", "cache.dat" });

            // Application folder structure (4 levels deep)
            string appFolder = Path.Combine(basePath, "Application");
            // CreateFile creates missing folders, so nested levels need no separate
            // CreateDirectory.
            CreateFile(appFolder, "app.dll", "Main application DLL");
            CreateFile(appFolder, "readme.txt", "Application readme");

            // Level 2: Core folder
            string coreFolder = Path.Combine(appFolder, "Core");
            CreateFile(coreFolder, "engine.dll", "Core engine");
            CreateFile(coreFolder, "core.config", "Core configuration");

            // Level 3: Services folder
            string servicesFolder = Path.Combine(coreFolder, "Services");
            CreateFile(servicesFolder, "auth.dll", "Authentication service");
            CreateFile(servicesFolder, "database.config", "Database configuration");

            // Level 4: Providers folder
            string providersFolder = Path.Combine(servicesFolder, "Providers");
            CreateFile(providersFolder, "sql.dll", "SQL provider");
            CreateFile(providersFolder, "cache.dll", "Cache provider");
            CreateFile(providersFolder, "provider.config", "Provider configuration");

            // Logging folder (3 levels)
            string loggingFolder = Path.Combine(coreFolder, "Logging");
            // All three files match "*.log", so Logging stays non-empty and is kept.
            CreateFile(loggingFolder, "app.log", "Application log");
            CreateFile(loggingFolder, "error.log", "Error log");
            CreateFile(loggingFolder, "debug.log", "Debug log");

            // Resources folder (2 levels)
            string resourcesFolder = Path.Combine(appFolder, "Resources");
            CreateFile(resourcesFolder, "icon.png", "Application icon");
            CreateFile(resourcesFolder, "styles.css", "Styles");

            // Images folder (3 levels)
            string imagesFolder = Path.Combine(resourcesFolder, "Images");
            // Protected by the full path entry in files.txt, which also keeps Images, Resources
            // and Application in place with the files directly in them, banner.jpg and splash.png
            // among them.
            CreateFile(imagesFolder, "logo.png", "Company logo - PROTECTED");
            CreateFile(imagesFolder, "banner.jpg", "Banner image");
            CreateFile(imagesFolder, "splash.png", "Splash screen");

            // Localization folder (3 levels)
            string localizationFolder = Path.Combine(resourcesFolder, "Localization");
            CreateFile(localizationFolder, "en-US.xml", "English localization");
            CreateFile(localizationFolder, "de-DE.xml", "German localization");
            CreateFile(localizationFolder, "fr-FR.xml", "French localization");

            if (logCallback != null) logCallback($"Test structure created in: {basePath}");
            if (logCallback != null) logCallback($"Structure includes:");
            if (logCallback != null) logCallback($"  - 4-level deep: Application\\Core\\Services\\Providers");
            if (logCallback != null) logCallback($"  - 3-level branches: Logging, Images, Localization");
        }

        private static void CreateFolderWithFiles(string basePath, string folderName, string[] fileNames)
        {
            string folderPath = Path.Combine(basePath, folderName);
            Directory.CreateDirectory(folderPath);
            foreach (var fileName in fileNames)
            {
                CreateFile(folderPath, fileName, $"Sample content for {fileName}");
            }
        }

        private static void CreateFile(string folderPath, string fileName, string content)
        {
            if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);
            string filePath = Path.Combine(folderPath, fileName);
            File.WriteAllText(filePath, content, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Create exclusion files (files.txt and folders.txt) for testing
        /// </summary>
        public static void CreateExclusionFiles(string basePath, Action<string>? logCallback = null)
        {
            // Create files.txt
            string filesTxtPath = Path.Combine(basePath, "files.txt");
            // One comma-separated line in the format LoadExclusionLists parses: bare names, "*."
            // extensions and a backslash path.
            string filesTxtContent = "config.ini, license.txt, *.log, *.config, Application\\Resources\\Images\\logo.png";
            // When called from GenerateTestData, basePath is the updater's base directory, the
            // same folder ExclusionList reads from.
            File.WriteAllText(filesTxtPath, filesTxtContent);

            // Create folders.txt
            string foldersTxtPath = Path.Combine(basePath, "folders.txt");
            string foldersTxtContent = "UserData";
            File.WriteAllText(foldersTxtPath, foldersTxtContent);

            if (logCallback != null) logCallback($"Exclusion files created in: {basePath}");
            if (logCallback != null) logCallback($"  - files.txt: config.ini, license.txt, *.log, *.config, Application\\Resources\\Images\\logo.png");
            if (logCallback != null) logCallback($"  - folders.txt: UserData");
        }
    }
}
