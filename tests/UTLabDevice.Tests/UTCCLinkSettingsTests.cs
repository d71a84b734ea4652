/*
 * Checks that UTCCLink loads and saves Channel through the Channel attribute of the SpecificAtt
 * child, for both XmlElement and XElement. DeviceElements builds the same XML in both forms. Load
 * attaches an element and calls LoadSetting, and Channel reads the parameter back.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using UT.Device;
using Xunit;

namespace UTLabDevice.Tests
{
    public class UTCCLinkSettingsTests
    {
        /// <summary>
        /// string.Format puts the channel text into {0} unchanged, so a non-numeric value such as
        /// abc reaches LoadSetting as written.
        /// </summary>
        private const string DEVICE_XML = "<Device Name=\"CCLink\"><SpecificAtt Channel=\"{0}\" /></Device>";

        /// <summary>
        /// The same device element as an XmlElement and as an XElement
        /// </summary>
        private static object[] DeviceElements(string aChannel)
        {
            string pXml = string.Format(DEVICE_XML, aChannel);
            XmlDocument pDocument = new XmlDocument();
            pDocument.LoadXml(pXml);
            return new object[] { pDocument.DocumentElement, XElement.Parse(pXml) };
        }

        private static UTCCLink Load(object aElement)
        {
            UTCCLink pDevice = (UTCCLink)new UTCCLinkCreater().CreateInstance();
            pDevice.Element = aElement;
            pDevice.LoadSetting();
            return pDevice;
        }

        private static object Channel(UTCCLink aDevice)
        {
            object pValue = null;
            aDevice.GetParameter("Channel", ref pValue);
            return pValue;
        }

        [Fact]
        public void ChannelLoadsFromTheSpecificAttOfEitherElementKind()
        {
            foreach (object pElement in DeviceElements("82"))
                Assert.Equal(82, Channel(Load(pElement)));
        }

        [Fact]
        public void ChangedChannelIsSavedAndLoadedBack()
        {
            foreach (object pElement in DeviceElements("81"))
            {
                UTCCLink pDevice = Load(pElement);
                pDevice.SetParameter("Channel", 84);
                pDevice.SaveSetting();

                // A new device loaded from the same element object reads 84, so SaveSetting must
                // have written into that element in place.
                Assert.Equal(84, Channel(Load(pElement)));
            }
        }

        [Fact]
        public void NonNumericChannelIsLoggedAndTheChannelKept()
        {
            UTCCLink pDevice = (UTCCLink)new UTCCLinkCreater().CreateInstance();
            pDevice.SetParameter("Channel", 83);
            // Only the XmlElement form is used for the bad value.
            pDevice.Element = DeviceElements("abc")[0];
            // Standard error is swapped for a StringWriter so the logged entry can be inspected.
            // The finally restores it even if LoadSetting throws.
            TextWriter pError = Console.Error;
            StringWriter pLog = new StringWriter();
            Console.SetError(pLog);
            try
            {
                pDevice.LoadSetting();
            }
            finally
            {
                Console.SetError(pError);
            }

            // The channel set before loading, 83, must survive. The log must start with the
            // "ERROR: " type prefix and quote the bad text as 'abc'.
            Assert.Equal(83, Channel(pDevice));
            Assert.StartsWith("ERROR: ", pLog.ToString());
            Assert.Contains("'abc'", pLog.ToString());
        }
    }
}
