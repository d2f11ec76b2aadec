/*
 * Checks the program's shipped data and build output. Files are located in the program's bin
 * folder for the test's own configuration and framework. The encrypted .lmx files are decrypted
 * with a key derived as the program derives it. The spreadsheet XML is parsed into worksheets of
 * rows keyed by column number. The config file's product rows and the resource file's per-product
 * item rows are then checked against the rules the program's loaders depend on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Accessory.Programming.Software;
using Xunit;

namespace APS.Tests
{
    /// <summary>
    /// The program's shipped data files (config\config.lmx, config\resource.lmx) and the files its start
    /// checks beside the exe. Main is a WPF window, so the files are decrypted through LmxFile.Decrypt,
    /// the part of Main.Decrypt that runs without one.
    /// </summary>
    public class ProgramDataTests
    {
        /// <summary>
        /// The five control types the resource file may use; the resource test requires every one
        /// of them to appear.
        /// </summary>
        private static readonly string[] ControlTypes = { "ComboBox", "NumericUpDown", "HexNumericUpDown", "CheckBox", "TextBox" };

        /// <summary>The key as Main.xaml.cs derives it for every .lmx file.</summary>
        private static SymmetricAlgorithm CodeKey()
        {
            // RijndaelManaged defaults to a 128-bit block and a 256-bit key, so 16 IV bytes and 32
            // key bytes are drawn below.
            RijndaelManaged rijAlg = new RijndaelManaged();
            byte[] _key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER");
            byte[] _salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(_key, _salt);
            // PasswordDeriveBytes hands out one continuing byte stream, so the IV must be drawn
            // before the key; swapping them gives a different key and IV.
            rijAlg.IV = pdb.GetBytes(rijAlg.BlockSize / 8);
            rijAlg.Key = pdb.GetBytes(rijAlg.KeySize / 8);
            return rijAlg;
        }

        /// <summary>The program's build output: 003's bin folder for this configuration and framework.</summary>
        private static string ProgramOutput([CallerFilePath] string thisFile = "")
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test's output folder until a folder holding the program's project
            // folder appears.
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "AccessoryProgrammingSoftware")))
                dir = dir.Parent;
            // Falls back to two folders above this source file when the walk finds nothing.
            string root = dir != null ? dir.FullName : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile), "..", ".."));
            string configuration = typeof(ProgramDataTests).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration;
            // The test output folder's own name is taken as the framework folder, so the program
            // must build to the same framework name.
            string framework = new DirectoryInfo(AppContext.BaseDirectory).Name;
            return Path.Combine(root, "AccessoryProgrammingSoftware", "bin", configuration, framework);
        }

        /// <summary>An AppConstants path (Windows form) in the program's output.</summary>
        private static string Shipped(string appConstantsPath)
        {
            // Drops the install-directory prefix and turns backslashes into slashes, so the
            // install-dir + "\config\config.lmx" becomes config/config.lmx under the output
            // folder.
            string relative = appConstantsPath.Substring(AppConstants.DEFAULT_INSTALL_DIR.Length).Replace('\\', '/').TrimStart('/');
            return Path.Combine(ProgramOutput(), relative);
        }

        private static XmlDocument Decrypted(string path)
        {
            string raw = File.ReadAllText(path);
            // The raw file must hold encrypted data and no readable worksheet, so a plaintext file
            // is rejected.
            Assert.Contains("EncryptedData", raw);
            Assert.DoesNotContain("Worksheet", raw);
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.Load(path);
            // Decrypt replaces the encrypted parts inside the document itself, which is then
            // returned.
            LmxFile.Decrypt(doc, CodeKey());
            return doc;
        }

        /// <summary>
        /// Worksheets by ss:Name, each a list of rows (header row skipped) mapping column number to cell
        /// text; columns count from 1 and ss:Index overrides, as the loaders in Main.xaml.cs read them.
        /// </summary>
        private static Dictionary<string, List<Dictionary<int, string>>> Sheets(XmlDocument doc)
        {
            const string ss = "urn:schemas-microsoft-com:office:spreadsheet";
            var sheets = new Dictionary<string, List<Dictionary<int, string>>>();
            foreach (XmlElement sheet in doc.GetElementsByTagName("Worksheet", ss))
            {
                var rows = new List<Dictionary<int, string>>();
                // Skip(1) drops each sheet's header row.
                foreach (XmlElement row in sheet.GetElementsByTagName("Row", ss).Cast<XmlElement>().Skip(1))
                {
                    var cells = new Dictionary<int, string>();
                    int column = 0;
                    foreach (XmlElement cell in row.GetElementsByTagName("Cell", ss))
                    {
                        string index = cell.GetAttribute("Index", ss);
                        // ss:Index sets the column outright and later cells count on from it:
                        // cells A, then B with Index 4, then C, land in columns 1, 4 and 5.
                        column = index != "" ? int.Parse(index) : column + 1;
                        cells[column] = cell.InnerText;
                    }
                    rows.Add(cells);
                }
                // Add throws if two sheets share a name.
                sheets.Add(sheet.GetAttribute("Name", ss), rows);
            }
            return sheets;
        }

        /// <summary>config.lmx: MAX_PRODUCTS, then products (ID -> row) as LoadConfig reads them.</summary>
        private static (int max, Dictionary<int, Dictionary<int, string>> products) Config()
        {
            var rows = Sheets(Decrypted(Shipped(AppConstants.DEFAULT_CONFIG_FILE)))["Products"];
            // The first data row holds the label MAX_PRODUCTS in column 1 and its value in column
            // 2.
            Assert.Equal("MAX_PRODUCTS", rows[0][1]);
            int max = int.Parse(rows[0][2]);
            // The remaining rows are keyed by the product id in column 2; ToDictionary throws on a
            // repeated id.
            return (max, rows.Skip(1).ToDictionary(r => (int)byte.Parse(r[2]), r => r));
        }

        [Fact]
        public void ConfigFileDecryptsWithTheCodesKeyToProductRowsBelowMaxProducts()
        {
            var (max, products) = Config();
            Assert.True(products.Count >= 2);
            foreach (var (id, row) in products)
            {
                Assert.InRange(id, 0, max - 1);
                // Every product row must fill exactly columns 1 to 21.
                Assert.Equal(Enumerable.Range(1, 21), row.Keys.OrderBy(k => k));
                // the split fields LoadConfig indexes without checking their length
                Assert.True(row[5] == "N" || row[5].Split(';').Length == 4, row[5]);
                Assert.True(row[6] == "N" || row[6].Split(';').Length == 3, row[6]);
                Assert.True(row[7] == "N" || row[7].Split(';').Length == 2, row[7]);
                // Each ';'-separated USB entry must have the VID, PID and REV form in upper-case
                // hex.
                Assert.All(row[4].Split(';'), usb => Assert.Matches("^VID_[0-9A-F]{4}&PID_[0-9A-F]{4}&REV_[0-9A-F]+$", usb));
                // Components are "name:number" pairs; the resource test matches item rows against
                // their names.
                Assert.All(row[19].Split(';'), comp => Assert.Matches("^[^:]+:[0-9]+$", comp));
                // These parses throw, and so fail the test, if the fields are not a valid short
                // and byte.
                short.Parse(row[11]);
                byte.Parse(row[21]);
            }
        }

        [Fact]
        public void ResourceFileHoldsUniqueTagsAndIndexesPerProductForEveryControlType()
        {
            var (_, products) = Config();
            var keys = new HashSet<string>();
            var types = new HashSet<string>();
            var sheets = Sheets(Decrypted(Shipped(AppConstants.DEFAULT_RESOURCE_FILE)));
            Assert.True(sheets.Count >= 2);
            foreach (var (name, rows) in sheets)
            {
                // The sheet name's part before '=' is the product id, which must be one of the
                // config's products.
                int product = ushort.Parse(name.Split('=')[0]);
                Assert.True(products.ContainsKey(product), name);
                var components = products[product][19].Split(';').Select(c => c.Split(':')[0]).ToList();
                // Only rows with a tag in column 2 count as items.
                var items = rows.Where(r => r.ContainsKey(2)).ToList();
                var indexes = new HashSet<int>();
                foreach (var row in items)
                {
                    // cpDict.Add throws on a repeated key; unpacking needs unique indexes below the item count + 2
                    Assert.True(keys.Add(row[2].Trim() + "_" + product), row[2]);
                    int index = ushort.Parse(row[1]);
                    Assert.True(indexes.Add(index), row[2]);
                    // Indexes run from 0 up to the item count + 1, so a sheet of 10 items allows
                    // indexes 0 to 11.
                    Assert.InRange(index, 0, items.Count + 1);
                    Assert.Contains(row[3], ControlTypes);
                    // Column 14 must name one of this product's components from config column 19.
                    Assert.Contains(row[14], components);
                    types.Add(row[3]);
                }
            }
            // Every control type must be used by some item, and no other type may appear.
            Assert.Equal(ControlTypes.OrderBy(t => t), types.OrderBy(t => t));
        }

        [Fact]
        public void BuildOutputHoldsTheFilesTheStartChecks()
        {
            // Each named file must sit in the program's build output folder.
            foreach (string file in new[] { "FZapIICommonLibrary.dll", "MainProcessor.dll", "ICSharpCode.SharpZipLib.dll", "SCPW32.dll" })
                Assert.True(File.Exists(Path.Combine(ProgramOutput(), file)), file);
        }
    }
}
