/*
 * Finds a game client folder and brings its files up to date from a remote JSON manifest, inside a
 * fixed-size Windows Forms dialog. On load, the form looks for the game executable first in the
 * patcher's own folder and then in a folder path saved to a text file. The Select Folder button
 * can replace that path and saves the new one. The Patch button downloads the manifest and walks
 * its file list in order, hashing any existing local copy with SHA-256 and downloading only
 * missing or differing files, then checking each download's hash. The shared clientPath field must
 * be set by one of the first two steps before patching will run, and any exception ends the run
 * with an error message box.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Threading.Tasks;
using Newtonsoft.Json;


namespace MaplePatcherPatcher
{
    public class MainForm : Form
    {
        private readonly Label statusLabel;
        private readonly ProgressBar progressBar;
        private readonly Button selectFolderButton;
        private readonly Button patchButton;
        private readonly Button exitButton;

        /// <summary>
        /// Holds the client folder with exactly one trailing separator once a valid folder is
        /// found; empty means none was found, and PatchAsync refuses to run in that case.
        /// </summary>
        private string clientPath = string.Empty;
        /// <summary>
        /// Sits next to the patcher executable; SelectClientFolder writes it and
        /// InitializeClientPath reads it back.
        /// </summary>
        private readonly string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client_path.txt");

        /// <summary>
        /// Read once, when the type is first used; a missing config key falls back to the built-in
        /// address.
        /// </summary>
        private static readonly string ManifestURL = ConfigurationManager.AppSettings["ManifestURL"] ?? "https://patch-server.example/patch/manifest.json";
        /// <summary>
        /// Only used when the manifest itself gives no baseUrl.
        /// </summary>
        private static readonly string PatchBaseUrl = ConfigurationManager.AppSettings["PatchBaseUrl"] ?? "https://patch-server.example/patch/files/";
        
        /// <summary>
        /// A folder counts as a client folder only if it contains this executable.
        /// </summary>
        private const string GameExeName = "AlroNo.exe";
        /// <summary>
        /// Process.GetProcessesByName matches names without the ".exe" extension.
        /// </summary>
        private const string GameProcessName = "AlroNo";

        public MainForm()
        {
            Text = "AlroNo Patcher";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Width = 460;
            Height = 220;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            statusLabel = new Label
            {
                Left = 20,
                Top = 20,
                Width = 400,
                Height = 40,
                Text = "Checking client folder..."
            };

            progressBar = new ProgressBar
            {
                Left = 20,
                Top = 65,
                Width = 400,
                Height = 24,
                Minimum = 0,
                Maximum = 100
            };

            selectFolderButton = new Button
            {
                Left = 20,
                Top = 110,
                Width = 120,
                Height = 32,
                Text = "Select Folder"
            };
            selectFolderButton.Click += delegate(object sender, EventArgs e)
            {
                SelectClientFolder();
            };

            patchButton = new Button
            {
                Left = 160,
                Top = 110,
                Width = 120,
                Height = 32,
                Text = "Patch"
            };
            // Disabling the button keeps a second click from starting an overlapping run;
            // PatchAsync catches its own exceptions, so the button is enabled again after a failed
            // run as well.
            patchButton.Click += async delegate(object sender, EventArgs e)
            {
                patchButton.Enabled = false;
                await PatchAsync();
                patchButton.Enabled = true;
            };

            exitButton = new Button
            {
                Left = 300,
                Top = 110,
                Width = 120,
                Height = 32,
                Text = "Exit"
            };
            exitButton.Click += delegate(object sender, EventArgs e)
            {
                Close();
            };

            Controls.Add(statusLabel);
            Controls.Add(progressBar);
            Controls.Add(selectFolderButton);
            Controls.Add(patchButton);
            Controls.Add(exitButton);

            // Folder detection runs on Load, after the constructor has built and added every
            // control it updates.
            Load += delegate(object sender, EventArgs e)
            {
                InitializeClientPath();
            };
        }

        /// <summary>
        /// Sets clientPath from the first source that holds the game executable, and reports the
        /// outcome in the status label.
        /// </summary>
        private void InitializeClientPath()
        {
            // First check: patcher is inside client folder
            var detectedPath = AppDomain.CurrentDomain.BaseDirectory;

            if (IsValidClientFolder(detectedPath))
            {
                // Normalizing here gives Path.Combine and the saved config one consistent form of
                // the path.
                clientPath = EnsureTrailingSlash(detectedPath);
                statusLabel.Text = "Client found: " + clientPath;
                return;
            }

            // Second check: saved folder
            if (File.Exists(configPath))
            {
                // Trim drops stray whitespace or a newline that would otherwise make the existence
                // check fail.
                var savedPath = File.ReadAllText(configPath).Trim();

                if (IsValidClientFolder(savedPath))
                {
                    clientPath = EnsureTrailingSlash(savedPath);
                    statusLabel.Text = "Client found: " + clientPath;
                    return;
                }
            }

            // clientPath stays empty, so Patch will stop until a folder is chosen.
            statusLabel.Text = "Client folder not found. Please select it.";
        }

        private void SelectClientFolder()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Select your AlroNo client folder";

                // Cancelling leaves any earlier clientPath and saved file untouched.
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                if (!IsValidClientFolder(dialog.SelectedPath))
                {
                    MessageBox.Show(
                        "That folder does not contain AlroNo.exe",
                        "Invalid Folder",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                    return;
                }

                clientPath = EnsureTrailingSlash(dialog.SelectedPath);
                // The saved text already carries the trailing separator, which
                // InitializeClientPath's normalization accepts again on the next start.
                File.WriteAllText(configPath, clientPath);

                statusLabel.Text = "Client selected: " + clientPath;
            }
        }

        private async Task PatchAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(clientPath))
                {
                    throw new Exception("Client folder not found. Please select it.");
                }

                statusLabel.Text = "Downloading manifest...";
                // The first 5% stands for the manifest step, and the file loop fills the remaining
                // 95%.
                progressBar.Value = 5;

                string manifestJson;

                using (var wc = new WebClient())
                {
                    manifestJson = await wc.DownloadStringTaskAsync(ManifestURL);
                }

                // Newtonsoft maps the JSON keys onto ManifestRoot's properties; the JSON literal
                // null yields a null manifest, which the next check rejects.
                var manifest = JsonConvert.DeserializeObject<ManifestRoot>(manifestJson);

                if (manifest == null || manifest.files == null || manifest.files.Count == 0)
                {
                    throw new Exception("Manifest is empty or invalid.");
                }

                var total = manifest.files.Count;
                var current = 0;
                var downloaded = 0;
                var skipped = 0;

                foreach (var file in manifest.files)
                {
                    current++;

                    // For example "/data/map.bin" becomes "data\map.bin" on Windows; the leading
                    // separator is stripped so Path.Combine does not treat it as rooted and drop
                    // clientPath.
                    var relativePath = file.path.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);

                    // Any ".." substring rejects the entry, and the throw ends the whole run.
                    if (relativePath.Contains(".."))
                    {
                        throw new Exception("Invalid file path in manifest: " + file.path);
                    }

                    var localPath = Path.Combine(clientPath, relativePath);
                    var dir = Path.GetDirectoryName(localPath);

                    // The folder has to exist before the download can create the file in it.
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    var needsDownload = true;

                    // An entry without a hash is downloaded whenever it is reached, even if a
                    // local copy exists.
                    if (File.Exists(localPath) && !string.IsNullOrWhiteSpace(file.sha256))
                    {
                        statusLabel.Text = "Checking " + relativePath + "...";

                        var localHash = ComputeSha256(localPath);

                        // ComputeSha256 returns lowercase hex, so an ignore-case comparison also
                        // accepts uppercase hashes in the manifest.
                        if (string.Equals(localHash, file.sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            needsDownload = false;
                            skipped++;
                        }
                    }

                    if (needsDownload)
                    {
                        var baseUrl = !string.IsNullOrWhiteSpace(manifest.baseUrl) ? manifest.baseUrl : PatchBaseUrl;
                        // A base ending in "/" and the path "data\map.bin" join as base +
                        // "/data/map.bin", with a single slash between them.
                        var downloadUrl = baseUrl.TrimEnd('/') + "/" + file.path.Replace("\\", "/");

                        statusLabel.Text = "Downloading " + relativePath + "...";

                        using (var wc = new WebClient())
                        {
                            // Writes straight to localPath, replacing any existing copy.
                            await wc.DownloadFileTaskAsync(new Uri(downloadUrl), localPath);
                        }

                        // The hash is checked after the file is written, so a mismatch throws with
                        // the new copy already at localPath and stops the remaining entries.
                        if (!string.IsNullOrWhiteSpace(file.sha256))
                        {
                            var downloadedHash = ComputeSha256(localPath);

                            if (!string.Equals(downloadedHash, file.sha256, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new Exception("Hash mismatch after download: " + relativePath);
                            }
                        }

                        downloaded++;
                    }

                    // Integer division: with 4 files, file 1 gives 5 + 95/4 = 28, and file 4 gives
                    // 5 + 95 = 100.
                    progressBar.Value = Math.Min(100, 5 + (current * 95 / total));
                }

                progressBar.Value = 100;
                statusLabel.Text = "Patch complete.";

                MessageBox.Show(
                    "Patch complete.\n\nDownloaded: " + downloaded + "\nSkipped: " + skipped,
                    "Done",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }
            catch (Exception ex)
            {
                // The progress bar keeps the value it reached before the failure.
                statusLabel.Text = "Patch failed.";

                MessageBox.Show(
                    "Patch failed:\n\n" + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// Converts forward slashes to backslashes, strips leading backslashes, and throws
        /// InvalidOperationException on any "..", so "/a/b.dat" becomes "a\b.dat".
        /// </summary>
        private static string NormalizeManifestPath(string path)
        {
            var normalized = path.Replace("/", "\\").TrimStart('\\');

            if (normalized.Contains(".."))
            {
                throw new InvalidOperationException("Invalid manifest path: " + path);
            }

            return normalized;
        }

        /// <summary>
        /// The blank check comes first so Path.Combine is never given a null path.
        /// </summary>
        private static bool IsValidClientFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            return File.Exists(Path.Combine(path, GameExeName));
        }

        private static string EnsureTrailingSlash(string path)
        {
            // GetFullPath resolves relative input against the current directory; then
            // "C:\Games\Client" and "C:\Games\Client\" both end up as "C:\Games\Client\".
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        private static bool IsGameRunning()
        {
            // True when at least one process of that name exists for the current session's view of
            // the system.
            return Process.GetProcessesByName(GameProcessName).Length > 0;
        }

        /// <summary>
        /// Streams the file through SHA-256 rather than loading it whole, and returns 64 lowercase
        /// hex characters.
        /// </summary>
        private static string ComputeSha256(string filePath)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                // BitConverter gives "AB-01-..." style text; removing dashes and lowercasing turns
                // that into "ab01...".
                return BitConverter.ToString(sha.ComputeHash(stream))
                    .Replace("-", "")
                    .ToLowerInvariant();
            }
        }

        /// <summary>
        /// Appends one line stamped with local time in a sortable year-first format.
        /// </summary>
        private static void WriteLog(string logPath, string message)
        {
            try
            {
                var line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message;
                // AppendAllText creates the file if it is missing; any error is swallowed so
                // logging can never interrupt the caller.
                File.AppendAllText(logPath, line + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deserialization target for the manifest; property names are lowercase so they match the
        /// manifest's JSON keys directly.
        /// </summary>
        private class ManifestRoot
        {
            public string version { get; set; }
            public string baseUrl { get; set; }
            public List<ManifestFile> files { get; set; }
        }

        /// <summary>
        /// One manifest entry: a relative path with forward or back slashes, an optional SHA-256
        /// hex digest, and a size.
        /// </summary>
        private class ManifestFile
        {
            public string path { get; set; }
            public string sha256 { get; set; }
            public long size { get; set; }
        }
    }
}
