/*
 * Computes the reflected CRC-32 (polynomial 0xEDB88320, initial value and final XOR 0xFFFFFFFF)
 * over a byte array by plugging a table-driven step into HashAlgorithm. ComputeHash feeds the
 * bytes to HashCore and returns HashFinal's four bytes, which Compute turns back into a uint. Both
 * conversions use BitConverter's machine byte order, so the resulting value does not depend on the
 * platform.
 */
using System.Security.Cryptography;
using System.Text;

namespace DiskQueue.Util
{

    class CrcUtil
    {
        public static uint CalculateCRC32(byte[] data)
        {
            // Each call builds a fresh instance and its 256-entry table.
            using (CRC32 crc32 = new CRC32())
            {
                return crc32.Compute(data);
            }
        }



        class CRC32 : HashAlgorithm
        {
            private const uint Polynomial = 0xEDB88320;
            private uint[] _table;
            private uint _currentCrc;

            public CRC32()
            {
                _table = InitializeTable();
                _currentCrc = 0xFFFFFFFF;
            }

            public override void Initialize()
            {
                // Resets the running value so a reused instance starts a new checksum.
                _currentCrc = 0xFFFFFFFF;
            }

            protected override void HashCore(byte[] array, int ibStart, int cbSize)
            {
                for (int i = ibStart; i < ibStart + cbSize; i++)
                {
                    // One step per byte: the low byte of the running value XOR the input byte
                    // picks a table entry, which is XORed with the value shifted right by 8.
                    _currentCrc = (_currentCrc >> 8) ^ _table[array[i] ^ (_currentCrc & 0xFF)];
                }
            }

            protected override byte[] HashFinal()
            {
                // With empty input the value stays 0xFFFFFFFF, so the result is 0.
                _currentCrc ^= 0xFFFFFFFF;
                // 返回字节数组
                return BitConverter.GetBytes(_currentCrc);
            }

            /// <summary>
            /// Entry i is i pushed through eight right shifts, XORing the polynomial whenever the
            /// low bit was set. For example, 128 shifts down to 1 in seven rounds and the eighth
            /// gives table[128] = 0xEDB88320.
            /// </summary>
            private static uint[] InitializeTable()
            {
                uint[] table = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint crc = i;
                    for (int j = 0; j < 8; j++)
                    {
                        if ((crc & 1) == 1)
                        {
                            crc = (crc >> 1) ^ Polynomial;
                        }
                        else
                        {
                            crc >>= 1;
                        }
                    }
                    table[i] = crc;
                }
                return table;
            }

            public uint Compute(byte[] data)
            {
                return BitConverter.ToUInt32(ComputeHash(data));
            }
        }
}

}
