/*
 * Tests ExclusionList by writing files.txt and folders.txt into the test run's base folder,
 * building an ExclusionList, and checking which file names, relative file paths and folders it
 * treats as protected. xUnit builds a new instance for each test and calls Dispose afterwards, so
 * each test starts without lists from an earlier one.
 */
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// ExclusionList reads files.txt and folders.txt from the running program's base folder, so
    /// each test writes them there and removes them afterwards.
    /// </summary>
    public class ExclusionListTests : IDisposable
    {
        private readonly string filesTxt = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "files.txt");
        private readonly string foldersTxt = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "folders.txt");

        public void Dispose()
        {
            File.Delete(filesTxt);
            File.Delete(foldersTxt);
        }

        [Fact]
        public void ListsProtectFilesAndFolders()
        {
            // Mixed case, a CRLF break, a leading space and both slash kinds; the asserts below
            // expect entries to be split on commas and line breaks, trimmed, and matched without
            // regard to case or slash direction.
            File.WriteAllText(filesTxt, "Config.INI, *.log,\r\n Application\\Resources\\Images\\logo.png, Data/keep.dat");
            File.WriteAllText(foldersTxt, "UserData, Temp, Data/Cache/");
            var exclusions = new ExclusionList();

            // A bare name entry matches at any depth, here two folders down.
            Assert.True(exclusions.IsFileExcluded("config.ini", @"Sub\Dir\config.ini"));
            Assert.True(exclusions.IsFileExcluded("error.LOG"));
            // The name "log" has no extension, so *.log does not match it.
            Assert.False(exclusions.IsFileExcluded("log"));
            Assert.False(exclusions.IsFileExcluded("app.dll", "app.dll"));

            Assert.True(exclusions.IsFileExcluded("logo.png", "Application/Resources/Images/logo.png"));
            Assert.True(exclusions.IsFileExcluded("keep.dat", @"Data\keep.dat"));
            // A path entry protects only that path, not the same name elsewhere.
            Assert.False(exclusions.IsFileExcluded("logo.png", @"Other\logo.png"));

            Assert.True(exclusions.IsFolderExcluded(@"UserData\Cache\Deep"));
            Assert.True(exclusions.IsFolderExcluded("Temp/Sub"));
            Assert.True(exclusions.IsFolderExcluded(@"Data\Cache"));
            // Matching works on whole path segments, so the Temp entry does not cover "Templates".
            Assert.False(exclusions.IsFolderExcluded("Templates"));
            Assert.False(exclusions.IsFolderExcluded("Application"));

            // Only ancestors of a path entry count; the *.log pattern alone does not make
            // Application\Core count.
            Assert.True(exclusions.FolderContainsProtectedFiles("Application"));
            Assert.True(exclusions.FolderContainsProtectedFiles(@"Application\Resources\Images"));
            Assert.False(exclusions.FolderContainsProtectedFiles(@"Application\Core"));
        }

        [Fact]
        public void MissingListsWarnAndKeepTempAndUpdater()
        {
            var log = new List<string>();
            // No lists are written, so the constructor must log the warning yet still protect Temp
            // and Updater.
            var exclusions = new ExclusionList(log.Add);

            Assert.Contains(log, line => line.StartsWith("WARNING: files.txt not found"));
            Assert.True(exclusions.IsFolderExcluded("Temp"));
            Assert.True(exclusions.IsFolderExcluded("Updater"));
            Assert.False(exclusions.IsFileExcluded("config.ini"));
        }
    }
}
