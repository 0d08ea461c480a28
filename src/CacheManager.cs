/*
 * Keeps a queue's messages in memory-mapped segment files inside one directory, appending to a
 * write segment and consuming from a read segment, which are the same file while only one exists.
 * InsertData appends through MappedCacheFile and, when a segment reports full, rotates to a new
 * timestamp-named file, packing the finished one into a ".zp" archive once the directory holds
 * more than two files. GetCacheData opens the oldest file (unpacking an archive first) and reads a
 * batch. It uses the batch's trailing sentinel to delete a finished segment or move a broken one
 * to a sibling ".err" directory. Reading never moves the stored offset, so each batch must be
 * acknowledged through SetSuccess or setStatus before the next read, or the same records return.
 * Only checkWritingFile takes a lock here; DiskQueue wraps its calls in its own lock.
 */
using DiskQueue.Entity;
using DiskQueue.Util;


namespace DiskQueue
{
    /// <summary>
    /// Drives one read segment and one write segment inside a single cache directory. Segments are
    /// picked by file name, a creation timestamp, so the oldest file is read first and the newest
    /// is appended to.
    /// </summary>
    class CacheManager
    {

        /// <summary>
        /// Holds the directory path that initCache builds; the error directory path is derived from
        /// it by appending ".err".
        /// </summary>
        private Config config = new Config();

        private DirectoryInfo cacheDirectoryInfo;

        /// <summary>
        /// Full paths of the current segments; null means the next use picks a segment again.
        /// </summary>
        private String? currentWriteFile, currentReadFile;

        private object _locker = new object();

        /// <summary>
        /// Set after the first writer setup, so only that first setup may resume an existing
        /// segment; every later rotation creates a fresh file.
        /// </summary>
        private bool newestFileChecked = false;

        /// <summary>
        /// Two independent mappings; when both paths name the same file it is mapped twice, which
        /// MappedCacheFile's shared open mode permits.
        /// </summary>
        private MappedCacheFile? readingFile, writingFile;

        public bool initCache(Config cfg)
        {
            // Path.Combine nests the queue name under "cache", so a queue named "orders" lives in
            // "cache/orders" and its errors go to "cache/orders.err".
            config.CachePath = Path.Combine("cache", cfg.CachePath);

            try
            {
                // On failure cacheDirectoryInfo stays unset and false is returned.
                CommonUtil.CheckDir(config.CachePath);
                this.cacheDirectoryInfo = new DirectoryInfo(config.CachePath);
            }
            catch (Exception e)
            {
                Log.Error($"init cache dir err : {config.CachePath} , exception:{e}");
                return false;
            }
            return true;
        }


        public List<CachedMessage> GetCacheData(int count)
        {
            var isNewReadFile = currentReadFile == null;
            // 读文件地址为空时，从缓存目录中找到最老的文件开始读
            if (isNewReadFile)
            {
                // 读文件地址为空，找到最老的写文件并解压
                currentReadFile = CommonUtil.GetOldestFile(cacheDirectoryInfo);
                // The archive is unpacked in place and deleted; the unpacked segment keeps its
                // original timestamp name, so it still sorts as the oldest.
                if (!String.IsNullOrEmpty(currentReadFile) && currentReadFile.EndsWith(".zp"))
                {
                    currentReadFile = unZipFile(currentReadFile);
                }

                // Null here means the directory was empty or unpacking failed and the archive was
                // moved aside.
                if (
                    currentReadFile == null
                )
                {
                    // 再次读取仍为空，返回默认
                    return new List<CachedMessage>();
                }
            }
            // 如果文件没创建就创建，创建失败则返回默认
            if (isNewReadFile || readingFile == null)
            {
                // A file that cannot be mapped has already been moved to the error directory, so
                // the next call moves on to another file.
                readingFile = getMappedCacheFile(currentReadFile);
                if (readingFile == null)
                {
                    return new List<CachedMessage>();
                }
            }
            // Only when reading stopped at the segment's end or at a fault does the last element
            // carry a nonzero FileStatus; real records carry FILE_OK.
            var ret = readingFile.GetMsgs(count);
            // 如果被缓存的消息中存在异常消息，则移动当前被读文件到错误目录，防止后续读到时重复处理
            if(ret.Count > 0)
            {
                var lastmsg = ret[ret.Count - 1];
                // FILE_ERROR moves the segment aside and FILE_READOVER deletes it. FILE_WRITING
                // with more than one file means a newer segment now takes the appends, so this
                // unfinished one is deleted. With a single file it is the live write segment and
                // is left alone.
                if (lastmsg.FileStatus == Constant.FILE_ERROR)
                {
                    // 移动当前读文件到error文件夹
                    moveCurrentCacheToErr();
                }
                else if (lastmsg.FileStatus == Constant.FILE_READOVER)
                {
                    // 如果读文件读完了， 需要删掉对应的文件
                    delCurrReadFile();
                }

                // 写入中有两种情况，尝试读文件仍为写入中式，判定文件出问题(异常掉电) ，尝试读正在写的文件仍为写入中时，正常返回
                if (lastmsg.FileStatus == Constant.FILE_WRITING)
                {
                    // 读正在写的文件时文件处于写入中， 不做任何操作
                    if (CommonUtil.GetFileCount(this.cacheDirectoryInfo) > 1)
                    {
                        // 仍处于写入中 ， 因为能创建出新文件 ， 判定为写入有误， 删除文件
                        delCurrReadFile();
                    }
                }
                // The sentinel has no payload and is dropped so callers acknowledge only real
                // records; for example, two records followed by a FILE_WRITING sentinel come back
                // as a list of two.
                if (lastmsg.FileStatus != Constant.FILE_OK)
                {
                    ret.RemoveAt(ret.Count - 1);
                }
            }
            return ret;
        }

        /// <summary>
        /// Any file counts, including an archive or an empty write segment.
        /// </summary>
        public bool HasCache()
        {
            return !String.IsNullOrEmpty(CommonUtil.GetOldestFile(this.cacheDirectoryInfo));
        }

        public bool InsertData(CachedMessage data)
        {

            // Opens the write segment lazily, resuming or creating one on the first insert.
            checkWritingFile();
            // 如果文件写满了，他会主动结束
            if (writingFile.AppendMsg(data) == Constant.FILE_WRITEOVER)
            {
                // The rejected message goes into the fresh segment. One too big for a whole
                // segment is rejected there too, and false comes back.
                fileWriteOver();
                return writingFile.AppendMsg(data) == Constant.FILE_OK;
            }
            return true;
        }
        /// <summary>
        /// Writes each message's own Status rather than forcing it to dealt, and skips messages
        /// whose Status is 0. The first FILE_READOVER deletes the segment and leaves the rest of
        /// the list unprocessed.
        /// </summary>
        public void setStatus(List<CachedMessage> successCaches)
        {
            if (readingFile == null)
            {
                return;
            }

            // With nothing to acknowledge, the segment is deleted only if its header is already
            // marked full.
            if (successCaches.Count == 0)
            {
                // 如果文件状态大于0，则表示已经被处理过了，没有后序数据判定这个文件的状态已经处理过了，
                // 避免批量状态处理中存在后序数据导致文件删除或状态丢失
                if (readingFile.FileStatus() > 0)
                {
                    // 结果为空，则表示这个文件被消费完了
                    delCurrReadFile();
                }
            }
            else
            {
                foreach (CachedMessage msg in successCaches)
                {
                    if (msg.Status > 0)
                    {
                        int flag = readingFile.SetStatus(msg);
                        if (flag == Constant.FILE_READOVER)
                        {
                            delCurrReadFile();
                            return;
                        }
                    }
                }
            }
        }

        public void SetSuccess(List<CachedMessage> successCaches)
        {
            if (readingFile == null)
            {
                // 读文件为空
                return;
            }

            if(successCaches.Count == 0)
            {
                // 如果文件状态大于0，则表示已经被处理过了，没有后序数据判定这个文件的状态已经处理过了，
                // 避免批量状态处理中存在后序数据导致文件删除或状态丢失
                if (readingFile.FileStatus() > 0)
                {
                    // 结果为空，则表示这个文件被消费完了
                    delCurrReadFile();
                }
            }
            else
            {
                // Each acknowledgement moves the stored read offset to the end of that record; on
                // FILE_READOVER the segment is gone, so the loop stops.
                foreach (CachedMessage msg in successCaches)
                {
                    // DiskQueue.Pull calls this only after the batch is deserialised.
                    msg.Status = Constant.MSG_STATUS_DEALED;
                    int flag = readingFile.SetStatus(msg);
                    if (flag == Constant.FILE_READOVER)
                    {
                        delCurrReadFile();
                        return;
                    }
                }
            }
        }

        public void Close()
        {
            readingFile?.Close();
            writingFile?.Close();
        }

        #region 文件操作 私有方法
        
        /// <summary>
        /// A full segment is archived only when the directory holds more than two files. With
        /// exactly two (reader's and writer's), it stays uncompressed on disk; with three or more
        /// it is zipped and the plain file deleted. A zip failure is logged, the plain file is
        /// kept, and rotation still proceeds.
        /// </summary>
        private void fileWriteOver()
        {
            if (CommonUtil.GetFileCount(this.cacheDirectoryInfo) > 2)
            {
                try
                {
                    // The mapping is released before the file is read into the archive and
                    // deleted.
                    writingFile.Close();
                    CommonUtil.Zip(currentWriteFile, currentWriteFile + ".zp");
                    CommonUtil.DelFile(currentWriteFile, false);
                }
                catch (Exception e)
                {
                    Log.Error($"write over file deal error {currentWriteFile}, Exception: {e} ");
                }
            }
            // 如果当前文件写完了则让下一次生成新文件
            currentWriteFile = null;
            // newestFileChecked is already set here, so checkWritingFile closes the old mapping
            // and maps a newly named file.
            checkWritingFile();
        }

        /// <summary>
        /// Acts only when there is no write path. The first time, it resumes the newest file unless
        /// none exists or it is an archive. After that it always creates a new timestamp file,
        /// closing the previous mapping before mapping the new one.
        /// </summary>
        private void checkWritingFile()
        {
            lock (_locker)
            {
                if (String.IsNullOrEmpty(currentWriteFile))
                {
                    if (!newestFileChecked)
                    {

                        // 尝试获取最新的文件
                        currentWriteFile = CommonUtil.GetNewestFile(
                            this.cacheDirectoryInfo
                        );
                        // 未存在写文件或其为压缩文件， 创建新文件
                        if (String.IsNullOrEmpty(currentWriteFile) || currentWriteFile.EndsWith(".zp"))
                        {
                            currentWriteFile = getNewWriteFile();
                        }
                        newestFileChecked = true;

                    }
                    // 新生成文件地址
                    if (currentWriteFile == null)
                    {
                        currentWriteFile = getNewWriteFile();
                    }
                    if (writingFile != null)
                    {
                        writingFile.Close();
                    }
                    writingFile = getMappedCacheFile(currentWriteFile);
                }
            }
        }

        /// <summary>
        /// Also stores the path in currentWriteFile. The name is 17 fixed-width digits of local
        /// time plus ".cache", so ordinal name order follows creation order.
        /// </summary>
        private string getNewWriteFile()
        {
            return currentWriteFile =
                Path.Combine(cacheDirectoryInfo.FullName, DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".cache");
        }

        /// <summary>
        /// Logs, moves the file to the error directory and returns null on any failure; the reading
        /// path treats null as nothing to read.
        /// </summary>
        private MappedCacheFile? getMappedCacheFile(string? path)
        {
            try
            {
                return new MappedCacheFile(path);
            }
            catch (Exception e)
            {
                Log.Error($"Failed to map cache file : {path}, exception:{e}");
                moveCacheToErr(path);
            }
            return null;
        }

        private void moveCurrentCacheToErr()
        {
            readingFile?.Close();
            if (currentReadFile != null)
            {
                moveCacheToErr(currentReadFile);
            }
            currentReadFile = null;
            readingFile = null;
        }

        /// <summary>
        /// The error directory is a sibling of the cache directory, so moved files no longer count
        /// in the cache's file listings. File.Move throws when a same-named file is already there;
        /// that error is only logged and the file stays put.
        /// </summary>
        private void moveCacheToErr(string path)
        {
            try
            {
                CommonUtil.CheckDir(config.CachePath + ".err");
                if (File.Exists(path))
                {
                    string fileName = Path.GetFileName(path);
                    string errFilePath = Path.Combine(config.CachePath + ".err", fileName);
                    File.Move(path, errFilePath);
                    Log.Info("move file to err folder: " + path);
                }

            }
            catch (Exception e)
            {
                Log.Error($"Error occurred while moving file to error directory: {path} , Exception:{e}");
            }
        }

        /// <summary>
        /// Returns the first extracted path, or null for a null argument, a failed unpack or an
        /// archive with no entries. The archive is deleted only after a successful unpack.
        /// </summary>
        private string? unZipFile(string? file)
        {
            if (file == null)
                return null;
            string ? newFile = null;
            try
            {
                 // Any failure, such as a corrupt archive, moves the archive aside.
                 newFile = CommonUtil.UnZip(file);
            }catch (Exception e)
            {
                Log.Error($"uzip file error: {file},Execption:{e}");
                moveCacheToErr(file);
                return null;
            }
            // 删除压缩文件
            CommonUtil.DelFile(file, false);
            return newFile;
        }

        /// <summary>
        /// Resets both read fields, so the next GetCacheData looks for the oldest file again.
        /// </summary>
        private void delCurrReadFile()
        {
            readingFile?.Close();
            CommonUtil.DelFile(currentReadFile);
            currentReadFile = null;
            readingFile = null;
        }

        #endregion
    }

    /// <summary>
    /// Carries only the cache directory path.
    /// </summary>
    class Config
    {
        public string CachePath { get; set; } = "cache";
    }
}
