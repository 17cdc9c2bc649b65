/*
 * Runs end-to-end tests of the real updater: each instance builds the sample tree in its own
 * temporary root, deploys Updater.exe and the exclusion lists into the tree's Updater folder,
 * stages files in Temp, then starts the updater under mono and clicks its button through xdotool.
 * Tests that stage files wait for Temp to disappear as the sign that the update has finished.
 * Dispose kills a still-running updater and deletes the whole root.
 */
using System.Diagnostics;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// Starts the real Updater.exe under mono, deployed in &lt;folder&gt;\Updater with its lists,
    /// and drives its windows with xdotool. xdotool finds windows by title, so these tests stay in
    /// one class and never run at the same time.
    /// </summary>
    public class UpdaterWindowTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every test gets a separate tree.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
        private readonly string folder;
        private readonly string temp;
        private Process? updater;

        public UpdaterWindowTests()
        {
            // A folder named Updater above the application folder hides none of the staged files.
            folder = Path.Combine(root, "Updater", "App");
            TestDataGenerator.GenerateTestStructure(folder);
            string updaterFolder = Path.Combine(folder, "Updater");
            // Overwrite is needed because the generator has already written a placeholder
            // Updater.exe here.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe"), Path.Combine(updaterFolder, "Updater.exe"), true);
            // The lists go beside the deployed exe, which is the base folder ExclusionList reads
            // from.
            TestDataGenerator.CreateExclusionFiles(updaterFolder);
            // Only the path is set; Temp exists only once Stage creates it.
            temp = Path.Combine(folder, "Temp");
        }

        public void Dispose()
        {
            // A failed assert can leave the updater running inside the tree that is about to be
            // deleted.
            if (updater != null && !updater.HasExited) updater.Kill();
            Directory.Delete(root, true);
        }

        [Fact]
        public void UpdateKeepsProtectedFilesAndInstallsStagedOnes()
        {
            Stage("MyApp.exe", "new exe");
            Stage(@"Application/app.dll", "new dll");
            // config.ini is protected, but the staged copy still replaces it (asserted below).
            Stage("config.ini", "staged config");
            Stage(@"Updater/staged.txt", "updater part");
            Stage("MyUpdate.zip", "package");

            Start("--timeout=300 --size=500x380");
            WaitUntil(() => !Directory.Exists(temp), 60);

            // banner.jpg, icon.png and Application/readme.txt are kept only because they sit in
            // folders on the path to logo.png.
            foreach (string kept in new[] { "license.txt", "Application/Core/Logging/app.log", "Application/Core/core.config",
                "Application/Core/Services/Providers/provider.config", "Application/Resources/Images/logo.png", "UserData/profile.db", "Updater/updater.dll",
                "Application/Resources/Images/banner.jpg", "Application/Resources/icon.png", "Application/readme.txt" })
            {
                Assert.True(File.Exists(Path.Combine(folder, kept)), kept);
            }
            foreach (string gone in new[] { "readme.txt", "Application/Core/engine.dll" })
            {
                Assert.False(File.Exists(Path.Combine(folder, gone)), gone);
            }
            Assert.False(Directory.Exists(Path.Combine(folder, "Application/Resources/Localization")));
            // DoNotTouch is not listed in folders.txt, so it is removed despite its name.
            Assert.False(Directory.Exists(Path.Combine(folder, "DoNotTouch")));

            Assert.Equal("new exe", File.ReadAllText(Path.Combine(folder, "MyApp.exe")));
            Assert.Equal("new dll", File.ReadAllText(Path.Combine(folder, "Application/app.dll")));
            Assert.Equal("staged config", File.ReadAllText(Path.Combine(folder, "config.ini")));
            // Staged files under Updater and the package zip are not left behind.
            Assert.False(File.Exists(Path.Combine(folder, "Updater/staged.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "MyUpdate.zip")));
        }

        [Fact]
        public void LaunchRunsTheApplicationAndExits()
        {
            string marker = Path.Combine(folder, "launched");
            // The staged MyApp.exe is a shell script that creates a marker file, so the marker
            // proves the application was started.
            Stage("MyApp.exe", $"#!/bin/sh\ntouch '{marker}'\n");
            // The executable bit is set in Temp before the update moves the file.
            Run("chmod", $"+x '{Path.Combine(temp, "MyApp.exe")}'");

            Start("--timeout=300 --size=500x380");
            WaitUntil(() => !Directory.Exists(temp), 60);
            ClickButton();

            WaitUntil(() => File.Exists(marker), 15);
            Assert.True(updater!.WaitForExit(15000));
        }

        [Fact]
        public void CancelDuringTheWaitLeavesTheFolderAndTheNextClickCloses()
        {
            Stage("MyApp.exe", "new exe");

            // A long timeout keeps the updater waiting, so the first click lands during the wait.
            Start("--timeout=60000 --size=500x380");
            ClickButton();
            // Gives the updater time to react before the folder is checked.
            Thread.Sleep(1000);

            Assert.True(File.Exists(Path.Combine(folder, "readme.txt")));
            Assert.Equal("Main application executable", File.ReadAllText(Path.Combine(folder, "MyApp.exe")));
            Assert.True(File.Exists(Path.Combine(temp, "MyApp.exe")));
            Assert.False(updater!.HasExited);

            ClickButton();
            Assert.True(updater.WaitForExit(15000));
        }

        [Fact]
        public void WindowSwitchesPlaceAndSizeTheWindow()
        {
            Start("--location=30x40 --size=500x380");
            string geometry = Run("xdotool", "search --sync --onlyvisible --name \"Application Updater\" getwindowgeometry %1");
            Assert.Contains("Position: 30,40", geometry);
            // Waiting for exit keeps the next title search from finding the old window.
            updater!.Kill();
            updater.WaitForExit();

            Start("");
            geometry = Run("xdotool", "search --sync --onlyvisible --name \"Application Updater\" getwindowgeometry %1");
            // With no switches, the updater must use its default size.
            Assert.Contains("Geometry: 484x321", geometry);
        }

        [Fact]
        public void WithoutTempTheFirstClickCloses()
        {
            // Nothing is staged, so Temp is absent and the updater has nothing to install.
            Start("--timeout=300");
            Thread.Sleep(2000);
            ClickButton();

            Assert.True(updater!.WaitForExit(15000));
            Assert.True(File.Exists(Path.Combine(folder, "readme.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "Application/Resources/Localization/en-US.xml")));
        }

        private void Stage(string relativePath, string content)
        {
            string path = Path.Combine(temp, relativePath);
            // Creates Temp itself and any nested folders, such as Application for app.dll.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
        }

        /// <summary>
        /// Starts the deployed updater with --folder and the given switches, and answers its
        /// "Debug Info" box.
        /// </summary>
        private void Start(string switches)
        {
            string exe = Path.Combine(folder, "Updater", "Updater.exe");
            updater = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"--folder={folder}\" {switches}") { UseShellExecute = false });
            // search --sync blocks until the box exists, so Start returns only after the box is
            // dismissed; Run's 20-second limit bounds the wait.
            Run("xdotool", "search --sync --name \"Debug Info\" key --window %1 Return");
        }

        private void ClickButton()
        {
            // The click is relative to the window found by title, so the button must cover the
            // point 434,296.
            Run("xdotool", "search --sync --onlyvisible --name \"Application Updater\" mousemove --window %1 434 296 click 1");
        }

        private static string Run(string program, string arguments)
        {
            var startInfo = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using var process = Process.Start(startInfo)!;
            // Reading the output before waiting keeps a full pipe from blocking the child while
            // WaitForExit waits.
            var output = process.StandardOutput.ReadToEndAsync();
            // Without the limit, an xdotool --sync search for a window that never appears would
            // hang the test.
            if (!process.WaitForExit(20000))
            {
                process.Kill();
                throw new TimeoutException($"{program} {arguments} did not finish");
            }
            return output.Result;
        }

        /// <summary>
        /// Checks the condition first, so it returns at once if the condition already holds;
        /// otherwise polls every 100 ms and throws once more than the given number of seconds has
        /// passed.
        /// </summary>
        private static void WaitUntil(Func<bool> condition, int seconds)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Condition not met in time");
                Thread.Sleep(100);
            }
        }
    }
}
