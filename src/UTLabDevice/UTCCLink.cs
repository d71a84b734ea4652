/*
 * Wraps a native CC-Link library as a device whose only saved setting, the channel number, is read
 * from and written to the tool's SpecificAtt XML element. Initiate opens that channel and keeps
 * the returned path number, then starts a background thread that reads the X and Y bit blocks
 * every 10 ms into two cached word arrays. SendData, ReceiveData, SetBitOn and SetBitOff copy data
 * to and from stack buffers and map the public device-type selector to a native device code and
 * station. ReadBitOnOff answers from the cached arrays and does not touch the network. Initiate
 * must succeed before any I/O call, because the lock object and buffers are created there; Dispose
 * only stops the poller, and the finalizer closes the path.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using UT.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace UT.Device
{
    /// <summary>
    /// CC-Link Communication Class 
    /// Initial CC-link Comminucation and Call A DLL file. "CCLinkForCSharp.dll".
    /// This class base on "UTBaseDevice" class.
    /// Use "SendData", "ReceiveData", "SetBitOn", "SetBitOff" and "ReadBitOnOff" to comminucate with master station.
    /// </summary>

    
    public class UTCCLink : UTBaseDevice
    {
        /* Parameters for PLC Network configuration */
        private const int NETWORKNUMBER = 0;        /* Network Number */
        /// <summary>
        /// Word devices Ww and the LX/LY selectors are addressed to this station number; D, R, X
        /// and Y go to PLCSTATION.
        /// </summary>
        private const int OWNSTATION = 0xFF;        /* Own Station Number */
        private const int PLCSTATION = 0x00;        /* PLC Stattion Number */

        /* Device Code */
        private const int DevD = 13;
        /// <summary>
        /// Native device codes passed as _DevTyp; LX and LY reuse the X and Y codes and differ only
        /// in the station they target.
        /// </summary>
        private const int DevWw = 36;
        private const int DevR = 22;
        private const int DevX = 1;
        private const int DevY = 2;

        /* IO Base/Size/Buffer Definition */
        private const int C_CCLINK_IO_BASE = 0xA00;	    // X0[boad number(0)+station number(1)+Node address(8)+(00H/(FH))+RX bit(2A0H)]
        private const int C_CCLINK_IO_NUMBER = 1488;		// IO Number
        /// <summary>
        /// 93 Int16 words hold 93 × 16 = 1488 bits, one bit per I/O point counted from
        /// C_CCLINK_IO_BASE.
        /// </summary>
        private const int C_CCLINK_IO_BUFFER_SIZE = 93;

        /// <summary>
        /// Resolved through the normal DllImport search, so the native library must sit where the
        /// process can load it.
        /// </summary>
        private const string DLL_PATH = "CCLinkForCSharp.dll";

        /* Device types */
        public const int D = 0;
        public const int R = 1;
        public const int Ww = 2;
        public const int X = 3;
        public const int Y = 4;
        /// <summary>
        /// LX and LY read or write the same X/Y device codes as X and Y, but on OWNSTATION rather
        /// than PLCSTATION.
        /// </summary>
        public const int LX = 5;
        public const int LY = 6;

        /* Variable Memory */
        /* For Thread to Update I/O Signal */
        private int mChannel;
        /// <summary>
        /// Path number written by OpenCClink; each I/O method treats -1 as disconnected and returns
        /// without calling the library.
        /// </summary>
        private int mCCLinkPath;
        /// <summary>
        /// Filled only by the polling thread through ReceiveData; ReadBitOnOff reads it as a
        /// snapshot of the last poll.
        /// </summary>
        private Int16[] mXStatus;
        private Int16[] mYStatus;
        private Thread UpdateBitStatus;
        /// <summary>
        /// Set by Dispose and checked once per polling pass, so the thread ends after finishing its
        /// current pass.
        /// </summary>
        private Boolean bThreadTerminate = false;
        /// <summary>
        /// Serialises native calls between the polling thread and callers on other threads; it is
        /// null until Initiate runs.
        /// </summary>
        private Object CClinkLock;

        /* DLL Fuctions */
        /// <summary>
        /// Open CC-Link
        /// </summary>
        /// <param name="_chan">CC-Link Channel</param>
        /// <param name="_path">Output Path</param>
        /// <returns></returns>
        [DllImport(DLL_PATH, EntryPoint = "OpenCClink", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int16 OpenCClink(Int16 _chan, ref Int32 _path);

        /// <summary>
        /// Called only from the finalizer, with the path obtained in Initiate.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "CloseCClink", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int16 CloseCClink(Int32 _path);

        /// <summary>
        /// _Size points to an Int64 byte count and _Data to the Int16 words; both point into the
        /// caller's stack frame for the length of the call.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "SendData", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int64 SendPLCData(Int32 _Path, Int32 _NetNo, Int32 _StNo, Int32 _DevTyp, Int32 _DevNo,
                                                IntPtr _Size, IntPtr _Data);

        /// <summary>
        /// Same signature as SendPLCData; the library fills the buffer behind _Data.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "ReceiveData", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int64 ReceivePLCData(Int32 _Path, Int32 _NetNo, Int32 _StNo, Int32 _DevTyp, Int32 _DevNo,
                                                    IntPtr _Size, IntPtr _Data);
        /// <summary>
        /// Single-bit write; takes no buffer, only the device code and number.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "SetBitOn", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int64 SetPLCBitOn(Int32 _Path, Int32 _NetNo, Int32 _StNo, Int32 _DevTyp, Int32 _DevNo);
        [DllImport(DLL_PATH, EntryPoint = "SetBitOff", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int64 SetPLCBitOff(Int32 _Path, Int32 _NetNo, Int32 _StNo, Int32 _DevTyp, Int32 _DevNo);

        /// <summary>
        /// Serves both as the XML attribute name and as the key GetParameter and SetParameter match
        /// against.
        /// </summary>
        private readonly string ELEMENT_SPECIFICATT_CHANNEL = "Channel";

        public UTCCLink()
        {
            // Reads the channel from whatever m_Element holds at construction; if nothing is
            // found, mChannel stays 0.
            LoadSetting();
        }


        ~UTCCLink()
        {
            // Gives the polling thread time to finish its current pass after Dispose set the flag,
            // before the path is closed under it.
            Thread.Sleep(100);             // Waiting for Thread Update I/O Buffer

            if (mCCLinkPath == -1)
                return;                             //do nothing, driver of PLC has disconnected

            CloseCClink(mCCLinkPath);
        }

        /// <summary>
        /// Only signals the poller to stop; the native path stays open until the finalizer closes
        /// it.
        /// </summary>
        public override void Dispose()
        {
            bThreadTerminate = true;
            return;
        }
        /// <summary>
        /// Initiate the connection and read/write setting
        /// </summary>
        /// <returns>true return initiate success , false return initiate faild</returns>
        public override bool Initiate()
        {
            Boolean bResult = false;
            Int16 iChannel = Convert.ToInt16(mChannel);
            Int16 iResult = 0;

            // The ref argument gives OpenCClink somewhere to write the new path number.
            mCCLinkPath = 0;

            /* Open the specified channel; the path number is returned in mCCLinkPath. */

            iResult = OpenCClink(iChannel, ref mCCLinkPath);
            // Only result 0 counts as success; on any other result no buffers are allocated and no
            // polling thread starts.
            switch (iResult)
            {
                /* Open completed */
                case 0:
                    bResult = true;
                    break;
                /* Any other result is an error */
                default:
                    return (false);
            }
            // Created before the thread starts, because the thread's first ReceiveData call locks
            // on it immediately.
            CClinkLock = new Object();      //Thread Lock Object
            mXStatus = new Int16[C_CCLINK_IO_BUFFER_SIZE];
            mYStatus = new Int16[C_CCLINK_IO_BUFFER_SIZE];
            UpdateBitStatus = new Thread(ReadBitStatus);
            UpdateBitStatus.Start();
            return bResult;
        }

        /// <summary>
        /// 取得參數內容
        /// </summary>
        /// <param name="aParameter">參數名稱</param>
        /// <param name="aValue">參數輸出內容</param>
        /// <returns>True 取得參數成功 , False 取得參數失敗</returns>
        public override bool GetParameter(string aParameter, ref object aValue)
        {
            if (aParameter == ELEMENT_SPECIFICATT_CHANNEL)
            {
                // Boxes the int, so callers receive an Int32 value.
                aValue = mChannel;
                return true;
            }
            else
                return base.GetParameter(aParameter, ref aValue);
        }
        /// <summary>
        /// 更新儲存參數
        /// </summary>
        /// <param name="aParameter">參數名稱</param>
        /// <param name="aValue">參數內容</param>
        /// <returns>True 更新成功 , False 更新失敗</returns>
        public override bool SetParameter(string aParameter, object aValue)
        {
            if (aParameter == ELEMENT_SPECIFICATT_CHANNEL)
            {
                // Convert.ToInt32 throws on non-numeric input; changing the channel after Initiate
                // does not reopen the connection.
                mChannel = Convert.ToInt32(aValue);
                return true;
            }
            else
                return base.SetParameter(aParameter, aValue);
        }

        public virtual void Clear()
        {
        }

        /// <summary>
        /// Load XML file
        /// </summary>
        public void LoadSetting()
        {
            // 取得工具本身XML
            if (null != m_Element)
            {
                // m_Element may be either XmlElement or XElement; both branches look for the
                // SpecificAtt child, and a missing child passes null, which the loaders reject.
                XmlElement pXmlElement = m_Element as XmlElement;
                if (null != pXmlElement)
                {
                    LoadSpecificAttribute(pXmlElement.SelectSingleNode("SpecificAtt") as XmlElement);
                }
                else
                {
                    XElement pXElement = m_Element as XElement;
                    if (null != pXElement)
                    {
                        LoadSpecificAttribute(pXElement.Element("SpecificAtt"));
                    }
                }
            }
            return;
        }

        /// <summary>
        ///  Save Setting to XML file
        /// </summary>
        public void SaveSetting()
        {


            if (null != m_Element)
            {
                XmlElement pXmlElement = m_Element as XmlElement;
                if (null != pXmlElement)
                {
                    // SelectSingleNode returns null when SpecificAtt is absent, and
                    // UpdateSpecificAttribute then writes nothing.
                    pXmlElement = pXmlElement.SelectSingleNode("SpecificAtt") as XmlElement;
                    UpdateSpecificAttribute(pXmlElement);
                }
                else
                {
                    XElement pXElement = m_Element as XElement;
                    if (null != pXElement)
                    {
                        UpdateSpecificAttribute(pXElement.Element("SpecificAtt"));
                    }
                }
            }
            return;

        }

        /// <summary>
        /// Send buffered data to a specified I/O range.
        /// </summary>
        /// <param name="_Type">Device Code</param>
        /// <param name="_Address">device head number</param>
        /// <param name="_Data">Data</param>
        public unsafe void SendData(int _Type, Int32 _Address, Int16[] _Data)
        {
            if (GetCCLinkStatus() == -1)
                return;                             //do nothing, driver of PLC has disconnected

            // The managed array is copied into a stack buffer so the native call gets a fixed
            // address without pinning the array.
            int iCount = _Data.Length;
            Int16* pData = stackalloc Int16[iCount];
            for (int i = 0; i < iCount; i++)
                pData[i] = _Data[i];

            IntPtr Point_Data = (IntPtr)pData;         //Transfer data to Pointer
            // Two bytes per Int16 word, so a 4-word array sends a count of 8.
            Int64 CountByte = (2 * iCount);             //The count of Byte of data
            Int64* pCountByte = &CountByte;
            IntPtr Point_CountByte = (IntPtr)pCountByte;    //The count of Byte of data to pointer
            lock (CClinkLock)
            {
                // Only D, R and Ww are written; X, Y, LX, LY and unknown selectors fall to the
                // default and send nothing.
                switch (_Type)
                {
                    case D:
                        SendPLCData(mCCLinkPath, NETWORKNUMBER, PLCSTATION, DevD, _Address, Point_CountByte, Point_Data);
                        break;
                    case R:
                        SendPLCData(mCCLinkPath, NETWORKNUMBER, PLCSTATION, DevR, _Address, Point_CountByte, Point_Data);
                        break;
                    case Ww:
                        SendPLCData(mCCLinkPath, NETWORKNUMBER, OWNSTATION, DevWw, _Address, Point_CountByte, Point_Data);
                        break;
                    default:
                        break;
                }
            }
        }
		
        /// <summary>
        /// Recieve data from master station that specified I/O
        /// </summary>
        /// <param name="_Type">Device Code</param>
        /// <param name="_Address">device head number</param>
        /// <param name="_Data">Data</param>
        public unsafe void ReceiveData(int _Type, Int32 _Address, Int16[] _Data)
        {
            if (GetCCLinkStatus() == -1)
                return;                             //do nothing, driver of PLC has disconnected

            int iCount = _Data.Length;
            // The caller's current contents are copied in first, so any word the library does not
            // write keeps its old value after the copy-back.
            Int16* pData = stackalloc Int16[iCount];        //pData is the original data
            for (int i = 0; i < iCount; i++)
                pData[i] = _Data[i];

            IntPtr Point_Data = (IntPtr)pData;          //Transfer data to pointer
            Int64 CountByte = (2 * iCount);             //The count of Byte of data
            Int64* pCountByte = &CountByte;
            IntPtr Point_CountByte = (IntPtr)pCountByte;    //The count of Byte of data to pointer

            lock (CClinkLock)
            {
                // X and Y read from the PLC station; LX and LY read the same device codes from
                // OWNSTATION.
                switch (_Type)
                {
                    case D:
                        {
                            ReceivePLCData(mCCLinkPath, NETWORKNUMBER, PLCSTATION, DevD, _Address, Point_CountByte, Point_Data);
                            break;
                        }
                    case R:
                        {
                            ReceivePLCData(mCCLinkPath, NETWORKNUMBER, PLCSTATION, DevR, _Address, Point_CountByte, Point_Data);
                            break;
                        }
                    case Ww:
                        {
                            ReceivePLCData(mCCLinkPath, NETWORKNUMBER, OWNSTATION, DevWw, _Address, Point_CountByte, Point_Data);
                            break;
                        }
                    case X:
                        {
                            ReceivePLCData(mCCLinkPath, NETWORKNUMBER, PLCSTATION, DevX, _Address, Point_CountByte, Point_Data);
                            break;
                        }
                    case Y:
                        {
                            ReceivePLCData(mCCLinkPath, NETWORKNUMBER, PLCSTATION, DevY, _Address, Point_CountByte, Point_Data);
                            break;
                        }
                    case LX:
                        {
                            ReceivePLCData(mCCLinkPath, NETWORKNUMBER, OWNSTATION, DevX, _Address, Point_CountByte, Point_Data);
                            break;
                        }
                    case LY:
                        {
                            ReceivePLCData(mCCLinkPath, NETWORKNUMBER, OWNSTATION, DevY, _Address, Point_CountByte, Point_Data);
                            break;
                        }
                    default:
                        break;
                }
            }
            // Copy-back runs after the lock is released; for the poller this is where mXStatus and
            // mYStatus are updated.
            for (int i = 0; i < iCount; i++)
                _Data[i] = pData[i];
        }

        /// <summary>
        /// Accepts only the bit selectors X, Y, LX and LY; D, R, Ww or unknown values do nothing.
        /// </summary>
        public void SetBitOn(int _DevTyp, Int32 _DevNo)
        {
            if (GetCCLinkStatus() == -1)
                return;                             //do nothing, driver of PLC has disconnected

            lock (CClinkLock)
            {
                switch (_DevTyp)
                {
                    case X:
                        {
                            SetPLCBitOn(mCCLinkPath, NETWORKNUMBER, PLCSTATION, DevX, _DevNo);
                            break;
                        }
                    case Y:
                        {
                            SetPLCBitOn(mCCLinkPath, NETWORKNUMBER, PLCSTATION, DevY, _DevNo);
                            break;
                        }
                    case LX:
                        {
                            SetPLCBitOn(mCCLinkPath, NETWORKNUMBER, OWNSTATION, DevX, _DevNo);
                            break;
                        }
                    case LY:
                        {
                            SetPLCBitOn(mCCLinkPath, NETWORKNUMBER, OWNSTATION, DevY, _DevNo);
                            break;
                        }
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Mirror of SetBitOn with the same selector-to-station mapping.
        /// </summary>
        public void SetBitOff(int _DevTyp, Int32 _DevNo)
        {
            if (GetCCLinkStatus() == -1)
                return;                             //do nothing, driver of PLC has disconnected

            lock (CClinkLock)
            {
                switch (_DevTyp)
                {
                    case X:
                        {
                            SetPLCBitOff(mCCLinkPath, NETWORKNUMBER, PLCSTATION, DevX, _DevNo);
                            break;
                        }
                    case Y:
                        {
                            SetPLCBitOff(mCCLinkPath, NETWORKNUMBER, PLCSTATION, DevY, _DevNo);
                            break;
                        }
                    case LX:
                        {
                            SetPLCBitOff(mCCLinkPath, NETWORKNUMBER, OWNSTATION, DevX, _DevNo);
                            break;
                        }
                    case LY:
                        {
                            SetPLCBitOff(mCCLinkPath, NETWORKNUMBER, OWNSTATION, DevY, _DevNo);
                            break;
                        }
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// read bit status
        /// </summary>
        /// <param name="_DevTyp">device type</param>
        /// <param name="_DevNo">device number</param>
        /// <returns>return status  1 On, 0 Off</returns>
        public bool ReadBitOnOff(int _DevTyp, Int32 _DevNo)
        {
            // Answers from the cached arrays, so the result can be up to one polling pass old.
            if (GetCCLinkStatus() == -1)
                return false;               //do nothing, driver of PLC has disconnected

            // Example: _DevNo 0xA25 gives iBitNo 37, word 2, bit 5, mask 0x20. Numbers below 0xA00
            // or at 0xA00 + 1488 and above index outside the 93-word arrays and throw
            // IndexOutOfRangeException.
            Int32 iBitNo = _DevNo - C_CCLINK_IO_BASE;
            Int32 iBitIndex = iBitNo % 16;
            Int32 iArrIndex = iBitNo / 16;
            Int32 iMask = 1 << iBitIndex;
            Int32 Ret = 0;
            // LX and LY share the X and Y caches, which the poller fills from the PLC station
            // only; an unknown selector leaves Ret at 0 and returns false.
            switch (_DevTyp)
            {
                case X:
                    {
                        Ret = mXStatus[iArrIndex] & iMask;
                        break;
                    }
                case Y:
                    {
                        Ret = mYStatus[iArrIndex] & iMask;
                        break;
                    }
                case LX:
                    {
                        Ret = mXStatus[iArrIndex] & iMask;
                        break;
                    }
                case LY:
                    {
                        Ret = mYStatus[iArrIndex] & iMask;
                        break;
                    }
                default:
                    break;
            }
            // Shifting the masked bit down leaves 0 or 1, even for bit 15 where the sign-extended
            // Int16 still masks to 0x8000.
            Ret = Ret >> iBitIndex;
            switch (Ret)
            {
                case 1:
                    {
                        return true;
                    }
                case 0:
                    {
                        return false;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the raw path number; callers compare it with -1 to decide whether the driver is
        /// connected.
        /// </summary>
        public int GetCCLinkStatus()
        {
            return mCCLinkPath;
        }

        /// <summary>
        /// Each pass reads 93 words (186 bytes) of X and then Y starting at C_CCLINK_IO_BASE; each
        /// read takes the lock separately, so caller I/O can run between them.
        /// </summary>
        private void ReadBitStatus()
        {
            while (!bThreadTerminate)
            {
                ReceiveData(X, C_CCLINK_IO_BASE, mXStatus);
                ReceiveData(Y, C_CCLINK_IO_BASE, mYStatus);
                Thread.Sleep(10);
            }
        }
        #region "Extensible Tool Attributes"

        /// <summary>
        /// 「拡張子属性」から設定を読み込む。
        /// </summary>
        /// <param name="pXmlElement">ツール固有属性XmlElement</param>
        /// <returns>処理結果</returns>
        protected override bool LoadSpecificAttribute(XmlElement pXmlElement)
        {

            bool bResult = false;

            if (null != pXmlElement)
            {
                try
                {
                    // A missing or non-numeric attribute makes the conversion throw; the error is
                    // logged, false is returned and mChannel keeps its previous value.
                    mChannel = Convert.ToInt32(pXmlElement.GetAttribute(ELEMENT_SPECIFICATT_CHANNEL));

                    bResult = true;
                }
                catch (Exception ex)
                {
                    UtLogHandler.Instance().HandleLog(LOG_TYPE.ERROR, new UtException(ex.GetBaseException().ToString()));
                }
            }

            return bResult;
        }

        /// <summary>
        /// CCLink設定情報を保存する。
        /// </summary>
        /// <param name="pXmlElement">ツール固有属性XmlElement</param>
        /// <returns>処理結果</returns>
        protected override bool UpdateSpecificAttribute(XmlElement pXmlElement)
        {
            bool bResult = false;
            if (null != pXmlElement)
            {
                // Stored as a decimal string, which LoadSpecificAttribute reads back with
                // Convert.ToInt32.
                pXmlElement.SetAttribute(ELEMENT_SPECIFICATT_CHANNEL,
                            mChannel.ToString());
                bResult = true;
            }
            return (bResult);
        }

        protected override bool LoadSpecificAttribute(XElement pXElement)
        {
            bool bResult = false;

            if (null != pXElement)
            {
                try
                {
                    // Attribute returns null when the attribute is absent, so .Value throws; the
                    // catch logs it and leaves mChannel unchanged.
                    mChannel = Convert.ToInt32(pXElement.Attribute(ELEMENT_SPECIFICATT_CHANNEL).Value);

                    bResult = true;
                }
                catch (Exception ex)
                {
                    UtLogHandler.Instance().HandleLog(LOG_TYPE.ERROR, new UtException(ex.GetBaseException().ToString()));
                }
            }

            return (bResult);
        }

        /// <summary>
        /// Builds a detached XmlElement from an XElement through a reader; any failure is swallowed
        /// and yields null, and the reader is closed on every path.
        /// </summary>
        protected XmlElement XtoXml(XElement pXElement)
        {
            if (pXElement == null)
                return null;

            XmlElement root = null;
            XmlReader reader = null;
            try
            {
                reader = pXElement.CreateReader();
                XmlDocument doc = new XmlDocument();
                root = doc.ReadNode(reader) as XmlElement;
            }
            catch { }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            return root;
        }

        protected override bool UpdateSpecificAttribute(XElement pXElement)
        {
            bool bResult = false;
            if (null != pXElement)
            {
                // SetAttributeValue creates the attribute when absent and replaces it otherwise.
                pXElement.SetAttributeValue(ELEMENT_SPECIFICATT_CHANNEL, mChannel.ToString());
                bResult = true;
            }
            return (bResult);
        }

        #endregion


    }

    /// <summary>
    /// Fixed GUID that gives the creator class a stable identifier.
    /// </summary>
    [Guid("76306A34-84D1-4491-A816-E83BEC9F3ECB")]
    public class UTCCLinkCreater : UTDeviceCreatorInterface
    {

        public UTCCLinkCreater()
        {

        }

        public void Dispose()
        {

        }

        ~UTCCLinkCreater()
        {
            Dispose();
        }

        /// <summary>
        /// Returns a new device with its channel loaded but not opened; the caller must still call
        /// Initiate.
        /// </summary>
        public UTBaseDevice CreateInstance()
        {
            return new UTCCLink();
        }
    }
}
