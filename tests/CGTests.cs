/*
 * Xunit tests that run the updater library against a small HTTP server on the loopback address,
 * with a fresh temp folder as the current directory. Serve answers each request from a
 * path-to-bytes callback, and Gzip builds the compressed payloads it returns. The tests share CG's
 * static fields and event handlers, and they change the process-wide current directory, so the
 * assembly attribute turns off parallel runs. Handlers added with += are never removed, so they
 * stay subscribed in later tests.
 */
using lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    public class CGTests
    {
        /// <summary>
        /// Each call makes a new uniquely named folder under the system temp path, and nothing here
        /// deletes it.
        /// </summary>
        static string TempFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "cg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        static byte[] Gzip(string text)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream zip = new GZipStream(output, CompressionMode.Compress))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    zip.Write(bytes, 0, bytes.Length);
                }
                // The array is taken only after the GZipStream is disposed, because disposing
                // writes the last compressed block and the gzip trailer; reading earlier would
                // give a truncated payload.
                return output.ToArray();
            }
        }

        // Serves each request with handle(path); returns the host address.
        static string Serve(Func<string, byte[]> handle)
        {
            // Binding to port 0 lets the OS pick a free port; the probe is stopped so that the
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string host = "http://127.0.0.1:" + port;
            HttpListener listener = new HttpListener();
            // HttpListener prefixes must end with a slash.
            listener.Prefixes.Add(host + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    // GetContext blocks, so requests are handled one at a time on this thread, and
                    // the callback sees only the URL path, e.g. "/app/list.json".
                    HttpListenerContext context = listener.GetContext();
                    byte[] body = handle(context.Request.Url.AbsolutePath);
                    if (body == null)
                    {
                        // A null body from the callback becomes a 500 response, which the tests
                        // use to make a download fail.
                        context.Response.StatusCode = 500;
                    }
                    else
                    {
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return host;
        }

        [Fact]
        public void GetJsonReadsTheFileList()
        {
            string json = "{\"version\":\"1.2\",\"authKey\":\"KEY\",\"files\":[{\"fileName\":\"a.txt\",\"zipName\":\"a.gz\",\"folderName\":\"data\",\"md5\":\"0123\"}]}";
            string host = Serve(path => path == "/app/list.json" ? Encoding.UTF8.GetBytes(json) : null);

            CG.GetJson(host, "myapp", "list.json", "run.sh");

            Assert.Equal("1.2", CG.hashData.version);
            Assert.Equal("KEY", CG.hashData.authKey);
            CG.HashData file = Assert.Single(CG.hashData.files);
            Assert.Equal(new[] { "a.txt", "a.gz", "data", "0123" }, new[] { file.fileName, file.zipName, file.folderName, file.md5 });
        }

        [Fact]
        public void UpdateStartKeepsReplacesFetchesSkipsRetriesAndStartsTheApp()
        {
            string work = TempFolder();
            string outside = "cg-outside-" + Guid.NewGuid().ToString("N");
            string script = "#!/bin/sh\necho \"$@\" > started.txt\n";
            Directory.CreateDirectory(Path.Combine(work, "bin"));
            File.WriteAllText(Path.Combine(work, "bin", "run.sh"), script);
            // The script must be executable for the app start to be seen; SetUnixFileMode is a
            // Unix-only API.
            File.SetUnixFileMode(Path.Combine(work, "bin", "run.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.WriteAllText(Path.Combine(work, "b.txt"), "old b");

            string original = Directory.GetCurrentDirectory();
            // Every relative path in the assertions below resolves against this folder, and the
            // finally block restores the old one.
            Directory.SetCurrentDirectory(work);
            try
            {
                // The five entries cover these cases: run.sh with its real MD5, which the test
                // expects not to be downloaded; b.txt present with a wrong MD5, which it expects
                // replaced; c.txt in a nested folder; d.txt in a folder that climbs out of the
                // work folder, which it expects not to be created; and e.txt, whose first download
                // fails.
                string json = "{\"version\":\"1\",\"authKey\":\"KEY42\",\"files\":["
                    + "{\"fileName\":\"run.sh\",\"zipName\":\"run.gz\",\"folderName\":\"bin\",\"md5\":\"" + CG.checkMD5(Path.Combine("bin", "run.sh")) + "\"},"
                    + "{\"fileName\":\"b.txt\",\"zipName\":\"b.gz\",\"folderName\":\".\",\"md5\":\"x\"},"
                    + "{\"fileName\":\"c.txt\",\"zipName\":\"c.gz\",\"folderName\":\"sub/deep\",\"md5\":\"x\"},"
                    + "{\"fileName\":\"d.txt\",\"zipName\":\"d.gz\",\"folderName\":\"../" + outside + "\",\"md5\":\"x\"},"
                    + "{\"fileName\":\"e.txt\",\"zipName\":\"e.gz\",\"folderName\":\".\",\"md5\":\"x\"}]}";
                List<string> asked = new List<string>();
                string host = Serve(path =>
                {
                    lock (asked)
                    {
                        asked.Add(path);
                        if (path == "/app/list.json")
                        {
                            return Encoding.UTF8.GetBytes(json);
                        }
                        // The path is already in asked at this point, so a count of 1 means this
                        // is the first request for e.gz; that request gets a 500 and the second
                        // gets content.
                        if (path == "/app/myapp/e.gz" && asked.FindAll(p => p == path).Count == 1)
                        {
                            return null;
                        }
                        // The file body records which path served it, e.g. "new /app/myapp/b.gz",
                        // so each assertion can tell which download wrote a file.
                        return Gzip("new " + path);
                    }
                });
                int updates = 0;
                ManualResetEventSlim done = new ManualResetEventSlim();
                // Interlocked is used because the event may fire on a thread other than the
                // test's.
                CG.updateTime += () => Interlocked.Increment(ref updates);
                CG.closed += done.Set;

                CG.GetJson(host, "myapp", "list.json", "run.sh");
                CG.UpdateStart();

                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(script, File.ReadAllText(Path.Combine("bin", "run.sh")));
                Assert.Equal("new /app/myapp/b.gz", File.ReadAllText("b.txt"));
                Assert.Equal("new /app/myapp/c.gz", File.ReadAllText(Path.Combine("sub", "deep", "c.txt")));
                Assert.Equal("new /app/myapp/e.gz", File.ReadAllText("e.txt"));
                Assert.False(Directory.Exists(Path.Combine("..", outside)));
                // GetFiles throws if the folder is missing, so this assertion needs a Temp folder
                // with no files left in it.
                Assert.Empty(Directory.GetFiles("Temp"));
                Assert.DoesNotContain("/app/myapp/run.gz", asked);
                Assert.Equal(2, asked.FindAll(p => p == "/app/myapp/e.gz").Count);
                Assert.True(updates > 0);
                Assert.Equal("COMPLITED", CG.loadContent);
                // 5 matches the number of entries in the list.
                Assert.Equal(5, CG.progressMax);
                // Polls for up to 100 × 100 ms = 10 s, until the script's echo has written its
                // trailing newline.
                for (int i = 0; i < 100 && !(File.Exists("started.txt") && File.ReadAllText("started.txt").EndsWith("\n")); i++)
                {
                    Thread.Sleep(100);
                }
                // The script echoes its arguments, so this checks that the app was started with
                // "-version" followed by the list's authKey.
                Assert.Equal("-version KEY42\n", File.ReadAllText("started.txt"));
            }
            finally
            {
                Directory.SetCurrentDirectory(original);
            }
        }

        [Fact]
        public void UpdateStartStopsWhenAFileCannotBeFetchedOrUnpacked()
        {
            string original = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(TempFolder());
            try
            {
                int gone = 0;
                string host = Serve(path =>
                {
                    if (path.EndsWith(".json"))
                    {
                        // The gz name follows the json name: gone.json lists gone.gz, and bad.json
                        // lists bad.gz.
                        string zip = Path.GetFileNameWithoutExtension(path) + ".gz";
                        return Encoding.UTF8.GetBytes("{\"files\":[{\"fileName\":\"a.txt\",\"zipName\":\"" + zip + "\",\"folderName\":\".\",\"md5\":\"x\"}]}");
                    }
                    gone += path == "/app/myapp/gone.gz" ? 1 : 0;
                    // gone.gz always gets a 500, and bad.gz gets bytes that are not gzip, so one
                    // case fails the download and the other fails the unpack.
                    return path == "/app/myapp/bad.gz" ? Encoding.UTF8.GetBytes("not gzip") : null;
                });
                bool closed = false;
                CG.closed += () => closed = true;
                // CG keeps its place in the list in a static field: start from the top.
                typeof(CG).GetField("length", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);

                CG.GetJson(host, "myapp", "gone.json", "none");
                CG.UpdateStart();
                // Waits until three requests arrive; the extra 500 ms afterwards gives a fourth
                // request time to show up, which would make the count assertion fail.
                for (int i = 0; i < 100 && gone < 3; i++)
                {
                    Thread.Sleep(100);
                }
                Thread.Sleep(500);
                Assert.Equal(3, gone);

                CG.GetJson(host, "myapp", "bad.json", "none");
                CG.UpdateStart();
                // Waits for up to 10 s until loadContent starts with "UNZIP" and loadInfo holds
                // text.
                for (int i = 0; i < 100 && !(CG.loadContent.StartsWith("UNZIP") && CG.loadInfo != ""); i++)
                {
                    Thread.Sleep(100);
                }
                Thread.Sleep(500);
                Assert.StartsWith("UNZIP", CG.loadContent);
                Assert.NotEqual("", CG.loadInfo);
                // Only the handler added in this test sets closed; handlers from earlier tests are
                // still subscribed but do not touch it.
                Assert.False(closed);
            }
            finally
            {
                Directory.SetCurrentDirectory(original);
            }
        }

        [Fact]
        public void CheckMD5HashesTheFile()
        {
            string file = Path.Combine(TempFolder(), "abc.txt");
            File.WriteAllText(file, "abc");

            // The expected value is the MD5 digest of the three bytes "abc", written as lowercase
            // hex with no separators.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", CG.checkMD5(file));
        }

        [Fact]
        public async Task DecompressUnpacksAGzipFile()
        {
            string folder = TempFolder();
            File.WriteAllBytes(Path.Combine(folder, "a.gz"), Gzip("hello gzip"));

            // Decompress is awaited so that the output file is fully written before it is read.
            await CG.Decompress(new FileInfo(Path.Combine(folder, "a.gz")), Path.Combine(folder, "a.txt"));

            Assert.Equal("hello gzip", File.ReadAllText(Path.Combine(folder, "a.txt")));
        }
    }
}
