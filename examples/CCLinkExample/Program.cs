using System;
using System.Threading;
using System.Xml;
using UT.Device;

namespace CCLinkExample
{
    /// <summary>
    /// Does the host's part: makes the CC-Link device from its XML file, opens the board channel,
    /// sends the words given to D0 and reads them back, then turns Y A00 on and off.
    /// Usage: CCLinkExample DEVICE.xml [WORD ...]
    /// </summary>
    public class Program
    {
        private const int C_POLL_WAIT = 100;        // Waiting for the thread to update the I/O buffer

        public static int Main(string[] aArgs)
        {
            if (aArgs.Length < 1)
            {
                Console.Error.WriteLine("Usage: CCLinkExample DEVICE.xml [WORD ...]");
                return 2;
            }

            XmlDocument pDocument = new XmlDocument();
            pDocument.Load(aArgs[0]);

            UTDeviceCreatorInterface pCreater = new UTCCLinkCreater();
            UTCCLink pDevice = (UTCCLink)pCreater.CreateInstance();
            pDevice.Element = pDocument.DocumentElement;
            pDevice.LoadSetting();

            object pChannel = null;
            pDevice.GetParameter("Channel", ref pChannel);
            Console.WriteLine("Channel: {0}", pChannel);

            // A channel that does not open ends the run with 1 before any data is sent; a usage
            // error gives 2.
            if (!pDevice.Initiate())
            {
                Console.Error.WriteLine("Channel {0} could not be opened", pChannel);
                return 1;
            }

            // Each word after the XML path goes to D0 onward; with no words the arrays are empty
            // and zero words are sent and read.
            Int16[] pWords = new Int16[aArgs.Length - 1];
            for (int i = 0; i < pWords.Length; i++)
                pWords[i] = Convert.ToInt16(aArgs[i + 1]);
            pDevice.SendData(UTCCLink.D, 0, pWords);

            Int16[] pRead = new Int16[pWords.Length];
            pDevice.ReceiveData(UTCCLink.D, 0, pRead);
            Console.WriteLine("D0: {0}", string.Join(" ", pRead));

            pDevice.SetBitOn(UTCCLink.Y, 0xA00);
            // The bit shows only after the polling thread updates the I/O buffer, so reading at
            // once could give the old state.
            Thread.Sleep(C_POLL_WAIT);
            Console.WriteLine("Y A00 after SetBitOn: {0}", pDevice.ReadBitOnOff(UTCCLink.Y, 0xA00) ? "on" : "off");

            pDevice.SetBitOff(UTCCLink.Y, 0xA00);
            Thread.Sleep(C_POLL_WAIT);
            Console.WriteLine("Y A00 after SetBitOff: {0}", pDevice.ReadBitOnOff(UTCCLink.Y, 0xA00) ? "on" : "off");

            // The device is disposed before the creator that made it.
            pDevice.Dispose();
            pCreater.Dispose();
            return 0;
        }
    }
}
