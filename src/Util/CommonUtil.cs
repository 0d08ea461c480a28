/*
 * Static helpers for the cache: CRC checksums, directory creation, logged deletion, single-segment
 * archiving with zip and bzip2 variants, and lookup of the oldest and newest file in a directory.
 * The lookups compare names only and rely on segment names being fixed-width timestamps. DelFile
 * swallows and logs its own exceptions, while the archive helpers let theirs reach the caller.
 */
using System.Text.Json;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
namespace DiskQueue.Util
{
    class CommonUtil
    {

        /// <summary>
        /// Null gives 0; otherwise the unsigned CRC-32 is widened to long, so the value lies in 0
        /// to 4294967295.
        /// </summary>
        public static long CheckSum(byte[] byts)
        {
            if (byts == null)
            {
                return 0;
            }
            return CrcUtil.CalculateCRC32(byts);
        }
        /// <summary>
        /// 目录检查
        /// </summary>
        /// <param name="cachePath"></param>
        internal static void CheckDir(string cachePath)
        {
            if (!Directory.Exists(cachePath))
            {
                Directory.CreateDirectory(cachePath);
            }
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="file"></param>
        internal static void DelFile(string file, bool log = true)
        {
            try
            {
                // File.Delete does not throw for a missing file, so deleting one that is already
                // gone is silent apart from the info log.
                File.Delete(file);
                if (log)
                {
                    Log.Info("delete cache file : " + file);
                }
            }
            catch (Exception e)
            {
                Log.Error("delete cache file error : " + file + ", Exception: " + e.StackTrace);
            }
        }

        /// <summary>
        /// 解压文件
        /// </summary>
        /// <param name="file"></param>


        internal static string UnZip(string file)
        {
            return UnZipNative(file);
        }

        internal static void Zip(string currentWriteFile, string zipFilePath)
        {

            ZipNative(currentWriteFile, zipFilePath);
            Log.Info("zip save file : " + zipFilePath);
        }




        /// <summary>
        /// Extracts every entry next to the archive, overwriting same-named files, and returns the
        /// first entry's path; an archive with no entries gives null.
        /// </summary>
        internal static string UnZipNative(string file)
        {
            string? full = null;

            using (var stream = new FileStream(file, FileMode.Open))
            {
                using (var myZip = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in myZip.Entries)
                    {

                        string path = Path.Combine(Path.GetDirectoryName(file), entry.FullName);

                        entry.ExtractToFile(path, true);
                        if (String.IsNullOrEmpty(full))
                        {
                            full = path;
                        }
                    }
                }
            }
            return full;
        }

        /// <summary>
        /// Writes a single entry named after the source file, e.g. "x.cache" packed into
        /// "x.cache.zp", so unpacking restores the segment's original name.
        /// </summary>
        internal static void ZipNative(string currentWriteFile, string zipFilePath)
        {
            using (var sourceFileStream = new FileStream(currentWriteFile, FileMode.Open))
            {
                using (var zipFileStream = new FileStream(zipFilePath, FileMode.Create))
                {
                    using (var archive = new ZipArchive(zipFileStream, ZipArchiveMode.Create))
                    {
                        var entry = archive.CreateEntry(Path.GetFileName(currentWriteFile));
                        using (var entryStream = entry.Open())
                        {
                                sourceFileStream.CopyTo(entryStream);
                        }
                    }
                }
            }
        }

        internal static string UnZipBzip(string file)
        {
            string full = null;
            // 创建输入流和输出流
            using (var fileStream = File.OpenRead(file))
            {
                using (var input = new ICSharpCode.SharpZipLib.BZip2.BZip2InputStream(fileStream))
                {
                    // The output path drops the last extension, so "x.cache.zp" unpacks to
                    // "x.cache".
                    string path = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file));
                    full = path;
                    using (var output = File.Create(path))
                    {
                        // 复制文件从输入流到输出流
                        byte[] buffer = new byte[4096];
                        int bytesRead;
                        while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, bytesRead);
                        }
                    }
                }
            }
            return full;
        }

        internal static void ZipBzip(string sourceFilePath, string zipFilePath)
        {
            // 创建输入流和输出流
            using (var fileStream = File.OpenRead(sourceFilePath))
            {
                // Copies the source through the bzip2 stream in 4096-byte chunks.
                using (var outputFileStream = File.Create(zipFilePath))
                {
                    using (var zipOutputStream = new ICSharpCode.SharpZipLib.BZip2.BZip2OutputStream(outputFileStream))
                    {
                        // 复制文件从输入流到输出流
                        byte[] buffer = new byte[4096];
                        int bytesRead;
                        while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            zipOutputStream.Write(buffer, 0, bytesRead);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 获取最老的文件
        /// </summary>
        /// <param name="directoryInfo"></param>
        /// <returns></returns>
        internal static string? GetOldestFile(DirectoryInfo directoryInfo)
        {
            // Segment names are creation timestamps, so the smallest name is the oldest segment.
            // The write time is no guide, since acknowledging records rewrites a segment.
            FileInfo oldestFile = null;
            foreach (FileInfo file in directoryInfo.EnumerateFiles())
            {
                if (oldestFile == null || String.CompareOrdinal(file.Name, oldestFile.Name) < 0)
                {
                    oldestFile = file;
                }
            }
            if (oldestFile != null)
            {
                return oldestFile.FullName;
            }
            return null;
        }

        /// <summary>
        /// 获取文件数
        /// </summary>
        /// <param name="cacheDirectoryInfo"></param>
        /// <returns></returns>
        internal static int GetFileCount(DirectoryInfo? cacheDirectoryInfo)
        {
            // Counts files only, not subdirectories; a null directory gives 0.
            return cacheDirectoryInfo == null ? 0 : cacheDirectoryInfo.EnumerateFiles().Count();
        }

        /// <summary>
        /// 获取最新的文件
        /// </summary>
        /// <param name="directoryInfo"></param>
        /// <returns></returns>
        internal static string? GetNewestFile(DirectoryInfo directoryInfo)
        {
            FileInfo newestFile = null;
            foreach (FileInfo file in directoryInfo.EnumerateFiles())
            {
                // "x.cache.zp" sorts after "x.cache", so the newest name can be an archive, which
                // checkWritingFile declines to resume.
                if (newestFile == null || String.CompareOrdinal(file.Name, newestFile.Name) > 0)
                {
                    newestFile = file;
                }
            }
            if (newestFile != null)
            {
                return newestFile.FullName;
            }
            return null;
        }
    }
}
