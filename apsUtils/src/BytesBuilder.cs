/*
 * Builds a growable byte sequence and reads or overwrites integers inside it at given offsets.
 * Integer writers compare IsLittleEndian with isMachineLittleEndian, swap the value through
 * EndianUtil when the two differ, and let BitConverter lay out the bytes. Integer readers assemble
 * bytes by hand, using either IsLittleEndian or an explicit flag. Unsigned overloads reuse the
 * signed ones by reinterpreting the bits. Array-taking Add and SetBytes overloads return silently
 * on null or out-of-range input, while the indexed getters and setters let the list indexer throw
 * past the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace apsUtils
{
    public class BytesBuilder
    {
        /// <summary>
        /// Bytes format: byte seqence
        /// IsLittleEndian default value is true, if it false then invert
        /// </summary>
        List<byte> byteList = new List<byte>();

        /// <summary>
        /// Byte order used by the integer Add, Set and one-argument Get methods. Changing it leaves
        /// stored bytes as they are and only affects later calls.
        /// </summary>
        private bool _isLittleEndian = true;

        /// <summary>
        /// Get or set the HOST representation in little or big endian
        /// Default to be Little Endian
        /// </summary>
        public bool IsLittleEndian
        {
            get
            {
                return _isLittleEndian;
            }
            set
            {
                _isLittleEndian = value;
            }
        }

        /// <summary>
        /// Compared with IsLittleEndian before BitConverter.GetBytes, and the value is byte-swapped
        /// first when the two differ; it is set to true and not changed in this class.
        /// </summary>
        private bool isMachineLittleEndian = true;

        public int Length { get { return byteList.Count; } }

        /// <summary>
        /// Reverses byte order; each wider swap swaps both halves and exchanges them.
        /// </summary>
        protected class EndianUtil
        {
            public static Int16 SwapInt16(Int16 value)
            {
                // Example: 0x1234 becomes 0x3412. The & 0xFF after the shift drops the sign bits
                // that an arithmetic right shift copies in for negative values.
                return (Int16)(((value & 0xFF) << 8)
                        | ((value >> 8) & 0xFF));
            }
            public static UInt16 SwapUInt16(UInt16 value)
            {
                return (UInt16)(((value & 0xFF) << 8)
                        | ((value >> 8) & 0xFF));
            }

            public static Int32 SwapInt32(Int32 value)
            {
                // The & 0xFFFF stops a negative swapped half from sign-extending into the top 16
                // bits. Example: 0x11223344 gives 0x4433 << 16 | 0x2211 = 0x44332211.
                return ((SwapInt16((Int16)(value)) & 0xFFFF) << 16)
                       | (SwapInt16((Int16)(value >> 16)) & 0xFFFF);
            }

            public static UInt32 SwapUInt32(UInt32 value)
            {
                return ((SwapUInt16((UInt16)(value)) & 0xFFFFu) << 16)
                       | (SwapUInt16((UInt16)(value >> 16)) & 0xFFFFu);
            }

            public static Int64 SwapInt64(Int64 value)
            {
                // Same scheme one size up; the 0xFFFFFFFFL mask keeps the low half from
                // sign-extending across the 64-bit result.
                return ((SwapInt32((Int32)(value)) & 0xFFFFFFFFL) << 32)
                       | (SwapInt32((Int32)(value >> 32)) & 0xFFFFFFFFL);
            }

            public static UInt64 SwapUInt64(UInt64 value)
            {
                return ((SwapUInt32((UInt32)(value)) & 0xFFFFFFFFul) << 32)
                       | (SwapUInt32((UInt32)(value >> 32)) & 0xFFFFFFFFul);
            }
        }

        /// <summary>
        /// Copies only the bytes; the new builder keeps the default IsLittleEndian of true,
        /// whatever this instance uses.
        /// </summary>
        public BytesBuilder Clone()
        {
            BytesBuilder builder = new BytesBuilder();
            foreach (byte b in byteList)
            {
                builder.Add(b);
            }

            return builder;
        }

        public void Add(byte data)
        {
            byteList.Add(data);
        }

        public void Add(Int16 data)
        {
            Int16 toSaveData = data;
            // Example on a little-endian host: 0x1234 is stored as 34 12 when IsLittleEndian is
            // true, and is swapped to 0x3412 and stored as 12 34 when it is false.
            if (IsLittleEndian != isMachineLittleEndian)
            {
                toSaveData = EndianUtil.SwapInt16(data);
            }

            byte[] bytes = BitConverter.GetBytes(toSaveData);
            Add(bytes);
        }

        public void Add(UInt16 data)
        {
            // The cast keeps the bit pattern, so 0xFFFF becomes the Int16 -1 and is written as FF
            // FF.
            Add((Int16)data);
        }

        public void Add(Int32 data)
        {
            Int32 toSaveData = data;
            if (IsLittleEndian != isMachineLittleEndian)
            {
                toSaveData = EndianUtil.SwapInt32(data);
            }

            byte[] bytes = BitConverter.GetBytes(toSaveData);
            Add(bytes);
        }

        public void Add(UInt32 data)
        {
            Add((Int32)data);
        }

        public void Add(Int64 data)
        {
            Int64 toSaveData = data;
            if (IsLittleEndian != isMachineLittleEndian)
            {
                toSaveData = EndianUtil.SwapInt64(data);
            }

            byte[] bytes = BitConverter.GetBytes(toSaveData);
            Add(bytes);
        }

        public void Add(UInt64 data)
        {
            Add((Int64)data);
        }

        public void Add(byte[] data)
        {
            if (data == null)
            {
                return;
            }
            else
            {
                foreach (byte b in data)
                {
                    byteList.Add(b);
                }
            }
        }

        public void Add(byte[] data, int offset, int length)
        {
            if (data == null)
            {
                return;
            }

            // A range that runs past the end of data is ignored as a whole, so nothing is
            // appended.
            if (data.Length < offset + length)
            {
                return;
            }

            for (int i = offset; i < offset + length; i++)
            {
                byteList.Add(data[i]);
            }
        }

        /// <summary>
        /// Parses two-character groups into bytes, as hex or decimal per IsHexString. The
        /// isLittleEndian argument, not the property, picks whether groups are read from the end or
        /// the start.
        /// </summary>
        public void Add(string data, bool IsHexString, bool isLittleEndian) //add a string which composed by 17 03 02 ...
        {
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            string paddedData = data;
            int byteCountInString = paddedData.Length / 2;

            // An odd length gets a leading "0" so every group has two characters: "1A2B3" becomes
            // "01A2B3", which gives three groups.
            if (paddedData.Length % 2 != 0)
            {
                byteCountInString++;
                paddedData = "0" + paddedData;
            }

            string pair;
            if (isLittleEndian)
            {
                for (int i = 0; i < byteCountInString; i++)
                {
                    // Groups are taken from the right, so "01A2B3" appends B3, A2, 01.
                    pair = paddedData.Substring(paddedData.Length - (2 + i * 2), 2);

                    if (IsHexString)
                    {
                        byte result = byte.Parse(pair, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture);
                        byteList.Add(result);
                    }
                    else
                    {
                        // Without IsHexString each pair is read as a decimal number, so "12"
                        // appends 0x0C. byte.Parse throws on unreadable pairs, and bytes appended
                        // before the failure stay in the list.
                        byteList.Add(byte.Parse(pair, System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
            }
            else
            {
                for (int i = 0; i < byteCountInString; i++)
                {
                    // Groups are taken from the left, so "01A2B3" appends 01, A2, B3.
                    pair = paddedData.Substring(i * 2, 2);
                    if (IsHexString)
                    {
                        byte result = byte.Parse(pair, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture);
                        byteList.Add(result);
                    }
                    else
                    {
                        byteList.Add(byte.Parse(pair, System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
            }
        }

        public byte GetByte(int idx)
        {
            return byteList[idx];
        }

        public Int16 GetInt16(int idx)
        {
            // Decodes by the property alone, without the machine check that Add uses. Bytes 34 12
            // at idx read as 0x1234 little-endian and as 0x3412 big-endian; idx + 1 must be below
            // Length.
            if (IsLittleEndian)
            {
                return (Int16)(byteList[idx] | (byteList[idx + 1] << 8));
            }
            else
            {
                return (Int16)((byteList[idx] << 8) | byteList[idx + 1]);
            }
        }

        public Int16 GetInt16(int idx, bool isLittleEndian)
        {
            if (isLittleEndian)
            {
                return (Int16)(byteList[idx] | (byteList[idx + 1] << 8));
            }
            else
            {
                return (Int16)((byteList[idx] << 8) | byteList[idx + 1]);
            }
        }

        public UInt16 GetUInt16(int idx)
        {
            return (UInt16)GetInt16(idx);
        }

        public UInt16 GetUInt16(int idx, bool isLittleEndian)
        {
            return (UInt16)GetInt16(idx, isLittleEndian);
        }

        public Int32 GetInt32(int idx)
        {
            if (IsLittleEndian)
            {
                // The bytes are promoted to int before shifting, so a last byte of 0x80 or more
                // gives a negative result; FF FF FF FF reads as -1.
                return byteList[idx]
                       | byteList[idx + 1] << 8
                       | byteList[idx + 2] << 16
                       | byteList[idx + 3] << 24;
            }
            else
            {
                return byteList[idx] << 24
                    | byteList[idx + 1] << 16
                    | byteList[idx + 2] << 8
                    | byteList[idx + 3];
            }
        }

        public Int32 GetInt32(int idx, bool isLittleEndian)
        {
            if (isLittleEndian)
            {
                return byteList[idx]
                       | byteList[idx + 1] << 8
                       | byteList[idx + 2] << 16
                       | byteList[idx + 3] << 24;
            }
            else
            {
                return byteList[idx] << 24
                    | byteList[idx + 1] << 16
                    | byteList[idx + 2] << 8
                    | byteList[idx + 3];
            }
        }


        public UInt32 GetUInt32(int idx)
        {
            return (UInt32)GetInt32(idx);
        }

        public UInt32 GetUInt32(int idx, bool isLittleEndian)
        {
            return (UInt32)GetInt32(idx, isLittleEndian);
        }

        public Int64 GetInt64(int idx)
        {
            if (IsLittleEndian)
            {
                Int32 low = byteList[idx] | byteList[idx + 1] << 8 | byteList[idx + 2] << 16 | byteList[idx + 3] << 24;
                Int32 high = byteList[idx + 4] | byteList[idx + 5] << 8 | byteList[idx + 6] << 16 | byteList[idx + 7] << 24;

                // low goes through UInt32 so its sign bit cannot spread into the upper half; with
                // low = -1 and high = 0 the result is 0x00000000FFFFFFFF.
                return ((UInt32)low) | ((Int64)high) << 32;
            }
            else
            {
                // Big-endian: the first four bytes form the high half and the next four form the
                // low half.
                Int32 high = byteList[idx] << 24 | byteList[idx + 1] << 16 | byteList[idx + 2] << 8 | byteList[idx + 3];
                Int32 low = byteList[idx + 4] << 24 | byteList[idx + 5] << 16 | byteList[idx + 6] << 8 | byteList[idx + 7];

                return ((UInt32)low) | ((Int64)high) << 32;
            }
        }

        public Int64 GetInt64(int idx, bool isLittleEndian)
        {
            if (isLittleEndian)
            {
                Int32 low = byteList[idx] | byteList[idx + 1] << 8 | byteList[idx + 2] << 16 | byteList[idx + 3] << 24;
                Int32 high = byteList[idx + 4] | byteList[idx + 5] << 8 | byteList[idx + 6] << 16 | byteList[idx + 7] << 24;

                return ((UInt32)low) | ((Int64)high) << 32;
            }
            else
            {
                Int32 high = byteList[idx] << 24 | byteList[idx + 1] << 16 | byteList[idx + 2] << 8 | byteList[idx + 3];
                Int32 low = byteList[idx + 4] << 24 | byteList[idx + 5] << 16 | byteList[idx + 6] << 8 | byteList[idx + 7];

                return ((UInt32)low) | ((Int64)high) << 32;
            }
        }

        public UInt64 GetUInt64(int idx)
        {
            return (UInt64)GetInt64(idx);
        }

        public byte[] GetBytes()
        {
            return byteList.ToArray();
        }

        public byte[] GetBytes(int startPostion, int length)
        {
            // Returns null for a non-positive length or a range ending past Length. Example with
            // Length 10: start 8 and length 2 copies bytes 8 and 9, while start 8 and length 3
            // returns null.
            if (byteList.Count < startPostion - 1
                || byteList.Count < startPostion + length
                || length <= 0
                || byteList.Count < length)
            {
                return null;
            }

            byte[] result = new byte[length];
            int count = startPostion + length;
            for (int i = startPostion; i < count; i++)
            {
                result[i - startPostion] = byteList[i];
            }

            return result;
        }

        public void SetByte(int idx, byte data)
        {
            byteList[idx] = data;
        }

        /// <summary>
        /// Overwrites bytes in place, in the same order Add(Int16) would write them; the list does
        /// not grow, so idx + 1 must be below Length.
        /// </summary>
        public void SetInt16(int idx, Int16 data)
        {
            Int16 toSaveData = data;
            if (IsLittleEndian != isMachineLittleEndian)
            {
                toSaveData = EndianUtil.SwapInt16(data);
            }

            byte[] bytes = BitConverter.GetBytes(toSaveData);
            // If the range runs past the end, the indexer throws after the earlier bytes have
            // already been overwritten.
            for (int i = 0; i < bytes.Count(); i++)
            {
                byteList[idx + i] = bytes[i];
            }
        }

        /// <summary>
        /// Same as SetInt16 with four bytes, so idx + 3 must be below Length.
        /// </summary>
        public void SetInt32(int idx, Int32 data)
        {
            Int32 toSaveData = data;
            if (IsLittleEndian != isMachineLittleEndian)
            {
                toSaveData = EndianUtil.SwapInt32(data);
            }

            byte[] bytes = BitConverter.GetBytes(toSaveData);
            for (int i = 0; i < bytes.Count(); i++)
            {
                byteList[idx + i] = bytes[i];
            }
        }

        public void SetInt64(int idx, Int64 data)
        {
            Int64 toSaveData = data;
            if (IsLittleEndian != isMachineLittleEndian)
            {
                toSaveData = EndianUtil.SwapInt64(data);
            }

            byte[] bytes = BitConverter.GetBytes(toSaveData);
            for (int i = 0; i < bytes.Count(); i++)
            {
                byteList[idx + i] = bytes[i];
            }
        }

        /// <summary>
        /// Copies length bytes from source at sourceoffset over this builder at offset. The call is
        /// skipped, without error, when source is null or either range overruns its array; Length
        /// never grows.
        /// </summary>
        public void SetBytes(byte[] source, int sourceoffset, int length, int offset)
        {
            if (source == null)
            {
                return;
            }

            if (source.Length < sourceoffset + length)
            {
                return;
            }

            if (this.Length < offset + length)
            {
                return;
            }

            for (int i = 0; i < length; i++)
            {
                byteList[offset + i] = source[sourceoffset + i];
            }
        }
    }
}
