/*
 * Fixed layout of a segment file and the status codes shared by the segment, manager and message
 * code: five header ints at offsets 0, 4, 8, 12 and 16, records from byte 1000, and every segment
 * mapped at 10485760 bytes.
 */
namespace DiskQueue
{
    class Constant
    {
        public static readonly int STATUS_POS = 0;

        public static readonly int WRITE_LEN = 4;

        public static readonly int DEALED_SIZE = 8;

        public static readonly int CACHE_SIZE = 12;

        public static readonly int DEALED_POS = 16;

        public static readonly int DEFAULT_FILE_LEN = 10 * 1024 * 1024;

        public static readonly int PACK_START = 0x7fffffff;

        public static readonly int DATA_START_POS = 1000;

        /// <summary>
        /// A header's status int only ever holds FILE_OK or FILE_WRITEOVER; FILE_READOVER,
        /// FILE_WRITING and FILE_ERROR travel only as return codes and sentinel values.
        /// </summary>
        public static readonly int FILE_OK = 0;
        public static readonly int FILE_WRITEOVER = 1;
        public static readonly int FILE_ERROR = 10;
        public static readonly int FILE_READOVER = 2;

        public static readonly int FILE_WRITING = 3;

        /// <summary>
        /// Values kept in each record's own status slot.
        /// </summary>
        public static readonly int MSG_STATUS_CHECKSUMERR = 2;
        public static readonly int MSG_STATUS_DEALED = 1;

        public static readonly int MSG_STATUS_NEW = 0;


    }
}
