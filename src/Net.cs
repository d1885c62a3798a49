/*
 * Performs the updater's HTTP requests: whole-body reads for the manifest and signature, and
 * streamed downloads for jars and the updater executable. Both share the same timeouts, User-Agent
 * and no-cache policy.
 */
using System;
using System.IO;
using System.Net;

namespace HomesteadUpdater
{
    // HTTP over TLS 1.2, which older Windows does not enable by default.
    internal static class Net
    {
        static Net()
        {
            // The static constructor runs before the first member is used, so every request here
            // uses TLS 1.2; the setting is process-wide and replaces the protocol list rather than
            // adding to it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Requests go out without waiting for a 100-continue reply.
            ServicePointManager.Expect100Continue = false;
        }

        public static byte[] GetBytes(string url, int timeoutSeconds)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Seconds become milliseconds for both the response wait and each read, so 60 gives
            // 60000.
            request.Timeout = timeoutSeconds * 1000;
            request.ReadWriteTimeout = timeoutSeconds * 1000;
            request.UserAgent = "HomesteadUpdater/" + Release.Current;
            request.AllowAutoRedirect = true;
            // Never serve a cached release or signature: the whole point of
            // the check is to see what is actually on the server now.
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) ms.Write(buffer, 0, read);
                return ms.ToArray();
            }
        }

        public static string GetText(string url, int timeoutSeconds)
        {
            return System.Text.Encoding.UTF8.GetString(GetBytes(url, timeoutSeconds));
        }

        // Streams to a file so a large jar is never held in a buffer. The
        // progress callback receives bytes done and total (total may be 0).
        public static void Download(string url, string path, int timeoutSeconds, Action<long, long> progress)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = timeoutSeconds * 1000;
            request.ReadWriteTimeout = timeoutSeconds * 1000;
            request.UserAgent = "HomesteadUpdater/" + Release.Current;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // ContentLength is -1 when the server sends no length, so callers check that total
                // is positive before dividing by it.
                long total = response.ContentLength;
                long done = 0;
                byte[] buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    file.Write(buffer, 0, read);
                    done += read;
                    // Called after every chunk of at most 80 KB.
                    if (progress != null) progress(done, total);
                }
            }
        }
    }
}
