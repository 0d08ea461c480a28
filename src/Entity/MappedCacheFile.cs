/*
 * Gives record-level access to one segment file through a memory-mapped view of fixed 10 MiB size.
 * The header holds the file status, the end of written data, the acknowledged count, the appended
 * count and the offset just past the last acknowledged record; records follow from byte 1000.
 * AppendMsg adds records and marks the header full when the next one would not fit. GetMsgs walks
 * records from the acknowledged offset without moving it, and SetStatus moves it and counts
 * acknowledgements. Read faults come back as a sentinel message with FILE_ERROR instead of an
 * exception.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using DiskQueue.Util;

namespace DiskQueue.Entity
{
    class MappedCacheFile
    {
        private FileStream? sourceFileStream;
        private MemoryMappedFile? file;
        private MemoryMappedViewAccessor? buffer;

        private string path = "";

        public MappedCacheFile(string? filePath)
        {
            // OpenOrCreate with shared read/write lets the reader and writer map the same segment
            // at once.
            sourceFileStream = File.Open(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            // A capacity larger than the file grows it to 10485760 bytes, so a fresh file's header
            // reads as zeros: status 0, write end 0, both counts 0.
            file = MemoryMappedFile.CreateFromFile(sourceFileStream, null, Constant.DEFAULT_FILE_LEN, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
            buffer = file.CreateViewAccessor();
            this.path = filePath;
        }

        /// <summary>
        /// 构造  失败的消息体 根据指定的状态标志
        /// </summary>
        /// <param name="failedCode"></param>
        /// <returns></returns>
        public CachedMessage FailedCacheMsg(int failedCode)
        {
            CachedMessage ret = new CachedMessage();
            ret.FileStatus = failedCode;
            return ret;
        }

        /// <summary>
        /// 获取写入到文件中的消息
        /// </summary>
        /// <returns></returns>
        public CachedMessage GetMsg(ref int readPos)
        {
            try
            {
                // readPos is advanced through the ref argument so consecutive calls walk the
                // records; positions inside the header are lifted to 1000.
                if (readPos < Constant.DATA_START_POS)
                {
                    readPos = Constant.DATA_START_POS;
                }
                long pos = 0;
                int writePos = this.currWritedLen();

                if (readPos < writePos)
                {
                    // 未读完则继续读
                    var magic = getInt(readPos);
                    // A bad magic at the first record means no complete record was ever written,
                    // reported as FILE_WRITING; a bad magic further on is FILE_ERROR.
                    if (magic != Constant.PACK_START)
                    {
                        // 如果是读取位置是起始位置， 则标识文件有问题，通知切换文件， 如果不是，则标识文件异常
                        if (readPos == Constant.DATA_START_POS)
                        {
                            return this.FailedCacheMsg(Constant.FILE_WRITING);
                        }
                        return this.FailedCacheMsg(Constant.FILE_ERROR);
                    }
                    pos = readPos;
                    readPos += 4;
                    //消息状态
                    int status = getInt(readPos);
                    readPos += 4;
                    //消息长度
                    int len = getInt(readPos);
                    readPos += 4;
                    // A corrupt length that is negative or runs past the mapping throws here and
                    // ends as FILE_ERROR through the catch.
                    var contentByts = new byte[len];
                    buffer.ReadArray(readPos, contentByts, 0, len);
                    readPos += len;
                    //检验和
                    long checkSum = getLong(readPos);
                    readPos += 8;

                    // A mismatching record is still returned, marked CHECKSUMERR, which GetMsgs
                    // then skips.
                    if (checkSum != CommonUtil.CheckSum(contentByts))
                    {
                        //校验失败
                        status = Constant.MSG_STATUS_CHECKSUMERR;
                    }

                    return new CachedMessage(pos, len, status, contentByts, checkSum);
                }
                else
                {
                    // Past the write end, a header status of 0 means the segment may still grow
                    // (FILE_WRITING); a full one is finished (FILE_READOVER).
                    int status = this.FileStatus();
                    if (status == Constant.FILE_OK)
                    {
                        return this.FailedCacheMsg(Constant.FILE_WRITING);
                    }
                    else
                    {
                        // 如果超出下标，则通知切换文件
                        return this.FailedCacheMsg(Constant.FILE_READOVER);
                    }
                }

            }
            catch (Exception e)
            {
                Log.Error($"Failed to get cache message: {e}");
                return this.FailedCacheMsg(Constant.FILE_ERROR);
            }
        }
        //批量读取消息
        public List<CachedMessage> GetMsgs(int size)
        {
            List<CachedMessage> ret = new List<CachedMessage>();
            try
            {
                int count = size;
                // Starts from the stored acknowledged offset every time, so records not yet
                // acknowledged come back on the next call.
                int readPos = getInt(Constant.DEALED_POS);
                for (int i = 0; i < count; i++)
                {
                    CachedMessage msg = this.GetMsg(ref readPos);
                    // Records already dealt with or failing the checksum are skipped and use up no
                    // slot of the requested count.
                    if (msg.Status == Constant.MSG_STATUS_NEW)
                    {
                        ret.Add(msg);
                    }
                    else
                    {
                        // Raising the bound keeps the loop going. For example, size 3 with one
                        // already-dealt record runs four reads to return three new ones.
                        count++;
                    }
                    // A sentinel has Status 0, so it was added above and stays as the last element
                    // when the loop breaks.
                    if (msg.FileStatus > 0)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"read file error, file is {this.path} , exception : {e}");
                var errmsg = new CachedMessage();
                errmsg.FileStatus = Constant.FILE_ERROR;
                ret.Add(errmsg);
            }
            return ret;
        }

        /// <summary>
        /// 设置当个消息的状态， 主要用于标记消息已经成功处理了， 在读文件头中记录已经成功的消息的读取最大偏移量， 便于下次读取时从该偏移读取
        /// </summary>
        /// <param name="cache"></param>
        /// <returns></returns>
        public int SetStatus(CachedMessage cache)
        {
            try
            {

                // Stores the end of this record, e.g. a record at 1000 with a 100-byte payload
                // gives 1120; every offset in a 10 MiB segment fits in an int.
                buffer.Write(Constant.DEALED_POS, (int)(cache.Pos + cache.getPackTotalLen()));
                buffer.Write(cache.Pos + 4, cache.Status);
                //同时记录下已处理的数据个数(已删除个数)
                buffer.Write(Constant.DEALED_SIZE, getInt(Constant.DEALED_SIZE) + 1);
                // FILE_READOVER needs the segment marked full and acknowledgements reaching the
                // appended count, e.g. 5 appended and 5 acknowledged.
                if (getInt(Constant.CACHE_SIZE) <= getInt(Constant.DEALED_SIZE) && FileStatus() > 0)
                {
                    return Constant.FILE_READOVER;
                }
                return Constant.FILE_OK;

            }
            catch (Exception e)
            {
                Log.Error($"Failed to set status for CachedMessage: {e}");
                return Constant.FILE_ERROR;
            }
        }

        public int AppendMsg(CachedMessage msg)
        {
            if (buffer == null)
            {
                throw new Exception("This queue has been closed and needs to be recreated");
            }
            int fileStatus = this.FileStatus();
            // A full segment refuses further appends even when space would remain for a smaller
            // record.
            if (fileStatus > 0)
            {
                return Constant.FILE_WRITEOVER;
            }
            //从头文件获取当前可以写入的其实位置
            int pos = this.currWritedLen();
            //检查是否已经写满， 写满则标志头文件，并返回已经写满， 不写满则写入数据
            if (pos + msg.getPackTotalLen() >= Constant.DEFAULT_FILE_LEN)
            {
                this.setFull();
                return Constant.FILE_WRITEOVER;
            }
            else
            {
                // A fresh header's write end is 0, so the first record lands at 1000.
                if (pos < Constant.DATA_START_POS)
                {
                    pos = Constant.DATA_START_POS;
                }
                buffer.WriteArray(pos, msg.ToByts(), 0, msg.getPackTotalLen());
                pos += msg.getPackTotalLen();
                // The record is copied before the write end moves, so a stop between the two
                // leaves it beyond the write end, where GetMsg does not read.
                buffer.Write(Constant.WRITE_LEN, pos);
                //同时记录下缓存数据个数
                buffer.Write(Constant.CACHE_SIZE, getInt(Constant.CACHE_SIZE) + 1);
                return Constant.FILE_OK;
            }
        }

        public int FileStatus()
        {
            return getInt(Constant.STATUS_POS);
        }

        // 释放资源
        public void Close()
        {
            // Each resource is released in its own try, view then map then stream, so a failure in
            // one still releases the others.
            try
            {
                buffer?.Dispose();
            }
            catch (Exception e)
            {
                Log.Error($"failed to dispose buffer {path}, exception: {e.Message} ");
            }
            try
            {
                file?.Dispose();
            }
            catch (Exception e)
            {
                Log.Error($"failed to dispose file {path}, exception: {e.Message} ");
            }
            try
            {
                sourceFileStream?.Close();
            }
            catch (Exception e)
            {
                Log.Error($"failed to close file {path}, exception: {e.Message} ");
            }

        }


        private void setFull()
        {
            // Any positive status means no more appends.
            writeInt(Constant.STATUS_POS, Constant.FILE_WRITEOVER);
        }


        private int currWritedLen()
        {
            return getInt(Constant.WRITE_LEN);
        }

        private void writeInt(long pos, int value)
        {
            buffer.Write(pos, value);
        }


        private int getInt(long pos)
        {
            return buffer.ReadInt32(pos);
        }

        private long getLong(long pos)
        {
            return buffer.ReadInt64(pos);
        }
    }
}
