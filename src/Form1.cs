/*
 * Updates a target folder from its "Temp" staging subfolder in one pass, driven by a small dialog.
 * The constructor reads command-line switches into static fields, then the Load event scales for
 * DPI and runs StartUpdateProcess. That method waits for the given timeout, loads the
 * ExclusionList, deletes unprotected old content, copies the staged files over it, removes Temp
 * and offers to launch the application. The one button is shared: it cancels while the update
 * runs, launches the application after success and closes the form otherwise, chosen from
 * cancellationTokenSource, updateCompleted and its own Text. The log, status and progress helpers
 * pass themselves to the UI thread through Invoke, so any thread may call them.
 */
using System.Diagnostics;

namespace Updater
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Milliseconds to wait before touching files, set by --timeout; -1 means the switch was
        /// not given, and only a value above zero causes a wait.
        /// </summary>
        private static int timeout = -1;
        /// <summary>
        /// Set by --folder; while it stays empty, Form1_Load logs usage and starts no update.
        /// </summary>
        private static string folder = string.Empty;

        /// <summary>
        /// The 96 DPI baseline the layout was designed at; NormalizeDpi scales by the ratio of the
        /// screen's DPI to this value.
        /// </summary>
        private const float DesignDpi = 96f;
        /// <summary>
        /// Nullable so that a missing switch leaves the designer's placement alone.
        /// </summary>
        private static Point? location;
        /// <summary>
        /// Stored as a Point whose X is the width and Y the height; it is cast to Size when
        /// applied.
        /// </summary>
        private static Point? size;

        /// <summary>
        /// Set at the start of StartUpdateProcess and cleared in its finally, so a non-null value
        /// means an update is running; btnClose_Click reads it to choose between cancelling and
        /// closing.
        /// </summary>
        private CancellationTokenSource? cancellationTokenSource;
        /// <summary>
        /// Set only after every phase has finished, and checked together with the button text
        /// before a click launches anything.
        /// </summary>
        private bool updateCompleted = false;
        /// <summary>
        /// Replaced by OfferToLaunchApp when it finds an executable in the target folder.
        /// </summary>
        private string appExecutableName = "MyApp.exe";  // Will be dynamically determined after the update

        public Form1()
        {
            // Must run first, because the lines below set properties on controls it creates.
            InitializeComponent();

            // Turns off the framework's own scaling, so NormalizeDpi is the only scaling applied.
            this.AutoScaleMode = AutoScaleMode.None;

            // Load handlers run in the order they are added, so the form is scaled before
            // Form1_Load starts the update.
            Load += NormalizeDpi;

            Load += Form1_Load;
            Font = new Font("Segoe UI", 9);

            // Must come before the position and size code below, which reads the static fields
            // this sets.
            GetCommandlineArguments();

            // Shows the parsed values in a modal box, so construction waits here until it is
            // dismissed.
            MessageBox.Show($"Folder: {folder}\nTimeout: {timeout}\nLocation: {location}\nSize: {size}", "Debug Info");

            // Values come from "--location=XxY" and "--size=WxH"; a switch that is not given
            // leaves the designer's centred position or size in place.
            if (location != null)
            {
                // With the designer's CenterScreen start position, the Location set next would not
                // be used.
                StartPosition = FormStartPosition.Manual;
                this.Location = location.Value;
            }
            // The explicit Point-to-Size cast maps X to Width and Y to Height, e.g. --size=640x480
            // gives a 640 by 480 window.
            if (size != null) this.Size = (Size)size.Value;

            // Initialize UI
            labelStatus.Text = "Preparing update...";
            progressBar.Visible = false;
            // The button starts as Cancel because its first use during a run is to request
            // cancellation.
            btnClose.Text = "Cancel";
            btnClose.Enabled = true;
        }

        /// <summary>
        /// An async void event handler; StartUpdateProcess catches its own exceptions, so none
        /// escape from here.
        /// </summary>
        private async void Form1_Load(object? sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(folder))
            {
                // No cancellation source exists on this path, so a button click simply closes the
                // form.
                LogMessage("ERROR: No target folder specified!");
                LogMessage("Usage: Updater.exe --folder=<path> --timeout=<ms>");
                btnClose.Text = "Close";
                return;
            }

            await StartUpdateProcess();
        }

        private async Task StartUpdateProcess()
        {
            // A fresh source for each run; all phases watch the same token.
            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;

            try
            {
                // Wait for application to shut down
                if (timeout > 0)
                {
                    UpdateStatus("Waiting for application to close...");
                    LogMessage($"Waiting {timeout}ms for application to close...");
                    // If Cancel is clicked during this wait, the delay throws
                    // OperationCanceledException and control goes to the cancel handler below.
                    await Task.Delay(timeout, token);
                }

                // A cancel seen between phases returns without the cancel messages; the finally
                // still clears the source, so the next click closes the form.
                if (token.IsCancellationRequested) return;

                // Perform update
                UpdateStatus("Validating paths...");

                string targetFolder = string.IsNullOrEmpty(folder) ? AppDomain.CurrentDomain.BaseDirectory : folder;
                // The staging folder sits inside the target folder; ExclusionList always excludes
                // "Temp", so the delete phase leaves this source folder in place.
                string tempFolder = Path.Combine(targetFolder, "Temp");

                // A missing staging folder ends the run before anything is deleted.
                if (!Directory.Exists(tempFolder))
                {
                    LogMessage($"ERROR: Temp folder not found: {tempFolder}");
                    LogMessage("For testing, run GenerateTestData() first to create test structure");
                    UpdateStatus("Update failed!");
                    btnClose.Text = "Close";
                    return;
                }

                LogMessage($"Target folder: {targetFolder}");
                LogMessage($"Temp folder: {tempFolder}");

                UpdateStatus("Loading exclusion lists...");
                // The rules are read from files.txt and folders.txt in the updater's own base
                // directory, not in the target folder; passing LogMessage shows the loading
                // messages in the log.
                var exclusions = new ExclusionList(LogMessage);
                LogMessage($"Protected files: {string.Join(", ", exclusions.GetExcludedFiles())}");
                LogMessage($"Protected extensions: {string.Join(", ", exclusions.GetExcludedExtensions())}");
                LogMessage($"Protected folders: {string.Join(", ", exclusions.GetExcludedFolders())}");

                if (token.IsCancellationRequested) return;

                UpdateStatus("Removing old files...");
                LogMessage("--- Delete Phase ---");
                // Deleting comes before copying; in the reverse order the delete phase would
                // remove the newly copied files.
                await DeleteOldFiles(targetFolder, exclusions, token);

                if (token.IsCancellationRequested) return;

                UpdateStatus("Installing new files...");
                LogMessage("--- Copy Phase ---");
                await CopyNewFiles(tempFolder, targetFolder, exclusions, token);

                if (token.IsCancellationRequested) return;

                UpdateStatus("Cleaning up...");
                LogMessage("--- Cleanup Phase ---");
                // Runs only after copying, since Temp is the copy source; a failure here is only
                // logged and does not stop success being reported.
                CleanupTempFolder(tempFolder);

                UpdateStatus("Update completed successfully!");
                LogMessage("Update completed successfully!");
                // Both this flag and the button text "Launch" must be set for a click to launch
                // the application.
                updateCompleted = true;
                btnClose.Text = "Launch";
                btnClose.Enabled = true;

                // Offer to launch the application
                OfferToLaunchApp();
            }
            catch (OperationCanceledException)
            {
                // Reached when a ThrowIfCancellationRequested call or the timeout delay throws
                // after Cancel was clicked.
                UpdateStatus("Update cancelled by user");
                LogMessage("Update cancelled by user");
                btnClose.Text = "Close";
            }
            catch (Exception ex)
            {
                UpdateStatus("Update failed!");
                LogMessage($"ERROR: {ex.Message}");
                LogMessage($"Stack trace: {ex.StackTrace}");
                btnClose.Text = "Close";
            }
            finally
            {
                // A click after the update has ended, by whatever path, closes the form.
                cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Clears the target folder in four passes: files in every subfolder, then empty subfolders
        /// deepest first, then files in the root, then leftover top-level folders. Excluded
        /// folders, folders holding protected paths and excluded files are skipped in every pass.
        /// </summary>
        private async Task DeleteOldFiles(string targetFolder, ExclusionList exclusions, CancellationToken token)
        {
            // Simple approach: Delete folder structure bottom-up
            // First, collect ALL directories sorted by depth (deepest first)
            var allDirectories = Directory.GetDirectories(targetFolder, "*", SearchOption.AllDirectories)
                .OrderByDescending(d => d.Length)
                .ToList();

            // The list is sorted by path length, so a child such as "A\B\C" (length 5) comes
            // before its parent "A\B" (length 3), because a nested path is always longer than the
            // folder that holds it.
            LogMessage($"Processing {allDirectories.Count} directories bottom-up...");

            // Step 1: Delete all files in all directories first
            foreach (var dirPath in allDirectories)
            {
                token.ThrowIfCancellationRequested();

                // Relative paths such as "Data\Cache" have the same form as the entries read from
                // folders.txt.
                string relativeDirPath = Path.GetRelativePath(targetFolder, dirPath);

                // Skip excluded folders
                if (exclusions.IsFolderExcluded(relativeDirPath))
                {
                    LogMessage($"SKIP folder (excluded): {relativeDirPath}");
                    continue;
                }

                // Skip if the folder contains protected files
                if (exclusions.FolderContainsProtectedFiles(relativeDirPath))
                {
                    LogMessage($"SKIP folder (contains protected files): {relativeDirPath}");
                    continue;
                }

                // Get and delete files in this directory
                string[] files = Directory.GetFiles(dirPath);

                foreach (var file in files)
                {
                    token.ThrowIfCancellationRequested();

                    string fileName = Path.GetFileName(file);
                    string relativeFilePath = Path.GetRelativePath(targetFolder, file);

                    // Name and extension rules apply in every folder; the path rule matches only
                    // the full path relative to the target.
                    if (exclusions.IsFileExcluded(fileName, relativeFilePath))
                    {
                        LogMessage($"SKIP file: {relativeFilePath}");
                        // The short delays give the UI thread time to repaint the log while the
                        // loop runs.
                        await Task.Delay(5);
                        continue;
                    }

                    try
                    {
                        File.Delete(file);
                        LogMessage($"Deleted: {relativeFilePath}");
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is logged and the loop goes on; that file then keeps its
                        // folder non-empty, and the folder is kept in the next pass.
                        LogMessage($"ERROR deleting {relativeFilePath}: {ex.Message}");
                    }

                    await Task.Delay(5);
                }
            }

            // Step 2: Delete all empty directories (deepest first)
            foreach (var dirPath in allDirectories)
            {
                token.ThrowIfCancellationRequested();

                string relativeDirPath = Path.GetRelativePath(targetFolder, dirPath);

                // Skip excluded folders
                if (exclusions.IsFolderExcluded(relativeDirPath))
                {
                    continue;
                }

                // Skip if the folder contains protected files
                if (exclusions.FolderContainsProtectedFiles(relativeDirPath))
                {
                    continue;
                }

                // Check if directory is empty and delete it
                try
                {
                    // Check if directory is empty (no files and no subdirectories)
                    if (!Directory.EnumerateFileSystemEntries(dirPath).Any())
                    {
                        // Non-recursive delete: a folder filled again between the check and this
                        // call makes it throw, and the catch below logs that.
                        Directory.Delete(dirPath, false);
                        LogMessage($"Deleted empty folder: {relativeDirPath}");
                    }
                    else
                    {
                        LogMessage($"KEEP non-empty folder: {relativeDirPath}");
                    }
                }
                catch (Exception ex)
                {
                    LogMessage($"ERROR deleting folder {relativeDirPath}: {ex.Message}");
                }

                await Task.Delay(5);
            }

            // Step 3: Handle files in root directory
            string[] rootFiles = Directory.GetFiles(targetFolder);
            LogMessage($"Processing {rootFiles.Length} root files...");

            // With no root files the maximum and value are both 0.
            UpdateProgress(0, rootFiles.Length);
            int processed = 0;

            foreach (var file in rootFiles)
            {
                token.ThrowIfCancellationRequested();

                string fileName = Path.GetFileName(file);
                string relativeFilePath = Path.GetRelativePath(targetFolder, file);

                if (exclusions.IsFileExcluded(fileName, relativeFilePath))
                {
                    LogMessage($"SKIP root file: {fileName}");
                    // Skipped files still count, so the bar reaches its maximum when the pass
                    // ends.
                    processed++;
                    UpdateProgress(processed, rootFiles.Length);
                    await Task.Delay(5);
                    continue;
                }

                try
                {
                    File.Delete(file);
                    LogMessage($"Deleted root file: {fileName}");
                }
                catch (Exception ex)
                {
                    LogMessage($"ERROR deleting root file {fileName}: {ex.Message}");
                }

                processed++;
                UpdateProgress(processed, rootFiles.Length);
                await Task.Delay(5);
            }

            // Step 4: Delete remaining empty folders in root
            string[] rootFolders = Directory.GetDirectories(targetFolder);

            foreach (var folderPath in rootFolders)
            {
                token.ThrowIfCancellationRequested();

                string relativePath = Path.GetRelativePath(targetFolder, folderPath);

                // Skip if folder is excluded
                if (exclusions.IsFolderExcluded(relativePath))
                {
                    LogMessage($"SKIP root folder: {relativePath}");
                    continue;
                }

                // Skip if folder contains protected files
                if (exclusions.FolderContainsProtectedFiles(relativePath))
                {
                    LogMessage($"KEEP root folder (has protected files): {relativePath}");
                    continue;
                }

                // Try to delete empty folder
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(folderPath).Any())
                    {
                        Directory.Delete(folderPath, false);
                        LogMessage($"Deleted empty root folder: {relativePath}");
                    }
                    else
                    {
                        LogMessage($"KEEP non-empty root folder: {relativePath}");
                    }
                }
                catch (Exception ex)
                {
                    LogMessage($"ERROR with root folder {relativePath}: {ex.Message}");
                }

                await Task.Delay(5);
            }
        }

        /// <summary>
        /// Copies everything under the staging folder except files whose path below it contains
        /// "\Updater\" (case-sensitive, with '/' read as '\') or whose name ends with Update.zip or
        /// updater.zip (case-insensitive, so "MyUpdate.zip" is skipped too).
        /// </summary>
        private async Task CopyNewFiles(string sourceFolder, string targetFolder, ExclusionList exclusions, CancellationToken token)
        {
            // Get all files from source (Temp folder)
            string[] allFiles = Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories)
                .Where(f => !f.Substring(sourceFolder.Length).Replace('/', '\\').Contains(@"\Updater\") &&  // Skip Temp/Updater folder itself
                            !f.EndsWith("Update.zip", StringComparison.OrdinalIgnoreCase) &&  // Skip update package
                            !f.EndsWith("updater.zip", StringComparison.OrdinalIgnoreCase))   // Skip updater package
                .ToArray();

            // The maximum is the count after filtering, so skipped packages and Updater files do
            // not count toward progress.
            UpdateProgress(0, allFiles.Length);

            int processed = 0;

            foreach (string sourceFile in allFiles)
            {
                token.ThrowIfCancellationRequested();

                // Ensure relative path is correct (should always be relative to Temp folder)
                string relativePath = Path.GetRelativePath(sourceFolder, sourceFile);
                // Keeps the subfolder layout, e.g. Temp\Bin\a.dll is copied to Bin\a.dll under the
                // target folder.
                string targetFile = Path.Combine(targetFolder, relativePath);

                try
                {
                    // Ensure target folder exists
                    string? targetDir = Path.GetDirectoryName(targetFile);
                    // CreateDirectory builds the whole chain of missing parent folders at once.
                    if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir!);

                    // Always overwrite
                    File.Copy(sourceFile, targetFile, true);
                    LogMessage($"Copied: {relativePath}");
                }
                catch (Exception ex)
                {
                    // A failed copy is logged and the loop goes on; it does not stop the later
                    // phases.
                    LogMessage($"ERROR copying {relativePath}: {ex.Message}");
                }

                processed++;
                UpdateProgress(processed, allFiles.Length);
                await Task.Delay(10);
            }
        }

        /// <summary>
        /// Recursive delete removes the whole staging tree, including the Updater files and
        /// packages that the copy phase left out.
        /// </summary>
        private void CleanupTempFolder(string tempFolder)
        {
            try
            {
                if (Directory.Exists(tempFolder))
                {
                    Directory.Delete(tempFolder, true);
                    LogMessage("Temp folder cleaned up");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Warning: Could not cleanup temp folder: {ex.Message}");
            }
        }

        private void OfferToLaunchApp()
        {
            // Determine the application executable (main application, not Updater)
            string targetFolder = string.IsNullOrEmpty(folder) ? AppDomain.CurrentDomain.BaseDirectory : folder;
            // Any executable whose name ends with "Updater.exe" is left out; the rest are kept in
            // the order GetFiles returns them.
            var exeFiles = Directory.GetFiles(targetFolder, "*.exe")
                .Where(f => !f.EndsWith("Updater.exe", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            if (exeFiles.Length > 0)
            {
                // Take the first EXE (usually MyApp.exe) and store it
                // This will be used when user clicks Launch
                appExecutableName = Path.GetFileName(exeFiles[0]);
                LogMessage($"Found application: {appExecutableName}");
                LogMessage("Click 'Launch' to start the application, or 'Close' to exit.");
            }
            else
            {
                LogMessage("Application executable not found.");
                btnClose.Text = "Close";
            }
        }

        /// <summary>
        /// DEBUG ONLY: Generate test data structure with files and folders
        /// To use: Call GenerateTestData() from Form1_Load or button click handler
        /// This creates a sample structure for testing the exclusion system
        /// </summary>
        private void GenerateTestData()
        {
            // Writes a sample tree into the target folder and the exclusion files into the base
            // directory, which is the same folder ExclusionList reads them from.
            string targetFolder = !string.IsNullOrEmpty(folder) ? folder : AppDomain.CurrentDomain.BaseDirectory;

            LogMessage($"Generating test structure at: {targetFolder}");
            TestDataGenerator.GenerateTestStructure(targetFolder, LogMessage);

            // Also create exclusion files in the Updater folder
            string updaterFolder = AppDomain.CurrentDomain.BaseDirectory;
            TestDataGenerator.CreateExclusionFiles(updaterFolder, LogMessage);

            LogMessage("Test structure created successfully!");
            LogMessage("Exclusion files (files.txt, folders.txt) created in: " + updaterFolder);
            LogMessage("You can now test the updater!");
        }

        private void NormalizeDpi(object? sender, EventArgs e)
        {
            // Skips scaling while the form is open in the designer.
            if (DesignMode) return;

            float currentDpi;
            using (Graphics graphics = CreateGraphics()) currentDpi = graphics.DpiX;

            // The small tolerance avoids scaling on tiny float differences; at 144 DPI the factor
            // is 144 / 96 = 1.5 and the form and its controls are scaled by 1.5.
            if (Math.Abs(currentDpi - DesignDpi) > 0.1f)
            {
                float scaleFactor = currentDpi / DesignDpi;
                Scale(new SizeF(scaleFactor, scaleFactor));
            }
        }

        /// <summary>
        /// Each switch is matched case-insensitively by prefix, and its value is the text after the
        /// first '='; "--timeout=5000" sets 5000. The first argument, the program path, matches no
        /// prefix. A non-numeric value makes Convert.ToInt32 throw out of the constructor.
        /// </summary>
        private void GetCommandlineArguments()
        {
            string[] args = Environment.GetCommandLineArgs();

            foreach (string arg in args)
            {
                string lowerArg = arg.ToLower();

                if (lowerArg.StartsWith("--folder"))
                {
                    folder = arg.Substring(arg.IndexOf('=') + 1);
                    continue;
                }

                if (lowerArg.StartsWith("--timeout"))
                {
                    timeout = Convert.ToInt32(arg.Substring(arg.IndexOf('=') + 1));
                    continue;
                }

                if (lowerArg.StartsWith("--location"))
                {
                    // "--location=100x200" gives "100x200", which splits on 'x' into Point(100,
                    // 200); the text is lowercased, so an upper-case 'X' separates too.
                    string[] values = lowerArg.Substring(arg.IndexOf('=') + 1).Split('x');
                    location = new Point(Convert.ToInt32(values[0]), Convert.ToInt32(values[1]));
                    continue;
                }

                if (lowerArg.StartsWith("--size"))
                {
                    string[] values = lowerArg.Substring(arg.IndexOf('=') + 1).Split('x');
                    size = new Point(Convert.ToInt32(values[0]), Convert.ToInt32(values[1]));
                    continue;
                }
            }
        }

        private void btnClose_Click(object? sender, EventArgs e)
        {
            // Both checks are needed: the flag shows every phase finished, and the text is
            // "Launch" only while an executable was found.
            if (updateCompleted && btnClose.Text == "Launch")
            {
                // Launch the application
                try
                {
                    // folder is non-empty here, because the update could only have run after
                    // Form1_Load found it set.
                    string appPath = Path.Combine(folder, appExecutableName);

                    if (File.Exists(appPath))
                    {
                        // After starting the process, the form logs and then exits the application
                        // from a continuation two seconds later.
                        Process.Start(appPath);
                        LogMessage($"Launching {appExecutableName}...");
                        // Close after a short delay to allow the app to start
                        Task.Delay(2000).ContinueWith(_ => Application.Exit());
                    }
                    else
                    {
                        LogMessage($"ERROR: Application not found: {appPath}");
                    }
                }
                catch (Exception ex)
                {
                    LogMessage($"ERROR launching application: {ex.Message}");
                }
                return;
            }

            // The first click while running only requests cancellation. Once the source is
            // cancelled, or when no update is running, a click closes the form.
            if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
            {
                cancellationTokenSource.Cancel();
                LogMessage("Cancelling update...");
                return;
            }

            Close();
        }

        private void txtMessages_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.A)
            {
                // Ctrl+A selects all text instead of moving to home
                txtMessages.SelectAll();
                e.Handled = true;
                e.SuppressKeyPress = true; // Prevent the "ding" sound
            }
        }

        /// <summary>
        /// Called from ExclusionList and from any thread; Invoke runs the same call again on the UI
        /// thread and waits for it to finish.
        /// </summary>
        private void LogMessage(string message)
        {
            if (txtMessages.InvokeRequired)
            {
                txtMessages.Invoke(new Action(() => LogMessage(message)));
                return;
            }

            // Scroll to the end (bottom) of the text
            txtMessages.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        }

        private void UpdateStatus(string status)
        {
            if (labelStatus.InvokeRequired)
            {
                labelStatus.Invoke(new Action(() => UpdateStatus(status)));
                return;
            }

            labelStatus.Text = status;
        }

        /// <summary>
        /// Maximum is set before Value so the value stays in range, and Math.Min clamps it, e.g.
        /// value 7 with maximum 5 shows 5; the first call makes the bar visible.
        /// </summary>
        private void UpdateProgress(int value, int maximum = 100)
        {
            if (progressBar.InvokeRequired)
            {
                progressBar.Invoke(new Action(() => UpdateProgress(value, maximum)));
                return;
            }

            progressBar.Maximum = maximum;
            progressBar.Value = Math.Min(value, maximum);
            progressBar.Visible = true;
        }
    }
}
