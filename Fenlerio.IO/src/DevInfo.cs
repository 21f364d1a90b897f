/*
 * Record of one device's identity, filled in by Device when it opens a device; the constructor
 * empties the strings and zeroes the numbers but leaves Description and ChannelNames null.
 */
using System;

namespace Fenlerio.IO
{
	public class DevInfo
	{
		public string DevicePath;
		public string SerialNumber;
		public string ModelNumber;
		public string FirmwareVersion;
		public UInt16 VendorID;
		public UInt16 ProductID;
		public UInt16 ChannelCount;
		public string Description;
		public string[] ChannelNames;

		public DevInfo()
		{
			DevicePath = "";
			SerialNumber = "";
			ModelNumber = "";
			FirmwareVersion = "";
			VendorID = 0;
			ProductID = 0;
			ChannelCount = 0;
		}
	}
}
