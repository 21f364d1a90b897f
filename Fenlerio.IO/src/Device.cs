/*
 * Finds and talks to devices that expose one interface class GUID: SetupAPI lists the interface
 * paths, CreateFile opens one exclusively, and each request is marshalled into a fixed
 * LORDEREL_COMMAND for WriteFile and answered by a LORDEREL_RESPONSE from ReadFile. Query pairs
 * the two on one Packet. An instance holds one handle and one DevInfo at a time, so Open must
 * succeed before Write, Read or Query. EnumDevices opens and closes each device through that same
 * handle, so it lists nothing while a device is already open, and afterwards DeviceInfo holds the
 * last device it read.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

namespace Fenlerio.IO
{
	// this class encapsulates all of the internal/driver calls for
	// LorderelUsb commands

	// everything is returned in standard .Net primitive data types
	// or .Net structures

	// Windows handles are encapsulated into .Net objects that are
	// guaranteed to have the handle closed/not leaked.

	public class Device
	{

		#region Interop Constants

		/// <summary>
		/// Stamped into DevInfo.VendorID by m_GetDevInfo; the device is never asked for its vendor.
		/// </summary>
		protected const UInt16 LORDEREL_VENDOR_ID = 0x1A45;

		/// <summary>
		/// Flags for SetupDiGetClassDevsW; EnumDevices combines only PRESENT and DEVICEINTERFACE,
		/// so the set holds interfaces of attached devices.
		/// </summary>
		protected const int DIGCF_DEFAULT          = 0x00000001;
		protected const int DIGCF_PRESENT          = 0x00000002;
		protected const int DIGCF_ALLCLASSES       = 0x00000004;
		protected const int DIGCF_PROFILE          = 0x00000008;
		protected const int DIGCF_DEVICEINTERFACE  = 0x00000010;

		/// <summary>
		/// Open combines read and write access with no sharing, so while this handle is held, a
		/// second CreateFile on the same path fails.
		/// </summary>
		protected const UInt32 GENERIC_READ = 0x80000000;
		protected const UInt32 GENERIC_WRITE = 0x40000000;
		protected const UInt32 FILE_SHARE_NONE = 0;
		protected const UInt32 OPEN_EXISTING = 3;
		protected const UInt32 FILE_ATTRIBUTE_NORMAL = 0x80;
		protected const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
		/// <summary>
		/// Compared against the Int32 that SetupDiGetClassDevsW returns, which is how a failed
		/// class lookup shows up.
		/// </summary>
		protected const int INVALID_HANDLE_VALUE = -1;

		#endregion


		#region Interop Structures

		/// <summary>
		/// Four UInt32 fields plus a 17-character ByValTStr, marshalled as ANSI by default, give 16
		/// + 17 = 33 bytes, rounded up to 36 by the 4-byte packing; Write fills data with exactly
		/// 16 characters, leaving the last slot for the terminator.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		protected class LORDEREL_COMMAND
		{
			public UInt32 devtype;
			public UInt32 channel;
			public UInt32 optype;
			public UInt32 opcode;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
			public string data;
			public LORDEREL_COMMAND() { }
		} ;

		/// <summary>
		/// Same layout as the command with an extra endcode, so it is 20 + 17 = 37 bytes, rounded
		/// to 40; Read copies every field back into the caller's Packet.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		protected class LORDEREL_RESPONSE
		{
			public UInt32 devtype;
			public UInt32 channel;
			public UInt32 optype;
			public UInt32 opcode;
			public UInt32 endcode;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
			public string data;
			public LORDEREL_RESPONSE() { }
		} ;

		/// <summary>
		/// cbSize must hold this structure's marshalled size before each
		/// SetupDiEnumDeviceInterfaces call, which EnumDevices sets on every pass.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		protected class SP_DEVICE_INTERFACE_DATA
		{
			public UInt32 cbSize;
			public Guid InterfaceClassGuid;
			public UInt32 Flags;
			public UInt32 Reserved;
			public SP_DEVICE_INTERFACE_DATA() { }
		};


		/// <summary>
		/// With Pack = 1, Marshal.SizeOf gives 4 + 2 = 6, the value EnumDevices writes into cbSize;
		/// the path text itself is read straight from the buffer at offset 4.
		/// </summary>
		[StructLayout(LayoutKind.Sequential,Pack = 1)]
		protected class SP_DEVICE_INTERFACE_DETAIL_DATA
		{
			public UInt32 cbSize;
			public UInt16 DevicePath;
			public SP_DEVICE_INTERFACE_DETAIL_DATA() { }
		};
		/// <summary>
		/// Passed to both detail calls in EnumDevices with cbSize set first; nothing in it is read
		/// back.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		protected class SP_DEVINFO_DATA
		{
			public UInt32 cbSize;
			public Guid ClassGuid;
			public UInt32 DevInst;
			public IntPtr Reserved;
			public SP_DEVINFO_DATA() { }
		};

		#endregion


		#region Interop Methods

		/// <summary>
		/// The device information set handle comes back as an Int32 and is compared with
		/// INVALID_HANDLE_VALUE; an Enumerator of 0 passes no enumerator filter.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError=true)]
		protected static extern Int32 SetupDiGetClassDevsW(ref Guid ClassGuid, UInt32 Enumerator, IntPtr
														   hwndParent, Int32 Flags);

		/// <summary>
		/// Returns nonzero while MemberIndex names an interface; EnumDevices stops at the first
		/// zero.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError = true)]
		protected static extern UInt32
			SetupDiEnumDeviceInterfaces(Int32 DeviceInfoSet, Int32 DeviceInfoData, 
			ref Guid InterfaceClassGuid, Int32 MemberIndex,
            [In, Out]SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

		/// <summary>
		/// Called twice by EnumDevices: first with no buffer to learn RequiredSize, then with a
		/// buffer of that size to get the path.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError = true)]
		protected static extern Int32
			SetupDiGetDeviceInterfaceDetailW(Int32 DeviceInfoSet, SP_DEVICE_INTERFACE_DATA 
			DeviceInterfaceData, IntPtr DeviceInterfaceDetailData, Int32 DeviceInterfaceDetailDataSize,
			ref Int32 RequiredSize, SP_DEVINFO_DATA DeviceInfoData);

		[DllImport("setupapi.dll", SetLastError = true)]
		protected static extern UInt32 SetupDiDestroyDeviceInfoList(Int32 DeviceInfoSet);

		/// <summary>
		/// Returning a SafeFileHandle ties the raw handle's release to Close or finalization of
		/// that object.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true)]
		protected static extern SafeFileHandle
			CreateFile([MarshalAs(UnmanagedType.LPWStr)]string lpwFileName, 
			UInt32 dwDesiredAccess, UInt32 dwShareMode, IntPtr lpSecurityAttributes,
			UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);

		/// <summary>
		/// Both calls run synchronously on the raw handle, because lpOverlapped is always
		/// IntPtr.Zero here.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		protected static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, uint 
			nNumberOfBytesToRead, ref uint lpNumberOfBytesRead, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		protected static extern bool WriteFile(IntPtr hFile, 
			IntPtr lpBuffer, uint nNumberOfBytesToWrite,
			ref uint lpNumberOfBytesWritten, IntPtr lpOverlapped);



		#endregion


		#region Officially internal members

		/// <summary>
		/// Set in the constructor and passed by ref to the SetupAPI calls, which is why it is a
		/// plain field rather than a constant.
		/// </summary>
		protected Guid GUID_CLASS_LORDEREL;							// device class GUID

		protected FileStream m_IoDev;							// IO Stream for RW access
		/// <summary>
		/// Replaced with a new object on each successful m_GetDevInfo and not cleared by Close, so
		/// it can describe a device that is no longer open.
		/// </summary>
		protected DevInfo m_DevInfo;							// device information

																// wait until definition of LORDEREL_COMMAND is complete
																// b/c sizeof doesn't work, have to compute in static constructor
		protected static int CommandSize = Marshal.SizeOf(typeof(LORDEREL_COMMAND));
		/// <summary>
		/// 40 bytes, the size of the buffer Read passes to ReadFile and then unmarshals.
		/// </summary>
		protected static int ResponseSize = Marshal.SizeOf(typeof(LORDEREL_RESPONSE));
		/// <summary>
		/// Null before any Open or after CreateFile fails; after Close it stays non-null but
		/// reports IsClosed.
		/// </summary>
		protected SafeFileHandle hDevHandle;					// device interface handle

		#endregion


		#region Exception and error handling support

		/// <summary>
		/// When false, IOExceptions in Open, Close, Write and Read are caught and the call returns
		/// false; when true they are rethrown to the caller.
		/// </summary>
		public bool EnableExceptions = false;					// disable exceptions by default
		/// <summary>
		/// Makes Read take its branch with no catch block, so exceptions there reach the caller
		/// whatever EnableExceptions says.
		/// </summary>
		public bool DebugCalMode = false;

		protected void showError(string Msg)
		{
			MessageBox.Show(Msg, "Fenlerio.IO Error", MessageBoxButtons.OK
				, MessageBoxIcon.Hand);
		}

		#endregion


		#region Device management internal subroutines

		/// <summary>
		/// The six identity queries are chained with &amp;&amp;, so the first failed exchange skips
		/// the rest and returns false, and Open then closes the handle. Once all six exchanges
		/// succeed, a reply with a non-ErrOk EndCode only leaves that field at its default ("" or
		/// 0, or null for Description). The numeric replies go through Convert.ToUInt16, which
		/// throws FormatException or OverflowException on non-numeric text or values above 65535,
		/// and Open catches only IOException.
		/// </summary>
		protected bool m_GetDevInfo()
		{
			bool retv = false;
			Packet serialNumberPacket = new Packet();
			Packet modelNumberPacket = new Packet();
			Packet firmwareRevisionPacket = new Packet();
			Packet channelCountPacket = new Packet();
			Packet productIdPacket = new Packet();
			Packet descriptionPacket = new Packet();

			serialNumberPacket.OpCode = (uint)Packet.OpCodeBaseEnum.CmdSerial;
			modelNumberPacket.OpCode = (uint)Packet.OpCodeBaseEnum.CmdModel;
			firmwareRevisionPacket.OpCode = (uint)Packet.OpCodeBaseEnum.CmdFwVer;
			channelCountPacket.OpCode = (uint)Packet.OpCodeBaseEnum.CmdChanCt;
			productIdPacket.OpCode = (uint)Packet.OpCodeBaseEnum.CmdDevType;
			descriptionPacket.OpCode = (uint)Packet.OpCodeBaseEnum.CmdDevDesc;

			retv = Query(serialNumberPacket);
			retv = retv && Query(modelNumberPacket);
			retv = retv && Query(firmwareRevisionPacket);
			retv = retv && Query(channelCountPacket);
			retv = retv && Query(productIdPacket);
			retv = retv && Query(descriptionPacket);
			if (retv) {

				// A fresh DevInfo per call, so a DevInfo already handed out, such as a list entry
				// from EnumDevices, is never overwritten.
				m_DevInfo = new DevInfo();
				m_DevInfo.VendorID = LORDEREL_VENDOR_ID;

				if (modelNumberPacket.EndCode == (uint)Packet.EndCodeBaseEnum.ErrOk) {
					m_DevInfo.ModelNumber = modelNumberPacket.Data;
				}

				if (serialNumberPacket.EndCode == (uint)Packet.EndCodeBaseEnum.ErrOk) {
					m_DevInfo.SerialNumber = serialNumberPacket.Data;
				}

				if (firmwareRevisionPacket.EndCode == (uint)Packet.EndCodeBaseEnum.ErrOk) {
					m_DevInfo.FirmwareVersion = firmwareRevisionPacket.Data;
				}

				if (channelCountPacket.EndCode == (uint)Packet.EndCodeBaseEnum.ErrOk) {
					m_DevInfo.ChannelCount = Convert.ToUInt16(channelCountPacket.Data);
				}


				if (productIdPacket.EndCode == (uint)Packet.EndCodeBaseEnum.ErrOk) {
					m_DevInfo.ProductID = Convert.ToUInt16(productIdPacket.Data);
				}

				if (descriptionPacket.EndCode == (uint)Packet.EndCodeBaseEnum.ErrOk) {
					m_DevInfo.Description = descriptionPacket.Data;
				}

				// A ChannelCount of 0 gives an empty array and skips the loop.
				m_DevInfo.ChannelNames = new string[m_DevInfo.ChannelCount];

				for (UInt32 i = 0; i < m_DevInfo.ChannelCount; i++) {
					descriptionPacket = new Packet();
					// Device channels count from 1 while the array counts from 0, so channel 1's
					// name lands in ChannelNames[0]; a failed per-channel query stores "" and does
					// not fail the call.
					descriptionPacket.Channel = i + 1;
					descriptionPacket.OpType = Packet.OpTypeEnum.TypeRead;
					descriptionPacket.OpCode = (uint)Packet.OpCodeBaseEnum.CmdDevDesc;
					string channelName = "";
					if (Query(descriptionPacket) && descriptionPacket.EndCode == (uint)Packet.EndCodeBaseEnum.ErrOk) {
						channelName = descriptionPacket.Data.Trim();
					}
					m_DevInfo.ChannelNames[i] = channelName;
				}
			}
			return retv;
		}

		#endregion


		#region Constructors

		/// <summary>
		/// Only the GUID is set; no handle exists until Open succeeds.
		/// </summary>
		public Device()
		{
			GUID_CLASS_LORDEREL = new Guid("3A8DB48F-E27D-49c9-A7A9-90CDE2DBFC0E");
		}


		#endregion


		#region Methods

		// // //		EnumDevices()
		// // //
		// // //		finds all installed USB devices and returns an array
		// // //		of DevInfos one element per device.  Devices are not open upon
		// // //		exit.

		public bool EnumDevices(IList<DevInfo> outList, IList<EnumFilter> Filters)
		{

			bool retv = false;
			int devno, n;
			int deviceInfoSet;
			bool isDone = false;
			bool hasMatch;
			bool isIncluded;
			ushort product;

			SP_DEVICE_INTERFACE_DATA interfaceData = new SP_DEVICE_INTERFACE_DATA();
			SP_DEVICE_INTERFACE_DETAIL_DATA deviceInterfaceDetail;
			SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();

			retv = false;

			// Cleared first, so a false return always leaves the list empty.
			outList.Clear();
			deviceInfoSet = SetupDiGetClassDevsW(ref GUID_CLASS_LORDEREL, 0, System.IntPtr.Zero,
				DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
			if (deviceInfoSet != INVALID_HANDLE_VALUE) {
				isDone = false;
				devno = 0;
				do {

					// Reset on every pass before the interface data is reused for the next index.
					interfaceData.cbSize = (UInt32)Marshal.SizeOf(interfaceData);
					Int32 iResult =
						(Int32)SetupDiEnumDeviceInterfaces(deviceInfoSet, 0, ref GUID_CLASS_LORDEREL,
						 devno, interfaceData);
					// Any zero result ends the loop, not only running past the last interface.
					if (iResult == 0) {
						isDone = true;
					}
					else {
						deviceInfoData.cbSize = (UInt32)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
						n = 0;
						// With no buffer and size 0, this call only writes the needed byte count
						// into n.
						SetupDiGetDeviceInterfaceDetailW(deviceInfoSet, interfaceData,
							System.IntPtr.Zero, 0, ref n, deviceInfoData);
						int required;
						IntPtr deviceInterfaceDetailPtr = Marshal.AllocHGlobal(n);
						deviceInterfaceDetail = new SP_DEVICE_INTERFACE_DETAIL_DATA();
						// The buffer's head must carry cbSize = 6 for the second call to fill in
						// the path after it.
						deviceInterfaceDetail.cbSize
							= (UInt32)Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DETAIL_DATA));
						Marshal.StructureToPtr(deviceInterfaceDetail, deviceInterfaceDetailPtr, false);
						required = n;

						iResult = SetupDiGetDeviceInterfaceDetailW(deviceInfoSet, interfaceData,
							deviceInterfaceDetailPtr, required, ref n, deviceInfoData);

						if (iResult != 0) {
							// The path starts right after the 4-byte cbSize, e.g. at buffer + 4,
							// and runs to its terminating NUL.
							IntPtr pDevicePath =
								(IntPtr)((long)deviceInterfaceDetailPtr + Marshal.SizeOf(typeof(int)));
							string devPath =
								Marshal.PtrToStringUni(pDevicePath);

							// Devices that cannot be opened, or that fail the identity queries,
							// are skipped without a message.
							if (this.Open(devPath)) {
								if (Filters.Count > 0) {
									hasMatch = true;
									// With no include filter, every device that is not excluded is listed.
									isIncluded = !Filters.Any(f => f.FilterAction == EnumFilter.FilterActionEnum.IncludeDevs);
									// Only the high byte counts for class filters: ProductID
									// 0x1234 gives 0x1200, the same masking
									// DevClassInfo.MakeClassKey uses.
									product = (ushort)(DeviceInfo.ProductID & 0xFF00);
									// An exclude match drops the device and stops at once, while
									// an include match only sets a flag, so exclusion wins in any
									// order. Example with an include on class 0x1200 and an
									// exclude on product 0x1234: product 0x1234 is dropped, 0x1256
									// is listed, and 0x3401 is not listed because an include
									// filter exists and none matched it.
									foreach (EnumFilter ef in Filters) {
										if (ef.FilterAction == EnumFilter.FilterActionEnum.ExcludeDevs) {
											if (ef.FilterTarget == EnumFilter.FilterTargetEnum.FilterByDeviceClass) {
												if (ef.Tokens.Contains(product)) {
													hasMatch = false;
													break;
												}
											}
											else {
												if (ef.Tokens.Contains(DeviceInfo.ProductID)) {
													hasMatch = false;
													break;
												}
											}
										}
										else {
											if (ef.FilterTarget == EnumFilter.FilterTargetEnum.FilterByDeviceClass) {
												if (ef.Tokens.Contains(product)) {
													isIncluded = true;
												}
											}
											else {
												if (ef.Tokens.Contains(DeviceInfo.ProductID)) {
													isIncluded = true;
												}
											}
										}
									}
									if (hasMatch) {
										if (isIncluded) {
											outList.Add(DeviceInfo);
										}
									}
								}
								else {
									outList.Add(DeviceInfo);
								}
								this.Close();
							}
						}
						else {
							// The device is skipped and the loop goes on to the next index.
							string s = string.Format("[error] Unable to retrieve path due to error {0:X8}.",
								   Marshal.GetLastWin32Error());
							System.Console.WriteLine(s);
						}
						// The detail buffer is freed on every pass, whether or not the path was
						// read.
						Marshal.FreeHGlobal(deviceInterfaceDetailPtr);
						deviceInterfaceDetail = null;
						// Only reached when enumeration succeeded, so the index moves through
						// interfaces one at a time until the call returns zero.
						devno++;
					}
				} while (!isDone);
				SetupDiDestroyDeviceInfoList(deviceInfoSet);
				// True means the class set was walked, even if no device was listed.
				retv = true;
			}
			return retv;
		}


		#region Working at Device Level


		// // //
		// // //		Open()
		// // //
		// // //		opens a device handle / interfact sub system for a supplied 
		// // //		device path.  Also gets Device Info and loads a DevInfo structure
		// // //		within the class

		public bool Open(string DevPath)
		{

			bool retv = false;

			// An existing open handle is left untouched and the call fails.
			if (this.IsDeviceOpen)
				return false;
			try {
				hDevHandle = CreateFile(DevPath, GENERIC_READ |
					GENERIC_WRITE, FILE_SHARE_NONE, System.IntPtr.Zero, OPEN_EXISTING,
					FILE_ATTRIBUTE_NORMAL, System.IntPtr.Zero);
				// The handle is nulled so IsDeviceOpen reports false.
				if (hDevHandle.IsInvalid) {
					hDevHandle = null;
					retv = false;
				}
				else {
					// The device must answer every identity query before the open counts; only
					// then is its path recorded.
					retv = m_GetDevInfo();
					if (retv) {
						m_DevInfo.DevicePath = DevPath;
					}
					else {
						// On failure the handle is closed, and m_DevInfo keeps whatever it held
						// before this call.
						this.Close();
					}
				}
			}
			catch (IOException e) {
				if (EnableExceptions)
					throw e;
			}
			return retv;
		}

		// // //
		// // //		Close()
		// // //
		// // //		closes a device handle from an open device.

		public void Close()
		{
			// Does nothing when no handle is open; the handle object is kept, and because it then
			// reports IsClosed, Open can be called again.
			if (this.IsDeviceOpen) {
				try {
					if (!hDevHandle.IsClosed) {
						hDevHandle.Close();
					}
				}
				catch (IOException e) {
					if (EnableExceptions)
						throw e;
				}
			}
		}

		#endregion Working at Device Level


		#region Packet level operations

		// // //	Write(ref clsPacket)
		public bool Write(Packet Pkt)
		{
			bool retv = false;
			UInt32 n = 0;
			LORDEREL_COMMAND cmd = new LORDEREL_COMMAND();
			cmd.devtype = Pkt.DevType;
			cmd.channel = Pkt.Channel;
			cmd.optype = (uint)Pkt.OpType;
			cmd.opcode = Pkt.OpCode;
			// Data is cut to 16 characters, then padded with NULs to exactly 16, e.g. "AB" becomes
			// "AB" plus 14 NULs.
			cmd.data = Pkt.Data.Substring(0, Math.Min(0x10, Pkt.Data.Length));
			cmd.data = cmd.data.PadRight(0x10,(char)00);
			try {
				IntPtr pCmd = Marshal.AllocHGlobal(CommandSize);
				Marshal.StructureToPtr(cmd, pCmd, false);
				// The result is whatever WriteFile reports for the 36-byte command at pCmd.
				retv = WriteFile(hDevHandle.DangerousGetHandle(), pCmd, (uint)CommandSize, ref n,
					System.IntPtr.Zero);
				Marshal.FreeHGlobal(pCmd);
			}
			catch (IOException e) {
				if(EnableExceptions)
					throw e;
			}
			cmd = null;
			return retv;
		}

		// // //	Read(ref Pkt)

		public bool Read([In, Out]Packet Pkt)
		{
			bool retv = false;
			UInt32 n = 0;
			LORDEREL_RESPONSE rsp = new LORDEREL_RESPONSE();
			// Sized to ResponseSize, so one ReadFile asks for exactly one response structure.
			byte[] PktBuf = new byte[ResponseSize];
			IntPtr pResp;

			if (DebugCalMode) {
				retv = ReadFile(hDevHandle.DangerousGetHandle(), PktBuf, (uint)PktBuf.Length,
					ref n, System.IntPtr.Zero);
				if (retv) {
					pResp = Marshal.AllocHGlobal(ResponseSize);
					Marshal.Copy(PktBuf, 0, pResp, ResponseSize);
					// Fills the existing rsp in place; the ByValTStr text ends at its first NUL,
					// so the padding never reaches Pkt.Data.
					Marshal.PtrToStructure(pResp, rsp);
					Marshal.FreeHGlobal(pResp);
					Pkt.DevType = rsp.devtype;
					Pkt.Channel = rsp.channel;
					// The device's optype is cast to the enum without checking that it names a
					// defined member.
					Pkt.OpType = (Packet.OpTypeEnum)rsp.optype;
					Pkt.OpCode = rsp.opcode;
					Pkt.EndCode = rsp.endcode;
					Pkt.Data = rsp.data.Trim();
				}
				else if (EnableExceptions) {
					// Raised only when ReadFile returns false and EnableExceptions is set,
					// carrying the HRESULT made from the last Win32 error.
					throw new System.Exception(string.Format("Error {0:X8} trying to write data.",
						Marshal.GetHRForLastWin32Error()));
				}
			}
			else {
				try {
					retv = ReadFile(hDevHandle.DangerousGetHandle(), PktBuf, (uint)PktBuf.Length,
						ref n, System.IntPtr.Zero);
					if (retv) {
						pResp = Marshal.AllocHGlobal(ResponseSize);
						Marshal.Copy(PktBuf, 0, pResp, PktBuf.Length);
						Marshal.PtrToStructure(pResp, rsp);
						Marshal.FreeHGlobal(pResp);
						Pkt.DevType = rsp.devtype;
						Pkt.Channel = rsp.channel;
						Pkt.OpType = (Packet.OpTypeEnum)rsp.optype;
						Pkt.OpCode = rsp.opcode;
						Pkt.EndCode = rsp.endcode;
						Pkt.Data = rsp.data.Trim();
					}
					else if (EnableExceptions) {
						throw new System.Exception(string.Format("Error {0:X8} trying to write data.",
							Marshal.GetHRForLastWin32Error()));
					}
				}
				catch (IOException e) {
					if (EnableExceptions)
						throw e;
				}
			}
			rsp = null;
			PktBuf = null;
			return retv;
		}

		/// <summary>
		/// Read runs only if Write succeeded, and it overwrites the request fields in Pkt,
		/// including OpCode and Data, with the response.
		/// </summary>
		public bool Query([In, Out]Packet Pkt)
		{
			return (Write(Pkt) && Read(Pkt));
		}
		#endregion


		#region Menu-level or logical-level operations

		/// <summary>
		/// True only when the exchange completes and the device answers ErrOk; Write cuts Passwd to
		/// 16 characters before sending.
		/// </summary>
		public bool EnterCalMode(string Passwd)
		{
			Packet Pkt = new Packet();

			bool retv = false;
			Pkt.OpCode = (uint)Packet.OpCodeBaseEnum.CmdPasswd;
			Pkt.OpType = Packet.OpTypeEnum.TypeWrite;
			Pkt.Data = Passwd;
			if (Query(Pkt) && Pkt.EndCode == (uint)Packet.EndCodeBaseEnum.ErrOk) {
				retv = true;
			}
			return retv;
		}

		/// <summary>
		/// Returns whether the exchange completed; the EndCode is not checked, so a device that
		/// answers with an error still yields true.
		/// </summary>
		public bool ExitCalMode()
		{
			Packet Pkt = new Packet();

			Pkt.OpCode = (uint)Packet.OpCodeBaseEnum.CmdRevert;
			Pkt.OpType = Packet.OpTypeEnum.TypeWrite;
			return (Query(Pkt));
		}

		#endregion


		#endregion


		#region Properties
		/// <summary>
		/// True only for a non-null handle that is not closed; any exception while checking also
		/// reads as false.
		/// </summary>
		public bool IsDeviceOpen
		{
			get {
				try {
					if (this.hDevHandle == null)
						return false;
					else
						return !hDevHandle.IsClosed;
				}
				catch {
					return false;
				}
			}
		}
		/// <summary>
		/// Null until the first successful Open, then the last device read, which may be one
		/// already closed or the last device EnumDevices opened.
		/// </summary>
		public DevInfo DeviceInfo
		{
			get { return m_DevInfo; }
			protected set { m_DevInfo = value; }
		}
		#endregion
	}

}
