/*
 * Exercises Device on a fixed set of devices: enumeration with and without filters, opening a path
 * and reading its identity, exchanging Packets, and calibration mode. Filter builds one
 * EnumFilter, and Products runs EnumDevices with several of them and reduces the result to product
 * IDs in enumeration order, so each filter case is one comparison. Every test makes its own
 * Device.
 */
using System.Collections.Generic;
using System.Linq;
using Fenlerio.IO;
using Xunit;

/// <summary>Fenlerio.IO.Device on the driver stand-in's devices (stubs/lorderelusb/devices.txt).</summary>
public class DeviceTests
{
	/// <summary>
	/// The first three paths are the devices EnumDevices lists, in this order; MutePath has the
	/// same form but Open refuses it. Each path's pid part matches the ProductID asserted for it,
	/// such as 2105 for TcePath.
	/// </summary>
	public const string LdmPath = @"\\?\usb#vid_1a45&pid_1001#ldm0042#{3a8db48f-e27d-49c9-a7a9-90cde2dbfc0e}";
	public const string TcePath = @"\\?\usb#vid_1a45&pid_2105#tce0007#{3a8db48f-e27d-49c9-a7a9-90cde2dbfc0e}";
	public const string TciPath = @"\\?\usb#vid_1a45&pid_3101#tci0311#{3a8db48f-e27d-49c9-a7a9-90cde2dbfc0e}";
	public const string MutePath = @"\\?\usb#vid_1a45&pid_1002#ldm0099#{3a8db48f-e27d-49c9-a7a9-90cde2dbfc0e}";

	public static EnumFilter Filter(EnumFilter.FilterActionEnum action, EnumFilter.FilterTargetEnum target, params ushort[] tokens)
	{
		return new EnumFilter { FilterAction = action, FilterTarget = target, Tokens = tokens.ToList() };
	}

	/// <summary>
	/// Fails the test when EnumDevices returns false, so callers compare only the IDs.
	/// </summary>
	private static ushort[] Products(params EnumFilter[] filters)
	{
		List<DevInfo> found = new List<DevInfo>();
		Assert.True(new Device().EnumDevices(found, filters.ToList()));
		return found.Select(d => d.ProductID).ToArray();
	}

	[Fact]
	public void EnumDevicesListsEveryDeviceWithItsPath()
	{
		// The list starts with one stray entry; getting exactly three back shows EnumDevices
		// replaces the contents instead of appending.
		List<DevInfo> found = new List<DevInfo> { new DevInfo() };
		Assert.True(new Device().EnumDevices(found, new List<EnumFilter>()));
		Assert.Equal(new ushort[] { 0x1001, 0x2105, 0x3101 }, found.Select(d => d.ProductID));
		Assert.Equal(new[] { LdmPath, TcePath, TciPath }, found.Select(d => d.DevicePath));
	}

	[Fact]
	public void FiltersIncludeAndExcludeByClassAndByDeviceId()
	{
		const EnumFilter.FilterActionEnum include = EnumFilter.FilterActionEnum.IncludeDevs;
		const EnumFilter.FilterActionEnum exclude = EnumFilter.FilterActionEnum.ExcludeDevs;
		const EnumFilter.FilterTargetEnum byClass = EnumFilter.FilterTargetEnum.FilterByDeviceClass;
		const EnumFilter.FilterTargetEnum byId = EnumFilter.FilterTargetEnum.FilterByDeviceId;

		// The expected IDs agree with a class token matching the product ID with its low byte
		// cleared: 0x2105 gives 0x2100 and 0x3101 gives 0x3100, so both are kept and 0x1001 is
		// not.
		Assert.Equal(new ushort[] { 0x2105, 0x3101 }, Products(Filter(include, byClass, 0x2100, 0x3100)));
		// A device-ID token must equal the product ID exactly: 0x2100 matches nothing, leaving
		// only 0x1001.
		Assert.Equal(new ushort[] { 0x1001 }, Products(Filter(include, byId, 0x1001, 0x2100)));
		Assert.Equal(new ushort[] { 0x1001, 0x3101 },
			Products(Filter(include, byClass, 0x1000, 0x2100, 0x3100), Filter(exclude, byId, 0x2105)));
		// A device must pass every filter: 0x3101 is named by the include but still dropped by the
		// class exclusion.
		Assert.Equal(new ushort[] { 0x2105 },
			Products(Filter(exclude, byClass, 0x3100), Filter(include, byId, 0x2105, 0x3101)));
		Assert.Equal(new ushort[] { 0x1001, 0x3101 }, Products(Filter(exclude, byClass, 0x2100)));
	}

	[Fact]
	public void OpenReadsTheIdentityAndCloseReleasesTheDevice()
	{
		Device device = new Device();
		Assert.False(device.Open(MutePath));
		Assert.False(device.IsDeviceOpen);
		Assert.True(device.Open(TcePath));
		// A second Open while a device is open fails and keeps the first, as the DevicePath check
		// below shows.
		Assert.False(device.Open(TciPath));

		DevInfo info = device.DeviceInfo;
		Assert.Equal(TcePath, info.DevicePath);
		Assert.Equal("TCE-2105", info.ModelNumber);
		Assert.Equal("TC21050007", info.SerialNumber);
		Assert.Equal("1.12", info.FirmwareVersion);
		Assert.Equal(0x1A45, info.VendorID);
		Assert.Equal(0x2105, info.ProductID);
		Assert.Equal("TEC eval board", info.Description);
		Assert.Equal(2, info.ChannelCount);
		// ChannelNames holds ChannelCount entries; an unnamed channel reads as an empty string.
		Assert.Equal(new[] { "TEC 1", "" }, info.ChannelNames);

		device.Close();
		Assert.False(device.IsDeviceOpen);
		// After Close the same Device can try again; a path naming no device still fails and
		// leaves it closed.
		Assert.False(device.Open(@"\\?\usb#vid_1a45&pid_9999#none"));
		Assert.False(device.IsDeviceOpen);
	}

	[Fact]
	public void PacketsCarryTheDeviceAnswerAndEndCode()
	{
		Device device = new Device();
		Assert.True(device.Open(TciPath));

		Packet name = new Packet { Channel = 3, OpCode = (uint)Packet.OpCodeBaseEnum.CmdDevDesc };
		Assert.True(device.Write(name));
		Packet answer = new Packet();
		Assert.True(device.Read(answer));
		// The reply echoes the request's channel and carries the end code and that channel's
		// description as Data.
		Assert.Equal(new object[] { 3u, 6u, (uint)Packet.EndCodeBaseEnum.ErrOk, "Laser" },
			new object[] { answer.Channel, answer.OpCode, answer.EndCode, answer.Data });

		Packet unknown = new Packet { OpCode = (uint)Packet.OpCodeBaseEnum.CmdSave };
		// Query writes and reads back into the same packet, so its EndCode changes in place; the
		// true result reports the exchange, not the device's answer.
		Assert.True(device.Query(unknown));
		Assert.Equal((uint)Packet.EndCodeBaseEnum.ErrNotImpl, unknown.EndCode);

		// Channel 3 answered above, channel 4 is past the last one; the exchange still succeeds
		// and the device answers with ErrChannel.
		Packet pastLastChannel = new Packet { Channel = 4, OpCode = (uint)Packet.OpCodeBaseEnum.CmdDevDesc };
		Assert.True(device.Query(pastLastChannel));
		Assert.Equal((uint)Packet.EndCodeBaseEnum.ErrChannel, pastLastChannel.EndCode);
		device.Close();
	}

	[Fact]
	public void CalibrationModeTakesOnlyTheDevicePassword()
	{
		Device device = new Device();
		Assert.True(device.Open(LdmPath));
		// A password belonging to another device type is refused.
		Assert.False(device.EnterCalMode("tci-cal"));
		Assert.True(device.EnterCalMode("ldm-cal"));
		Assert.True(device.ExitCalMode());
		device.Close();
	}
}
