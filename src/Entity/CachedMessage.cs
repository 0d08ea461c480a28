/*
 * Represents one queue record, both as built for appending and as read back from a segment. On
 * disk a record is 20 bytes of framing around its payload: a magic int, a status int, a length
 * int, the payload and an 8-byte checksum, so a 100-byte payload takes 120 bytes. FileStatus is
 * not stored; reads set it only on payload-less sentinel messages that report a segment's state.
 */
using System;
using System.Text;
using DiskQueue.Util;
using System.IO.MemoryMappedFiles;

namespace DiskQueue.Entity
{
    class CachedMessage
    {
        public long Pos { get; set; } = 0;
        public int Len { get; set; } = 0;

        public int Status { get; set; } = Constant.MSG_STATUS_NEW;
        public byte[] Contents { get; set; } = new byte[] { };
        public long CheckSum { get; set; } = 0;

        /// <summary>
        /// 文件状态， 0为正常读取文件中数据， 其余为文件处理中状态
        /// </summary>
        public int FileStatus { get; set; } = Constant.FILE_OK;

        public int getPackTotalLen()
        {
            return Len + 4 + 4 + 4 + 8;
        }


        /// <summary>
        /// The CRC is taken when the message is built, so it is written with the record and checked
        /// on read.
        /// </summary>
        public CachedMessage(byte[] contents)
        {
            this.Len = contents.Length;
            this.Contents = contents;

            this.CheckSum = CommonUtil.CheckSum(contents);
        }


        /// <summary>
        /// Used by reads; CheckSum here is the stored value, which GetMsg has already compared.
        /// </summary>
        public CachedMessage(long pos, int len, int status, byte[] contents, long checkSum)
        {
            Pos = pos;
            Len = len;
            Status = status;
            Contents = contents;
            CheckSum = checkSum;
        }

        public CachedMessage()
        {
        }

        /// <summary>
        /// Bytes 4 to 7 stay zero from the new array, which is MSG_STATUS_NEW.
        /// </summary>
        public byte[] ToByts()
        {
            var byts = new byte[getPackTotalLen()];

            // 写入起始标志
            Array.Copy(BitConverter.GetBytes(Constant.PACK_START), byts, 4);


            // 写入内容长度
            Array.Copy(BitConverter.GetBytes(Len), 0, byts, 8, 4);
            // 写入内容
            Array.Copy(Contents, 0, byts, 12, Contents.Length);
            // 写入校验和
            Array.Copy(BitConverter.GetBytes(CheckSum), 0, byts, 12 + Len, 8);
            return byts;
        }
    }
}
