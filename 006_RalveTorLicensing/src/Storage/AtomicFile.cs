/*
 * Reads and writes whole files so that a reader sees either the old or the new content. A write
 * goes to a uniquely named temporary file beside the target, which is then swapped in. Both reads
 * and swaps retry briefly on IOException.
 */
using System;
using System.IO;
using System.Threading;

namespace RalveTor.Licensing.Storage
{
    internal static class AtomicFile
    {
        /// <summary>
        /// Ten attempts with 20 ms sleeps give about 180 ms of waiting before the last failure is
        /// rethrown by Write or turned into null by Read.
        /// </summary>
        private const int RetryCount = 10;
        private const int RetryDelayMilliseconds = 20;

        public static void Write(string path, byte[] content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);
            var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            // After a successful swap the temporary file is gone, so the finally block only
            // removes it when the write or the swap threw.
            try
            {
                File.WriteAllBytes(temp, content);
                for (var attempt = 1; ; attempt++)
                {
                    try
                    {
                        // Replace is used when the target exists because Move throws if the
                        // destination is already there.
                        if (File.Exists(path)) {  File.Replace(temp, path, null); }
                        else { File.Move(temp, path); }
                        return;
                    }
                    catch (IOException) when (attempt < RetryCount) { Thread.Sleep(RetryDelayMilliseconds); }
                }
            }
            finally { if (File.Exists(temp)) { File.Delete(temp); } }
        }

        public static byte[] Read(string path)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    if (!File.Exists(path)) { return null; }
                    // Sharing ReadWrite and Delete keeps this reader from blocking a concurrent
                    // writer's replace.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        return memory.ToArray();
                    }
                }
                catch (IOException) when (attempt < RetryCount) { Thread.Sleep(RetryDelayMilliseconds); }
                catch (IOException) { return null; }
                catch (UnauthorizedAccessException) { return null; }
            }
        }

        public static void Delete(string path)
        {
            if (File.Exists(path)) {  File.Delete(path); }
        }

        public static DateTime LastWriteUtc(string path)
        {
            try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue; }
            catch (IOException) { return DateTime.MinValue; }
        }
    }
}
