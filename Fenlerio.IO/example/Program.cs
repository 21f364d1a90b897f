/*
 * Lets the user pick a device in the chooser dialog, opens it by the path the dialog returns, and
 * prints its identity and channel names before closing it; the exit code is 1 when nothing is
 * chosen or opening fails, and 0 otherwise.
 */
using System;
using System.Windows.Forms;

namespace Fenlerio.IO.Example
{
	/// <summary>
	/// Shows the device chooser, then opens the chosen device and prints what it reports.
	/// </summary>
	static class Program
	{
		[STAThread]
		static int Main()
		{
			Chooser chooser = new Chooser();
			// DevicePath is meaningful only when IsDeviceSelected is true, so both checks are
			// needed before the path is used.
			if (chooser.ShowDialog() != DialogResult.OK || !chooser.IsDeviceSelected)
			{
				Console.WriteLine("No device chosen.");
				return 1;
			}

			Device device = new Device();
			if (!device.Open(chooser.DevicePath))
			{
				Console.WriteLine("Unable to open {0}", chooser.DevicePath);
				return 1;
			}

			DevInfo info = device.DeviceInfo;
			Console.WriteLine("Path:         {0}", info.DevicePath);
			Console.WriteLine("Model:        {0}", info.ModelNumber);
			Console.WriteLine("Serial:       {0}", info.SerialNumber);
			Console.WriteLine("Firmware:     {0}", info.FirmwareVersion);
			Console.WriteLine("Vendor ID:    0x{0:X4}", info.VendorID);
			Console.WriteLine("Product ID:   0x{0:X4}", info.ProductID);
			Console.WriteLine("Description:  {0}", info.Description);
			Console.WriteLine("Channels:     {0}", info.ChannelCount);
			for (int i = 0; i < info.ChannelNames.Length; i++)
			{
				// Channels are numbered from one, so index 0 prints as Channel 1.
				Console.WriteLine("  Channel {0}:  {1}", i + 1, info.ChannelNames[i]);
			}
			device.Close();
			return 0;
		}
	}
}
