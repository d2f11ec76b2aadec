/*
 * Converts between raw codeplug byte buffers and the values held in the Element entries of cpDict,
 * which are keyed by tag. Each unpack method first maps one product's element indexes to tags,
 * then reads big-endian numbers from the buffer into the matching element's value array.
 * packCodeplugData goes the other way and writes only edited elements. The byte helpers swallow
 * exceptions, and the pack and unpack methods return false or null on any failure, so cpDict and
 * cpItemsCount must be filled before unpacking.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Resources;

namespace accycp
{
    public class Codeplug
    {
        /// <summary>
        /// Stored as the value of 32-bit elements whose index lies past the last record read by
        /// unpackCodeplugData.
        /// </summary>
        public const uint CODEPLUG_UNSET_VALUE = 0xDEADDEAD;
        public Dictionary<string, Element> cpDict = new Dictionary<string, Element>();       // dictionary of codeplug items

        /// <summary>
        /// Indexed by product ID, this gives how many element indexes that product has, which sets
        /// the size of the tag lookup in unpackCodeplugData.
        /// </summary>
        public byte[] cpItemsCount;

        /// <summary>
        /// Reads fixed 5-byte records, each an index byte followed by a big-endian 32-bit value.
        /// Only elements of size 32 are set, and others keep their values. An index with no tag, or
        /// a product ID beyond cpItemsCount, throws and makes the method return false.
        /// </summary>
        public bool unpackCodeplugData(byte prodID, byte[] cpData)
        {
            try {
                byte id = 0;
                decimal value;
                int pos = 0;

                // For example, 10 bytes hold two records, while 12 bytes are rejected.
                if ((cpData.Length % 5) != 0) {  // 5 byte for each codeplug
                    return false;
                }

                Element el;
                string[] tagByIndex = new string[cpItemsCount[prodID]];

                foreach (KeyValuePair<string, Element> keyValue in cpDict) {
                    el = keyValue.Value;
                    if (el.product == prodID) {
                        tagByIndex[el.index] = el.tag.Trim();
                    }
                }

                for (pos = 0; pos < cpData.Length; pos += 5) {
                    id = cpData[pos];
                    value = (decimal)readUInt32(cpData, pos + 1);
                    if (cpDict.TryGetValue(tagByIndex[id], out el)) {
                        if (el.size == 32) {
                            el.value = new decimal[1];
                            el.value[0] = value;
                        }
                    }
                }
                // After the loop, id holds the last record's index, so every 32-bit element with a
                // higher index is marked unset. With an empty buffer, id stays 0 and marking
                // starts at index 1.
                for (pos = id + 1; pos < tagByIndex.Length; pos++) {
                    if (cpDict.TryGetValue(tagByIndex[pos], out el)) {
                        if (el.size == 32) {
                            el.value = new decimal[1];
                            el.value[0] = CODEPLUG_UNSET_VALUE;
                        }
                    }
                }
                return (true);
            } catch (Exception) { }
            return (false);
        }

        /// <summary>
        /// Reads one variable-length record: a 2-byte index, a 2-byte payload length in bytes, then
        /// the payload from offset 4.
        /// </summary>
        public bool unpackCodeplugData_Ver1(byte prodID, byte[] cpData)
        {
            try {
                ushort index;
                ushort length;
                ushort k;

                Element el;
                Dictionary<int, string> dictIndex = new Dictionary<int, string>();
                foreach (KeyValuePair<string, Element> keyValue in cpDict) {
                    el = keyValue.Value;
                    if (el.product == prodID) {
                        dictIndex.Add(el.index, el.tag.Trim());
                    }
                }

                index = readUInt16(cpData, 0);
                length = readUInt16(cpData, 2);

                if (cpDict.TryGetValue(dictIndex[index], out el)) {
                    if (el.type == "TextBox") {
                        // Element size is in bits, so the item count is the length divided by
                        // bytes per item. For example, size 16 and length 6 give three 2-byte
                        // values.
                        int size = el.size / 8;
                        el.value = new decimal[length / size];
                        for (k = 0; k < length / size; k++) {
                            if (size == 1) {
                                el.value[k] = (decimal)readByte(cpData, k + 4);
                            } else if (size == 2) {
                                el.value[k] = (decimal)readUInt16(cpData, (k * size) + 4);
                            } else if (size == 4) {
                                el.value[k] = (decimal)readUInt32(cpData, (k * size) + 4);
                            }
                        }
                    } else {
                        // Non-TextBox elements take one 32-bit value and reuse their existing
                        // value array.
                        el.value[0] = (decimal)readUInt32(cpData, 4);
                    }
                }
                return (true);
            } catch (Exception) { }
            return (false);
        }

        /// <summary>
        /// Writes each edited element of the product as a 5-byte record in dictionary order, then
        /// shrinks cpData to the bytes used. The caller's array must be big enough for all records,
        /// or null is returned. Because cpData is passed by ref, the caller's variable then refers
        /// to the resized array, which is also returned.
        /// </summary>
        public byte[] packCodeplugData(byte prodID, ref byte[] cpData)
        {
            try {
                Element el;
                int pos = 0;
                
                foreach (KeyValuePair<string, Element> keyValue in cpDict) {
                    el = keyValue.Value;
                    if ((el.edit == true) && (el.product == prodID)) {
                        cpData[pos] = (byte)el.index;
                        // Only the first value is written. The decimal-to-uint cast drops any
                        // fraction, and an out-of-range value throws, which gives null.
                        writeUInt32(cpData, pos + 1, (uint)el.value[0]);
                        pos += 5;
                    }
                }
                Array.Resize(ref cpData, pos);
                return (cpData);
            } catch (Exception) { }
            return (null);
        }

        /// <summary>
        /// Out-of-range offsets read as 0 instead of throwing, so a short buffer yields zeros.
        /// </summary>
        public byte readByte(byte[] byteArr, int offset)
        {
            try {
                return (byteArr[offset]);
            } catch (Exception) { }
            return (0);
        }

        public void writeByte(byte[] byteArr, int offset, byte value)
        {
            try {
                byteArr[offset] = value;
            } catch (Exception) { }
        }

        // ------------------------------------------------------------------------ //
        // Functions for Big endian.
        // ------------------------------------------------------------------------ //
        public UInt16 readUInt16(byte[] byteArr, int offset)
        {
            try {
                // The most significant byte comes first, so bytes 0x12 and 0x34 give 0x1234.
                return (UInt16)((byteArr[offset] << 8) |
                                 byteArr[offset + 1]);
            } catch (Exception) { }
            return (0);
        }

        public void writeUInt16(byte[] byteArr, int offset, UInt16 value)
        {
            try {
                byteArr[offset] = (byte)(value >> 8);
                byteArr[offset + 1] = (byte)(value & 0x00FF);
            } catch (Exception) { }
        }

        /// <summary>
        /// For example, bytes 0x12 0x34 0x56 0x78 give 0x12345678. If any of the four bytes lies
        /// past the end, the whole result is 0.
        /// </summary>
        public UInt32 readUInt32(byte[] byteArr, int offset)
        {
            try {
                return (((UInt32)byteArr[offset] << 24) |
                                 ((UInt32)byteArr[offset + 1] << 16) |
                                 ((UInt32)byteArr[offset + 2] << 8) |
                                   byteArr[offset + 3]);
            } catch (Exception) { }
            return (0);
        }

        /// <summary>
        /// Inverse of readUInt32. A write that runs past the end stores the bytes that fit and
        /// drops the rest.
        /// </summary>
        public void writeUInt32(byte[] byteArr, int offset, UInt32 value)
        {
            try {
                byteArr[offset] = (byte)(value >> 24);
                byteArr[offset + 1] = (byte)((value >> 16) & 0x000000FF);
                byteArr[offset + 2] = (byte)((value >> 8) & 0x000000FF);
                byteArr[offset + 3] = (byte)(value & 0x000000FF);
            } catch (Exception) { }
        }
    }
}
