/*
 * Static helpers for Bluetooth identifiers and byte buffers: shortening standard Bluetooth UUIDs,
 * converting 64-bit device addresses, big-endian integer reads, hex conversion and a polling
 * delay. UuidToString relies on the base-UUID bytes that the static constructor prepares, and
 * BluetoothAddressToString reuses ByteToHexString when no separator is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BleLib
{
    public static class BleUtil
    {
        private const int DelayValue = 250; // 1/4 second

        private static readonly byte[] BtSigGuidBytes;

        /// <summary>
        /// Guid.ToByteArray stores the first field little-endian, so skipping two bytes drops the
        /// low 16 bits of the Bluetooth base UUID's first field, the part that varies between
        /// standard 16-bit UUIDs.
        /// </summary>
        static BleUtil()
        {
            var bytes = new Guid("00000000-0000-1000-8000-00805f9b34fb").ToByteArray();
            BtSigGuidBytes = bytes.Skip(2).ToArray();
        }

        private static bool IsBtSig16BitGuid(Guid guid)
        {
            return BtSigGuidBytes.SequenceEqual(guid.ToByteArray().Skip(2));
        }

        /// <summary>
        /// For example, 0000180f-0000-1000-8000-00805f9b34fb starts with bytes 0F 18, and reversing
        /// them gives "180F". Any other GUID is returned in the default full format.
        /// </summary>
        public static string UuidToString(Guid uuid)
        {
            if (IsBtSig16BitGuid(uuid))
            {
                var data = uuid.ToByteArray().Take(2).Reverse().ToArray();
                return BitConverter.ToString(data).Replace("-", "");
            }

            return uuid.ToString();
        }

        /// <summary>
        /// A range past the source's end is zero-padded: with a 4-byte source, from 2 to 6 returns
        /// 4 bytes whose last two are 0.
        /// </summary>
        public static byte[] CopyOfRange(byte[] original, int from, int to)
        {
            int newLength = to - from;
            if (newLength < 0)
            {
                throw new ArgumentOutOfRangeException(from + " > " + to);
            }

            byte[] copy = new byte[newLength];
            Array.Copy(original, from, copy, 0, Math.Min(original.Length - from, newLength));
            return copy;
        }

        /// <summary>
        /// On a little-endian machine, 0x112233445566 becomes bytes 66 55 44 33 22 11 00 00
        /// followed by eight zeros, which Guid reads as 33445566-1122-0000-0000-000000000000.
        /// </summary>
        public static string GuidFromBluetoothAddress(UInt64 bluetoothAddress)
        {
            // https://stackoverflow.com/questions/18548636/convert-ulong-into-byte
            byte[] bytes = BitConverter.GetBytes(bluetoothAddress);                // needs to be 6 or 8 bytes

            // copy the original 6 or 8 bytes ulong into a byte array of 16 bytes for GUID use
            byte[] arrBytes = new byte[16];
            Array.Copy(bytes, arrBytes, bytes.Length);
            var guid = new Guid(arrBytes);

            return guid.ToString();
        }

        /// <summary>
        /// On a little-endian machine, 0x112233445566 prints as 6655443322110000, least significant
        /// byte first, including the two top zero bytes.
        /// </summary>
        public static string BluetoothAddressToString(UInt64 bluetoothAddress, string separator = "")
        {
            // https://stackoverflow.com/questions/18548636/convert-ulong-into-byte
            byte[] bytes = BitConverter.GetBytes(bluetoothAddress);     // needs to be 6 or 8 bytes, MAC address / BD_ADDR to string

            string bdAddressString = string.Empty;      // address to display

            if (separator == string.Empty)
            {
                bdAddressString = ByteToHexString(bytes);
            }
            else
            {
                foreach (var value in bytes)   // loop through the bytes
                {
                    if (bdAddressString.Length > 0)
                    {
                        bdAddressString += separator;                 // add "-" separator
                    }
                    bdAddressString += value.ToString("X2");      // 2 hexadecimal characters
                }
            }

            return bdAddressString;
        }


        /// <summary>
        /// Reversing the bytes makes them read big-endian: {0x01, 0x02} with length 2 gives 258.
        /// Any length other than 4 takes the ToUInt16 path.
        /// </summary>
        public static UInt32 ByteLenToUint(byte[] bytes, int start, int byteLength)
        {
            byte[] subset = new byte[byteLength];
            System.Array.Copy(bytes, start, subset, 0, subset.Length);

            if (BitConverter.IsLittleEndian)
                Array.Reverse(subset);
            return byteLength == 4 ? BitConverter.ToUInt32(subset, 0) : BitConverter.ToUInt16(subset, 0);
        }

        /// <summary>
        /// Always waits at least one 250 ms step and rounds up to the next multiple: 0 waits 250 ms
        /// and 600 waits 750 ms.
        /// </summary>
        public static async Task<bool> WaitAsync(UInt32 timeoutMs)
        {
            UInt32 timerCount = 0;
            do
            {
                await Task.Delay(DelayValue);                // 1/4 second
                timerCount += DelayValue;
            } while (timerCount < timeoutMs);

            return true;
        }

        public static string ByteToHexString(byte[] data)
        {
             return BitConverter.ToString(data).Replace("-", string.Empty);
        }

        /// <summary>
        /// Reads two characters from each even index, so "0A1B" gives {0x0A, 0x1B}; an odd-length
        /// string makes the last Substring throw.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        public static byte[] SetByte(byte[] source, byte value)
        {
            int sourceLen = source.Length;

            if (sourceLen == 0)
                throw new Exception("SetByte - empty source buffer");

            byte[] dest = new byte[sourceLen];

            Array.Copy(source, dest, sourceLen);

            dest[sourceLen - 1] = value;

            return dest;
        }

        /// <summary>
        /// A hit returns the stored array itself, not a copy. On a miss, TryGetValue sets holder to
        /// null, so a new empty array is returned instead.
        /// </summary>
        public static byte[] GetValueOrEmptyBuffer(Dictionary<string, byte[]> dictionary, string tag)
        {
            byte[] holder = new byte[] { };

            if (dictionary.TryGetValue(tag, out holder))
            {
                return holder;
            }

            return new byte[] { };


        }

     
        /// <summary>
        /// A null input gives an empty list, but an empty string gives a list with one empty entry.
        /// </summary>
        public static List<string> getFavoriteList(string favorite)
        {
            if (favorite == null) return new List<string>();
            return new List<string>(favorite.Split(BleConstants.FAVORITE_SEPARATOR));
        }

        /// <summary>
        /// Writes the low 48 bits most significant byte first, so 0x112233445566 gives 11 22 33 44
        /// 55 66; the top two bytes are dropped.
        /// </summary>
        public static byte[] BluetoothAddressToBytes(ulong address)
        {
            byte[] result = new byte[6];

            for (int i = 0; i < 6; i++)
            {
                result[5 - i] = (byte)((address >> (i * 8)) & 0xFF);
            }

            return result;
        }
    }
}
