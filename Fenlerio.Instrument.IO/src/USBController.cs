/*
 * Drives one USB instrument through LibUsbDotNet bulk transfers, accepting only devices whose
 * vendor and product IDs match the constants below. Open turns a path of the form "USB:<symbolic
 * name>" into an open device with a writer on endpoint 2 and a reader on endpoint 1; Write and
 * Read then exchange length-prefixed, linefeed-terminated packets over them. m_Device, m_Out and
 * m_Inp are set together by Open and cleared together by Close, and IsOpen gates both transfers.
 * Enumerate scans for matching devices and lists each one that an Instrument can open.
 */
using Fenlerio.Instrument;
using System.Windows.Forms;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System;
using System.Collections.Generic;

namespace Fenlerio.Instrument.IO
{
    public class USBController : IController
    {
        /// <summary>
        /// Ends every outgoing packet, and an incoming copy stops when it meets this byte.
        /// </summary>
        private const byte   LINEFEED           = 10;
		const string        STR_NAME            = "USB";
        const string        STR_ID              = "USB";
        const int           VENDOR_ID           = 0x1A45;
        const int           DEVICE_ID           = 0x8001;
        const int           DEFAULT_TIMEOUT     = 1000;
        /// <summary>
        /// Sizes both the Read buffer and the reader endpoint, so a reply must fit in 64 bytes,
        /// length byte included.
        /// </summary>
        const int           DEFAULT_BUFFER_SIZE = 64;
        
        int                  m_Timeout, m_Retries;
        string               m_Path;
        
        UsbDevice            m_Device;
        UsbEndpointWriter    m_Out;
        UsbEndpointReader    m_Inp;

		public USBController()
		{
            m_Device = null;
            m_Out = null;
            m_Inp = null;
            Timeout = DEFAULT_TIMEOUT;
            Path = String.Empty;
		}

        /// <summary>
        /// Any LibUsbDotNet error other than None collapses to the caller's fallback, so Write
        /// reports IoWriteError and Read reports IoReadError whatever the underlying code was.
        /// </summary>
        protected IoResultEnum MapErrorCodeToIoResult(ErrorCode err, IoResultEnum fallback)
        {
            IoResultEnum        ret = IoResultEnum.IoSuccess;
            
            switch(err)
            {
                case ErrorCode.None:
                    ret = IoResultEnum.IoSuccess;
                    break;
                default:
                    ret = fallback;
                    break;
            }

            return ret;
        }

		//------------------------------------------------------------
		// Implementing IController
		//------------------------------------------------------------
		public int   Timeout
		{
			get
			{
				return m_Timeout;
			}
			set
			{
				m_Timeout = value;
			}
		}

		// Human-readable controller name
		public string ControllerName
		{
			get { return STR_NAME; }
		}
		/// <summary>
		/// The static copies give the same name and ID without needing an instance.
		/// </summary>
		public static string StaticControllerName
		{
			get { return STR_NAME; }
		}

		public string ControllerID
		{
			get { return STR_ID; }
		}

		public static string StaticControllerID
		{
			get { return STR_ID; }
		}

		// Open() will only succeed if the controller's parameter makes sense
        public bool IsOpen
        {
            // A device that exists but was closed underneath still reports false here, through
            // m_Device.IsOpen.
            get
            {
                if (m_Device == null) return false;
                return m_Device.IsOpen;
            }
        }

        public string Path
        {
            get { return m_Path; }
            protected set { m_Path = value; }
        }

        /// <summary>
        /// Only live devices with the matching IDs are tried, and a device appears in the result
        /// only if the open succeeds.
        /// </summary>
        public IInstrInfo[] Enumerate()
        {
            System.Collections.Generic.List<IInstrInfo> retval = new System.Collections.Generic.List<IInstrInfo>();
            // One Instrument is reused for every candidate; it is closed right after its InstrDesc
            // is built, so the next device can be opened.
            Instrument dummy = new Instrument();
            string path;

            // Scan all USB devices
            foreach (UsbRegistry d in UsbDevice.AllLibUsbDevices)
            {
                if (d.IsAlive)
                {      
                    if ((d.Vid == VENDOR_ID) && (d.Pid == DEVICE_ID))
                    {
                        path = string.Format("{0}:{1}", ControllerID, d.SymbolicName);

                        if (dummy.Open<USBController>(path))
                        {
                            retval.Add(new InstrDesc(dummy));

                            dummy.Close();
                        }
                    }
                }
            }

            return retval.ToArray();
        }
		
		// General commands
		public IoResultEnum   Write(byte[] tx)
        {
            // tx.Length is read before the try, so a null tx throws to the caller rather than
            // returning IoUnhandledException.
            byte[]              newtx = new byte[tx.Length + 2];
            int                 byteswritten = 0;
            IoResultEnum        ret = IoResultEnum.IoSuccess;
            ErrorCode           err;

            if (IsOpen == false)
                return IoResultEnum.IoClosed;

            tx.CopyTo(newtx, 1);
            // The length byte counts the payload plus the linefeed: a 3-byte tx gives [4, a, b, c,
            // 10]. The cast keeps only the low 8 bits, so the count holds only for payloads up to
            // 254 bytes.
            newtx[0] = (byte)(newtx.Length - 1);
            newtx[newtx.Length - 1] = LINEFEED;

            try
            {
                byteswritten = newtx.Length;
                // Timeout is passed through as the transfer timeout in milliseconds.
                err = m_Out.Write(newtx, Timeout, out byteswritten);
                ret = MapErrorCodeToIoResult(err, IoResultEnum.IoWriteError);
            }
            catch (Exception)
            {
                ret = IoResultEnum.IoUnhandledException;
            }

            return ret;
        }

        /// <summary>
        /// The reply uses the same framing as Write: byte 0 holds the length, and the copy stops at
        /// a zero byte, a linefeed, or after that many bytes less the linefeed.
        /// </summary>
        public IoResultEnum Read(out byte[] rx)
        {
            int                 bufferSize = DEFAULT_BUFFER_SIZE;
            byte[]              rawrx = new byte[bufferSize];
            ErrorCode           err;
            IoResultEnum        ret = IoResultEnum.IoSuccess;

            rx = null;

            if (IsOpen == false)
                return IoResultEnum.IoClosed;

            try
            {
                bufferSize = rawrx.Length;
                err = m_Inp.Read(rawrx, Timeout, out bufferSize);
                ret = MapErrorCodeToIoResult(err, IoResultEnum.IoReadError);

                if (ret == IoResultEnum.IoSuccess)
                {
                    int             i = 1;
                    // For a reply [4, 'a', 'b', 'c', 10], size is 4 and rx gets the 3 bytes "abc".
                    // A length byte of zero makes the array size negative, which throws and comes
                    // back as IoUnhandledException.
                    int             size = rawrx[0];
                    
                    rx = new byte[size - 1];

                    for (int z = 0; z < (size - 1); z++)
                    {
                        byte r = rawrx[i];

                        // An early zero or linefeed ends the copy, leaving the rest of rx as
                        // zeros.
                        if ((r == 0) || (r == LINEFEED))
                            break;

                        rx[z] = r;

                        i++;
                    }
                }
            }
            catch (Exception)
            {
                ret = IoResultEnum.IoUnhandledException;
            }

            return ret;
        }
		
		public bool   Open(string Path)
		{
            string              devpath = string.Empty;
            string              header = string.Format("{0}:", ControllerID);
            
            // Releasing any earlier handles first means a failed Open leaves the controller
            // closed, never still holding the old device.
            Close();

            // Only the "USB" prefix is checked here, the same test IsPathMine uses.
            if (Path.StartsWith(ControllerID) == false)
                return false;

            // Removes the "USB:" header to leave the registry symbolic name.
            devpath = Path.Replace(header, string.Empty);

            UsbRegDeviceList registeredDevices = UsbDevice.AllLibUsbDevices;
            for (int i = 0; i < registeredDevices.Count; i++)
            {
                UsbRegistry regDevice = registeredDevices[i];

                // Skips every entry that is not alive or does not match both the symbolic name and
                // the vendor and product IDs.
                if ((regDevice.IsAlive == false) || (regDevice.SymbolicName != devpath) || (regDevice.Vid != VENDOR_ID) || (regDevice.Pid != DEVICE_ID))
                    continue;

                try
                {
                    if (regDevice.Open(out m_Device))
                    {
                        m_Out = m_Device.OpenEndpointWriter(WriteEndpointID.Ep02, EndpointType.Bulk);
                        m_Inp = m_Device.OpenEndpointReader(ReadEndpointID.Ep01, DEFAULT_BUFFER_SIZE, EndpointType.Bulk);
                        // Path is updated only on a successful open; Close does not clear it.
                        this.Path = Path;
                    }
                    else
                    {
                        m_Device = null;
                    }
                }
                catch
                {
                    // An endpoint that fails to open closes the device again, so IsOpen returns
                    // false.
                    Close();
                }

                // The loop stops after the first matching entry whether or not it opened.
                break;
            }
                        
			return IsOpen;
		}

		// Stops communication and NULLs-out device object
		public void  Close()
		{
            if (IsOpen == true)
            {
                // Each release sits in its own try so a failure in one still lets the others run.
                try
                {
                    m_Out.Abort();
                    m_Out.Dispose();
                }
                catch { }

                try
                {
                    m_Inp.Abort();
                    m_Inp.Dispose();
                }
                catch { }

                try
                {
                    m_Device.Close();
                }
                catch { }
            }

            // The handles are dropped even when the device was already closed, so IsOpen reads
            // false afterwards.
            m_Device = null;
            m_Out = null;
            m_Inp = null;
		}

        // Determine if the passed in Path is ours
        public bool IsPathMine(string p)
        {
            if (p.StartsWith(ControllerID))
                return true;

            return false;
        }

        public int Retries
        {
            get { return m_Retries; }
            set { m_Retries = value; }
        }
    }
}
