/*
 * Exercises MainForm end to end: each test sets up a client folder and a saved-path file, shows a
 * real form, clicks its buttons and reads back the status label, progress bar and message box
 * caption. Serve publishes a manifest and file bodies that a background listener thread answers
 * from the shared served map. Every path it receives is logged into requested, so tests can check
 * both the client folder contents and which URLs were fetched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace MaplePatcherPatcher.Tests
{
    // Drives MainForm as the program shows it; the patch server is a small HttpListener on the address in App.config.
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Saved-path file beside the test binaries; the constructor fills it and Dispose removes
        /// it.
        /// </summary>
        private readonly string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client_path.txt");
        /// <summary>
        /// A fresh temp folder per test instance, so repeated runs don't share client files.
        /// </summary>
        private readonly string clientFolder = Path.Combine(Path.GetTempPath(), "alrono-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Maps request paths such as /patch/manifest.json to response bodies; Serve replaces the
        /// contents and the listener thread reads them.
        /// </summary>
        private readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
        /// <summary>
        /// Every request path in arrival order, appended by the listener thread.
        /// </summary>
        private readonly List<string> requested = new List<string>();
        /// <summary>
        /// Created here but started only by the first Serve call.
        /// </summary>
        private readonly HttpListener server = new HttpListener();

        public MainFormTests()
        {
            Directory.CreateDirectory(clientFolder);
            // The first test treats a folder holding this executable as a found client.
            File.WriteAllText(Path.Combine(clientFolder, "AlroNo.exe"), "game");
            File.WriteAllText(configPath, clientFolder);
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContext throw, which ends the serving
            // thread through its empty catch.
            server.Close();
            // File.Delete does not throw when the failure test has already removed this file.
            File.Delete(configPath);
            Directory.Delete(clientFolder, true);
        }

        [Fact]
        public void LoadFindsTheSavedClientFolderElseAsksForOne()
        {
            using (var form = ShowForm())
            {
                // The found folder is reported with a trailing directory separator.
                Assert.Equal("Client found: " + clientFolder + Path.DirectorySeparatorChar, Status(form).Text);
            }

            // Without the executable, the saved folder is no longer reported as a client.
            File.Delete(Path.Combine(clientFolder, "AlroNo.exe"));

            using (var form = ShowForm())
            {
                Assert.Equal("Client folder not found. Please select it.", Status(form).Text);
            }
        }

        [Fact]
        public void ExitClosesTheWindow()
        {
            var form = ShowForm();
            Click(form, "Exit");
            // Pumps pending messages so the close completes before IsDisposed is checked.
            Application.DoEvents();
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void PatchSkipsCurrentFilesAndDownloadsTheRest()
        {
            var current = Encoding.UTF8.GetBytes("current");
            var updated = Encoding.UTF8.GetBytes("new version");
            var added = Encoding.UTF8.GetBytes("new map");
            File.WriteAllBytes(Path.Combine(clientFolder, "current.txt"), current);
            File.WriteAllText(Path.Combine(clientFolder, "old.txt"), "old version");
            // current.txt is served with its real hash, so it should be skipped; old.txt differs
            // and map.wz is absent, so both are fetched.
            Serve(new[] { "current.txt", "old.txt", "data/map.wz" }, new[] { current, updated, added }, null);

            using (var form = ShowForm())
            {
                // The second click lands while the first patch runs, and starts no second one.
                Click(form, "Patch");
                Assert.Equal("Done", ClickPatch(form));
                Assert.Equal("Patch complete.", Status(form).Text);
                Assert.Equal(100, form.Controls.OfType<ProgressBar>().Single().Value);
                Assert.True(FindButton(form, "Patch").Enabled);
            }

            // A single manifest request shows that the second click ran no second patch.
            Assert.Equal(1, requested.Count(p => p == "/patch/manifest.json"));

            Assert.Equal(current, File.ReadAllBytes(Path.Combine(clientFolder, "current.txt")));
            Assert.Equal(updated, File.ReadAllBytes(Path.Combine(clientFolder, "old.txt")));
            Assert.Equal(added, File.ReadAllBytes(Path.Combine(clientFolder, "data", "map.wz")));
            Assert.DoesNotContain("/patch/files/current.txt", requested);
        }

        [Fact]
        public void PatchFailsWithoutAClientOrOnAnEmptyManifestAnEscapingPathOrAHashMismatch()
        {
            // Each case should end in an Error box: no files, a path that resolves outside the
            // files folder, and a manifest hash taken from bytes other than the served body.
            var cases = new[]
            {
                new { paths = new string[0], sha256 = (string)null },
                new { paths = new[] { "../outside.txt" }, sha256 = (string)null },
                new { paths = new[] { "data/map.wz" }, sha256 = Sha256(Encoding.UTF8.GetBytes("other bytes")) }
            };

            foreach (var failing in cases)
            {
                // Every body is the same text, so only the third case's fixed hash fails to match
                // it.
                Serve(failing.paths, failing.paths.Select(p => Encoding.UTF8.GetBytes("served")).ToArray(), failing.sha256);

                using (var form = ShowForm())
                {
                    Assert.Equal("Error", ClickPatch(form));
                    Assert.Equal("Patch failed.", Status(form).Text);
                }
            }

            // With the saved path removed, the form has no client folder when Patch is clicked.
            File.Delete(configPath);
            Serve(new[] { "notice.txt" }, new[] { Encoding.UTF8.GetBytes("served") }, null);

            using (var form = ShowForm())
            {
                Assert.Equal("Error", ClickPatch(form));
            }

            // notice.txt must not be written into the working directory in place of a client
            // folder.
            Assert.False(File.Exists("notice.txt"));
        }

        private void Serve(string[] paths, byte[][] bodies, string sha256)
        {
            served.Clear();
            // A non-null sha256 is used for every file; null hashes each body, e.g. current.txt
            // gets the 64 hex digits of SHA-256 of "current".
            var files = paths.Select((p, i) => new { path = p, sha256 = sha256 ?? Sha256(bodies[i]), size = bodies[i].Length });
            served["/patch/manifest.json"] = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { version = "1", files = files }));

            for (var i = 0; i < paths.Length; i++)
            {
                // Paths resolve against the files URL: data/map.wz becomes
                // /patch/files/data/map.wz, while ../outside.txt becomes /patch/outside.txt.
                served[new Uri(new Uri("http://127.0.0.1:8765/patch/files/"), paths[i]).AbsolutePath] = bodies[i];
            }

            // Later calls in the same test only swap the served map.
            if (server.IsListening)
            {
                return;
            }

            server.Prefixes.Add("http://127.0.0.1:8765/");
            server.Start();
            new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        // Blocks until a request arrives, and throws once Dispose closes the
                        // listener.
                        var context = server.GetContext();
                        var path = context.Request.Url.AbsolutePath;
                        requested.Add(path);
                        byte[] body;

                        if (served.TryGetValue(path, out body))
                        {
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        else
                        {
                            // Unknown paths, including files absent from the manifest, get an
                            // empty 404.
                            context.Response.StatusCode = 404;
                        }

                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        // Clicks Patch and answers the message box that PatchAsync ends in; returns that box's caption.
        private static string ClickPatch(Form form)
        {
            // Stays null if no second form appears before the 30-second deadline.
            string caption = null;

            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += delegate(object sender, EventArgs e)
                {
                    // Ticks run on the UI thread while the loop below pumps messages, so the timer
                    // can see and close the box the click opens.
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);

                    if (box != null)
                    {
                        caption = box.Text;
                        box.Close();
                    }
                };
                timer.Start();
                Click(form, "Patch");

                var deadline = DateTime.Now.AddSeconds(30);

                while (caption == null && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
            }

            return caption;
        }

        private static MainForm ShowForm()
        {
            var form = new MainForm();
            form.Show();
            // Lets the form's load handling run before tests read its controls.
            Application.DoEvents();
            return form;
        }

        private static void Click(Form form, string text)
        {
            FindButton(form, text).PerformClick();
        }

        private static Button FindButton(Form form, string text)
        {
            // Single throws unless exactly one button has this text.
            return form.Controls.OfType<Button>().Single(b => b.Text == text);
        }

        private static Label Status(Form form)
        {
            return form.Controls.OfType<Label>().Single();
        }

        private static string Sha256(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                // Lowercase hex with the dashes removed, matching the form the manifest carries.
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
