/*
 * Keeps local files in step with a manifest fetched over HTTP, then starts an application. GetJson
 * stores the host and names and downloads the manifest; UpdateStart then walks the manifest
 * entries on a new thread. NextUpdate compares each file's MD5 with the expected hash and fetches
 * a gzip copy into Temp when the file is missing or differs; the download and unzip callbacks then
 * move the shared index on and call NextUpdate again. Progress is published through static fields
 * and the updateTime event, and after the last entry the program under bin is started with the
 * manifest's authKey and closed is raised. GetJson must run before UpdateStart, since every step
 * reads hashData.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace lib
{
    public class CG
    {

        /// <summary>
        /// Handlers are called from the update thread and from download callbacks, not from the
        /// thread that called UpdateStart.
        /// </summary>
        public static event Action updateTime;
        public static event Action closed;

        [Serializable]
        public class HashDataGroups
        {
            public string version;
            public string authKey;
            public HashData[] files;
        }

        [Serializable]
        public class HashData
        {
            public string fileName;
            public string zipName;
            public string folderName;
            public string md5;
        }


        /// <summary>
        /// Set by GetJson: host is the base URL, checklist the manifest name under /app/, app the
        /// folder of zips under /app/, and appName the executable started from bin.
        /// </summary>
        static string host = "";
        static string app = "";
        static string checklist = "";
        static string appName = "";

        public static string loadInfo = "";
        public static float progressValue = 0;
        public static float progressMax = 0;
        public static string loadContent = "";

        public static HashDataGroups hashData;
        /// <summary>
        /// Index of the manifest entry being handled, shared by NextUpdate and the callbacks; it is
        /// never reset, so a second UpdateStart continues where the first stopped.
        /// </summary>
        static int length = 0;
        /// <summary>
        /// Failed attempts for the current entry; two retries are allowed, so an entry is tried at
        /// most three times.
        /// </summary>
        static int retries = 0;

        public static void GetJson(string h, string a, string cl, string an)
        {
            host = h;
            app = a;
            checklist = cl;
            appName = an;


            // The manifest is fetched synchronously before parsing, so a network failure throws
            // here to the caller of GetJson.
            hashData = JsonConvert.DeserializeObject<HashDataGroups>(new WebClient().DownloadString(host + "/app/" + checklist));


        }


        public static void UpdateStart()
        {
            // The calling thread returns at once and learns of progress only through the events
            // and static fields.
            new Thread(StartUpdate).Start();

        }
        static void UpdateProgress()
        {

            updateTime?.Invoke();
        }
        static void StartUpdate()
        {

            if (!Directory.Exists("Temp"))
            {
                Directory.CreateDirectory("Temp");
            }
            // Starts at the shared index rather than at zero.
            NextUpdate(length);
        }
        
        /// <summary>
        /// Entries are looked up by i, but completion is tested with length; every call shown
        /// passes length.
        /// </summary>
        static void NextUpdate(int i)
        {

            if (length >= hashData.files.Length)
            {
                loadContent = "COMPLITED";

                UpdateProgress();

                Process.Start("bin" + Path.DirectorySeparatorChar + appName, "-version " + hashData.authKey);

                closed?.Invoke();
                return;
            }
            string folderName = hashData.files[i].folderName;
            string fileName = folderName + Path.DirectorySeparatorChar + hashData.files[i].fileName;
            string zipPath = "Temp" + Path.DirectorySeparatorChar + hashData.files[i].zipName;
            // Entries whose folder or file would resolve outside the working directory, or whose
            // zip would land outside Temp (for example a folderName of ".."), are counted as done
            // without a download.
            if (!IsInsideFolder(Directory.GetCurrentDirectory(), folderName)
                || !IsInsideFolder(Directory.GetCurrentDirectory(), fileName)
                || !IsInsideFolder("Temp", zipPath))
            {
                length++;

                UpdateStatus("CHECKOUT", hashData.files.Length, length);
                NextUpdate(length);
                return;
            }
            if (!Directory.Exists(folderName))
            {
                Directory.CreateDirectory(folderName);
            }
            // An existing file with a matching MD5 falls through and is counted; a mismatched one
            // is deleted and fetched again.
            if (File.Exists(fileName))
            {
                if (checkMD5(fileName) != hashData.files[i].md5)
                {
                    File.Delete(fileName);

                    DownLoadFileInBackground(host + "/app/" + app + "/" + hashData.files[i].zipName, zipPath);
                    // The chain continues from DownloadCompletedCallback, not from here.
                    return;
                }
            }
            else
            {


                DownLoadFileInBackground(host + "/app/" + app + "/" + hashData.files[i].zipName, zipPath);
                return;
            }
            length++;

            UpdateStatus("CHECKOUT", hashData.files.Length, length);
            // Each file that is already current adds one nested call, so a long run of such
            // entries deepens the stack by one frame per entry.
            NextUpdate(length);
        }

        /// <summary>
        /// Both paths are made absolute, and the base gets a trailing separator so that "bin2" does
        /// not count as inside "bin"; the second test accepts the base folder itself. A path that
        /// GetFullPath rejects counts as outside.
        /// </summary>
        static bool IsInsideFolder(string baseFolder, string path)
        {
            try
            {
                string baseFull = Path.GetFullPath(baseFolder);
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseFull += Path.DirectorySeparatorChar;
                }
                string full = Path.GetFullPath(path);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)
                    || (full + Path.DirectorySeparatorChar).Equals(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void DownLoadFileInBackground(string address, string file)
        {
            WebClient client = new WebClient();
            client.DownloadProgressChanged += DownloadProgressCallback;
            client.DownloadFileCompleted += DownloadCompletedCallback;
            // Progress and completion arrive through the two callbacks registered above.
            client.DownloadFileAsync(new Uri(address), file);

        }

        static void DownloadCompletedCallback(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Cancelled || e.Error != null)
            {
                // A cancelled download has no Error, so it shows CANCELLED.
                loadInfo = e.Error?.Message ?? "CANCELLED";
                UpdateProgress();
                if (retries < 2)
                {
                    retries++;
                    // Re-entering NextUpdate for the same entry starts the download again, since
                    // its target is still missing.
                    NextUpdate(length);
                    return;
                }
                // After the third failure the counter resets and the chain stops: no further
                // entries are handled and closed is not raised.
                retries = 0;
                return;
            }
            retries = 0;
            loadInfo = "";
            UpdateProgress();

            UNZIP();


        }

        static async void UNZIP()
        {

            FileInfo fileToDecompress = new FileInfo("Temp" + Path.DirectorySeparatorChar + hashData.files[length].zipName);

            string fileName = hashData.files[length].folderName + Path.DirectorySeparatorChar + hashData.files[length].fileName;


            // Shows a one-based position, e.g. "UNZIP 3 / 10" while index 2 of ten entries is
            // unpacked.
            UpdateStatus("UNZIP", hashData.files.Length, length+1);

            try
            {
                await Decompress(fileToDecompress, fileName);
            }
            catch (Exception ex)
            {
                // A decompression failure stops the chain, leaving the zip in Temp and the index
                // unchanged.
                loadInfo = ex.Message;
                UpdateProgress();
                return;
            }

            File.Delete("Temp" + Path.DirectorySeparatorChar + hashData.files[length].zipName);

            length++;

            NextUpdate(length);
        }


        static void DownloadProgressCallback(object sender, DownloadProgressChangedEventArgs e)
        {

            // Example: at index 2 of 10 entries and 40 percent, progressValue is 2.4 against
            // progressMax 10, and loadContent reads "DOWNLOAD 2 / 10", which is zero-based, unlike
            // UNZIP.
            float value = e.ProgressPercentage / 100f;

            loadContent = "DOWNLOAD " + length.ToString() + " / " + hashData.files.Length.ToString();
            progressMax = hashData.files.Length;
            progressValue = length + value;
            loadInfo = e.ProgressPercentage.ToString() + "%";


            UpdateProgress();
        }


        /// <summary>
        /// Produces the lowercase hex form that NextUpdate compares ordinally with the manifest's
        /// md5, so the manifest must also use lowercase.
        /// </summary>
        public static string checkMD5(string filename)
        {
            using (MD5 md5 = MD5.Create())
            {
                using (FileStream stream = File.OpenRead(filename))
                {
                    byte[] md5HashBytes = md5.ComputeHash(stream);
                    return ToHexString(md5HashBytes);
                }
            }
        }
        public static string ToHexString(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder();
            foreach (var b in bytes)
            {
                // Two hex digits per byte, so a 16-byte MD5 gives 32 characters.
                builder.Append(b.ToString("x2").ToLower());
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reads the source as a single gzip stream and writes the output to filePath, replacing
        /// any existing file. The copy itself is synchronous; Task.Yield only runs after it.
        /// </summary>
        public static async Task Decompress(FileInfo fileToDecompress, string filePath)
        {
            using (FileStream originalFileStream = fileToDecompress.OpenRead())
            {
                using (FileStream decompressedFileStream = File.Create(filePath))
                {
                    using (GZipStream decompressionStream = new GZipStream(originalFileStream, CompressionMode.Decompress))
                    {
                        decompressionStream.CopyTo(decompressedFileStream);
                    }
                }
            }

            await Task.Yield();
        }

        /// <summary>
        /// Builds a label such as "CHECKOUT 4 / 10", sets the progress fields to the same numbers,
        /// then notifies listeners.
        /// </summary>
        static void UpdateStatus(string statusName, int max, int value)
        {

            loadContent = statusName + " " + value.ToString() + " / " + max.ToString();
            progressMax = max;
            progressValue = value;

            UpdateProgress();
        }
    }
}
