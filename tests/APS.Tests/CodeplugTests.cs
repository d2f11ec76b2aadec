/*
 * Tests how Codeplug packs and unpacks item values for one product. A helper builds a Codeplug by
 * hand: it sets the item count for the product, and it adds Elements keyed "tag_product" with an
 * index, a bit size and a control type. Packed data is read as 5-byte records, an index byte then
 * a big-endian 32-bit value. Only edited items are packed. Unpacking marks items missing from the
 * data with CODEPLUG_UNSET_VALUE.
 */
using accycp;
using Xunit;

namespace APS.Tests
{
    public class CodeplugTests
    {
        /// <summary>
        /// cpItemsCount is sized 256 so any byte product id can index it; each item gets a single
        /// zero value ready to edit.
        /// </summary>
        private static Codeplug MakeCodeplug(byte product, params (string tag, ushort index, ushort size, string type)[] items)
        {
            Codeplug cp = new Codeplug();
            cp.cpItemsCount = new byte[256];
            cp.cpItemsCount[product] = (byte)items.Length;
            foreach (var it in items) {
                cp.cpDict[it.tag + "_" + product] = new Element {
                    tag = it.tag + "_" + product, index = it.index, size = it.size, type = it.type,
                    product = product, value = new decimal[] { 0 }
                };
            }
            return cp;
        }

        [Fact]
        public void PackThenUnpackGivesEditedValuesBackAndMarksLaterItemsUnset()
        {
            // Three items on indexes 0 to 2; Gain is never marked edited.
            Codeplug cp = MakeCodeplug(3, ("Volume", 0, 32, "NumericUpDown"), ("Tone", 1, 32, "ComboBox"), ("Gain", 2, 32, "NumericUpDown"));
            cp.cpDict["Volume_3"].value[0] = 7; cp.cpDict["Volume_3"].edit = true;
            cp.cpDict["Tone_3"].value[0] = 0x12345678; cp.cpDict["Tone_3"].edit = true;
            cp.cpDict["Gain_3"].value[0] = 99;

            byte[] data = new byte[64];
            // The result is compared with the expected records; the data buffer passed by ref
            // plays no part in the assertion.
            byte[] packed = cp.packCodeplugData(3, ref data);
            // Two 5-byte records: Volume as index 0 with value 7, and Tone as index 1 with value
            // 0x12345678 big-endian. Gain is left out because it was not edited.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 7, 1, 0x12, 0x34, 0x56, 0x78 }, packed);

            // Clears every value so the check below sees only what unpacking writes.
            foreach (Element el in cp.cpDict.Values) el.value[0] = 0;
            Assert.True(cp.unpackCodeplugData(3, packed));
            Assert.Equal(7m, cp.cpDict["Volume_3"].value[0]);
            Assert.Equal((decimal)0x12345678, cp.cpDict["Tone_3"].value[0]);
            // Gain had no record in the packed data, so unpacking sets it to the unset marker, not
            // back to 99.
            Assert.Equal((decimal)Codeplug.CODEPLUG_UNSET_VALUE, cp.cpDict["Gain_3"].value[0]);
        }

        [Fact]
        public void UnpackVer1FillsTextBoxValuesFromIndexedBlock()
        {
            Codeplug cp = MakeCodeplug(5, ("Name", 0, 32, "ComboBox"), ("Freqs", 1, 16, "TextBox"));
            // Read as: index 1 in two bytes, a byte count of 6, then three big-endian 16-bit
            // values.
            byte[] block = { 0x00, 0x01, 0x00, 0x06, 0x12, 0x34, 0xAB, 0xCD, 0x00, 0x02 };
            Assert.True(cp.unpackCodeplugData_Ver1(5, block));
            // The TextBox item gets one decimal per 16-bit word; its size of 16 matches the word
            // width.
            Assert.Equal(new decimal[] { 0x1234, 0xABCD, 2 }, cp.cpDict["Freqs_5"].value);
        }

        [Fact]
        public void DataNotAMultipleOfFiveIsRefused()
        {
            Codeplug cp = MakeCodeplug(1, ("Volume", 0, 32, "NumericUpDown"));
            // Six bytes is one full record plus a stray byte, so the whole buffer is refused.
            Assert.False(cp.unpackCodeplugData(1, new byte[] { 0, 0, 0, 0, 1, 9 }));
        }
    }
}
