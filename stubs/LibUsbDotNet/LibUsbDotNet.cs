// Stand-in for LibUsbDotNet, which NuGet does not serve here: only the members USBController calls, doing the USB work through libusb-1.0 by P/Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.Main
{
	/// <summary>None on success; any other value is the libusb-1.0 error code of the call.</summary>
	public enum ErrorCode
	{
		None = 0
	}

	public enum WriteEndpointID : byte
	{
		Ep02 = 0x02
	}

	public enum ReadEndpointID : byte
	{
		Ep01 = 0x81
	}

	public enum EndpointType : byte
	{
		Bulk = 2
	}

	/// <summary>The devices attached when the list was taken.</summary>
	public class UsbRegDeviceList : IEnumerable<UsbRegistry>
	{
		private readonly List<UsbRegistry> m_List;

		internal UsbRegDeviceList(List<UsbRegistry> list)
		{
			m_List = list;
		}

		public int Count
		{
			get { return m_List.Count; }
		}

		public UsbRegistry this[int index]
		{
			get { return m_List[index]; }
		}

		public IEnumerator<UsbRegistry> GetEnumerator()
		{
			return m_List.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return m_List.GetEnumerator();
		}
	}

	/// <summary>One attached device, known by its bus number and address.</summary>
	public class UsbRegistry
	{
		private readonly byte m_Bus;
		private readonly byte m_Address;

		internal UsbRegistry(byte bus, byte address, int vid, int pid)
		{
			m_Bus = bus;
			m_Address = address;
			Vid = vid;
			Pid = pid;
		}

		public int Vid { get; private set; }

		public int Pid { get; private set; }

		/// <summary>Bus number and address, for example "001.004".</summary>
		public string SymbolicName
		{
			get { return string.Format("{0:D3}.{1:D3}", m_Bus, m_Address); }
		}

		/// <summary>True while the device is still attached.</summary>
		public bool IsAlive
		{
			get { return LibUsb.WithDevice(m_Bus, m_Address, dev => true); }
		}

		/// <summary>Opens the device and claims its first interface.</summary>
		public bool Open(out UsbDevice device)
		{
			UsbDevice opened = null;
			LibUsb.WithDevice(m_Bus, m_Address, dev =>
			{
				IntPtr handle;
				if (LibUsb.libusb_open(dev, out handle) != 0)
					return false;
				if (LibUsb.libusb_claim_interface(handle, 0) != 0)
				{
					LibUsb.libusb_close(handle);
					return false;
				}
				opened = new UsbDevice(handle);
				return true;
			});
			device = opened;
			return device != null;
		}
	}
}

namespace LibUsbDotNet
{
	public class UsbDevice
	{
		private IntPtr m_Handle;

		internal UsbDevice(IntPtr handle)
		{
			m_Handle = handle;
		}

		/// <summary>Every device attached now.</summary>
		public static UsbRegDeviceList AllLibUsbDevices
		{
			get
			{
				List<UsbRegistry> list = new List<UsbRegistry>();
				LibUsb.WithDevice(0, 0, dev =>
				{
					byte[] desc = new byte[18];
					if (LibUsb.libusb_get_device_descriptor(dev, desc) == 0)
					{
						list.Add(new UsbRegistry(LibUsb.libusb_get_bus_number(dev), LibUsb.libusb_get_device_address(dev),
							BitConverter.ToUInt16(desc, 8), BitConverter.ToUInt16(desc, 10)));
					}
					return false;
				});
				return new UsbRegDeviceList(list);
			}
		}

		public bool IsOpen
		{
			get { return m_Handle != IntPtr.Zero; }
		}

		public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID id, EndpointType type)
		{
			return new UsbEndpointWriter(this, (byte)id);
		}

		public UsbEndpointReader OpenEndpointReader(ReadEndpointID id, int readBufferSize, EndpointType type)
		{
			return new UsbEndpointReader(this, (byte)id);
		}

		/// <summary>Releases the interface and closes the device.</summary>
		public bool Close()
		{
			if (!IsOpen)
				return false;
			LibUsb.libusb_release_interface(m_Handle, 0);
			LibUsb.libusb_close(m_Handle);
			m_Handle = IntPtr.Zero;
			return true;
		}

		internal ErrorCode Transfer(byte endpoint, byte[] buffer, int timeout, out int transferLength)
		{
			transferLength = 0;
			if (!IsOpen)
				return (ErrorCode)LibUsb.LIBUSB_ERROR_NO_DEVICE;
			return (ErrorCode)LibUsb.libusb_bulk_transfer(m_Handle, endpoint, buffer, buffer.Length, out transferLength, (uint)timeout);
		}
	}

	/// <summary>Bulk endpoint of an open device. Transfers are synchronous, so Abort has nothing to cancel.</summary>
	public class UsbEndpointBase : IDisposable
	{
		protected readonly UsbDevice m_Device;
		protected readonly byte m_Endpoint;

		internal UsbEndpointBase(UsbDevice device, byte endpoint)
		{
			m_Device = device;
			m_Endpoint = endpoint;
		}

		public bool Abort()
		{
			return true;
		}

		public void Dispose()
		{
		}
	}

	public class UsbEndpointWriter : UsbEndpointBase
	{
		internal UsbEndpointWriter(UsbDevice device, byte endpoint) : base(device, endpoint)
		{
		}

		public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
		{
			return m_Device.Transfer(m_Endpoint, buffer, timeout, out transferLength);
		}
	}

	public class UsbEndpointReader : UsbEndpointBase
	{
		internal UsbEndpointReader(UsbDevice device, byte endpoint) : base(device, endpoint)
		{
		}

		public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
		{
			return m_Device.Transfer(m_Endpoint, buffer, timeout, out transferLength);
		}
	}

	internal static class LibUsb
	{
		private const string LIB = "libusb-1.0.so.0";
		internal const int LIBUSB_ERROR_NO_DEVICE = -4;
		private static readonly object s_Lock = new object();
		private static IntPtr s_Context;

		[DllImport(LIB)] private static extern int libusb_init(out IntPtr ctx);
		[DllImport(LIB)] private static extern IntPtr libusb_get_device_list(IntPtr ctx, out IntPtr list);
		[DllImport(LIB)] private static extern void libusb_free_device_list(IntPtr list, int unrefDevices);
		[DllImport(LIB)] internal static extern int libusb_get_device_descriptor(IntPtr dev, byte[] desc);
		[DllImport(LIB)] internal static extern byte libusb_get_bus_number(IntPtr dev);
		[DllImport(LIB)] internal static extern byte libusb_get_device_address(IntPtr dev);
		[DllImport(LIB)] internal static extern int libusb_open(IntPtr dev, out IntPtr handle);
		[DllImport(LIB)] internal static extern void libusb_close(IntPtr handle);
		[DllImport(LIB)] internal static extern int libusb_claim_interface(IntPtr handle, int iface);
		[DllImport(LIB)] internal static extern int libusb_release_interface(IntPtr handle, int iface);
		[DllImport(LIB)] internal static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);

		/// <summary>
		/// Calls action on each attached device (or only on the one at bus/address when bus is not 0)
		/// until it returns true; the device is valid only during the call.
		/// </summary>
		internal static bool WithDevice(byte bus, byte address, Func<IntPtr, bool> action)
		{
			lock (s_Lock)
			{
				if (s_Context == IntPtr.Zero && libusb_init(out s_Context) != 0)
					return false;
				IntPtr list;
				long count = (long)libusb_get_device_list(s_Context, out list);
				bool done = false;
				for (int i = 0; i < count && !done; i++)
				{
					IntPtr dev = Marshal.ReadIntPtr(list, i * IntPtr.Size);
					if (bus == 0 || (libusb_get_bus_number(dev) == bus && libusb_get_device_address(dev) == address))
						done = action(dev);
				}
				if (count > 0)
					libusb_free_device_list(list, 1);
				return done;
			}
		}
	}
}
