/*
 * Checks that what Codeplug unpacking leaves in items the device did not send matches every unset
 * marker that Main's UpdateCodeplugControls compares against. The markers are pulled from Main's
 * source text by a regex. Hex literals are parsed directly. Named constants are resolved by
 * reflection on Codeplug's assembly. Each marker is then asserted equal to the value of the unsent
 * items and unequal to the values of the items that were sent.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using accycp;
using Xunit;

namespace APS.Tests
{
    /// <summary>
    /// Main (a WPF window) cannot run here, so its marker test in UpdateCodeplugControls is read
    /// from its source and resolved, then applied to what unpacking leaves in the items.
    /// </summary>
    public class MainCodeplugTests
    {
        /// <summary>
        /// CallerFilePath fills in this source file's path at build time, so Main.xaml.cs is found
        /// two folders up, next to the tests folder.
        /// </summary>
        private static decimal[] MainUnsetMarkers([CallerFilePath] string here = "")
        {
            string main = File.ReadAllText(Path.Combine(Path.GetDirectoryName(here), "..", "..", "AccessoryProgrammingSoftware", "src", "Main.xaml.cs"));
            int start = main.IndexOf("public void UpdateCodeplugControls()");
            // The body runs from the method's signature to its first "catch (Exception", which
            // keeps out comparisons in other methods.
            string body = main.Substring(start, main.IndexOf("catch (Exception", start) - start);
            // Captures the right-hand side of each "item.Value.value[0] == X" test. The 0 and 1
            // comparisons are dropped, leaving the markers.
            return Regex.Matches(body, @"item\.Value\.value\[0\] == ([^)\s]+)").Select(m => m.Groups[1].Value)
                .Where(x => x != "0" && x != "1")
                .Select(x => x.StartsWith("0x") ? (decimal)Convert.ToUInt32(x, 16)
                    : Convert.ToDecimal(typeof(Codeplug).Assembly.GetType(x.Substring(0, x.LastIndexOf('.'))).GetField(x.Substring(x.LastIndexOf('.') + 1)).GetRawConstantValue()))
                .ToArray();
        }

        [Fact]
        public void ItemsTheDeviceDidNotSendReadAsUnsetByMainsMarkerTest()
        {
            Codeplug cp = new Codeplug();
            cp.cpItemsCount = new byte[8];
            // Product 2 has four items; the array only needs to reach index 2.
            cp.cpItemsCount[2] = 4;
            for (ushort i = 0; i < 4; i++)
                cp.cpDict["Item" + i + "_2"] = new Element { tag = "Item" + i + "_2", index = i, size = 32, type = "NumericUpDown", product = 2, value = new decimal[] { 5 } };

            // The device sends records for items 0 and 1 only.
            Assert.True(cp.unpackCodeplugData(2, new byte[] { 0, 0, 0, 0, 9, 1, 0, 0, 0, 3 }));

            decimal[] markers = MainUnsetMarkers();
            // The count is pinned, so a marker added to or removed from Main must be reflected
            // here.
            Assert.Equal(5, markers.Length);
            foreach (decimal marker in markers)
            {
                Assert.NotEqual(marker, cp.cpDict["Item0_2"].value[0]);
                Assert.NotEqual(marker, cp.cpDict["Item1_2"].value[0]);
                // Items 2 and 3 got no record, so unpacking must set them to a value equal to each
                // of Main's markers.
                Assert.Equal(marker, cp.cpDict["Item2_2"].value[0]);
                Assert.Equal(marker, cp.cpDict["Item3_2"].value[0]);
            }
        }
    }
}
