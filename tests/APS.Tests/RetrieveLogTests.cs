using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Accessory.Programming.Software;
using AccessoryStandIn;
using accyUtils;
using Xunit;

namespace APS.Tests
{
    public class RetrieveLogTests
    {
        [Fact]
        public void LogServedByTheAccessoryIsSavedAsXml()
        {
            byte[] served = new byte[300];
            new Random(12).NextBytes(served);
            // A GUID in the name keeps parallel runs from sharing a file.
            string file = Path.Combine(Path.GetTempPath(), "aps-log-" + Guid.NewGuid().ToString("N") + ".xml");
            using (SerialPair pair = new SerialPair())
            using (StandInAccessory accessory = new StandInAccessory(pair.PortB))
            {
                accessory.Log = served;
                DeviceNode device = new DeviceNode { Text = "Accessory 1", PortName = pair.PortA };
                byte[] log = new LogRetriever().ReadLog(device, served.Length, true, 10000);
                // Reading the log leaves the accessory in this mode.
                Assert.Equal("TEST_OEM_MODE", accessory.Mode);
                Assert.True(device.IsLogFinished);
                LogRetriever.SaveLog(file, new Dictionary<DeviceNode, byte[]> { { device, log } });
            }
            // The file is read after the serial pair is closed, so the check depends only on the
            // saved XML.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                XmlElement saved = (XmlElement)doc.SelectSingleNode("/DeviceLog/Device");
                Assert.Equal("Accessory 1", saved.GetAttribute("Name"));
                // The saved text is the served bytes in the same hex form AccyUtils produces.
                Assert.Equal(AccyUtils.ByteArrayToHexString(served), saved.InnerText);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void DeviceThatNeverAnswersEndsInError1014()
        {
            using (SerialPair pair = new SerialPair())
            {
                DeviceNode device = new DeviceNode { PortName = pair.PortA };
                // Only PortA is in use, so nothing answers and ReadLog gives up after its 1 s
                // limit.
                Assert.Null(new LogRetriever().ReadLog(device, 64, false, 1000));
                Assert.Equal((int)Errors.UNABLE_TO_RETRIEVE_LOG, device.ErrorNumber);
                // A failed read leaves the node unfinished.
                Assert.False(device.IsLogFinished);
            }
        }
    }
}
