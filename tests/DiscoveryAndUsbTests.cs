/*
 * Checks that NetController and USBController enumeration report the two instruments started
 * beside the test network namespace, and that each reported path opens a working Instrument or
 * QCLInstrument.
 */
using System.Linq;
using Fenlerio.Instrument.IO;
using Xunit;

/// <summary>
/// Network discovery and the USB link, on the two instrument stand-ins that tests/run starts beside
/// the network namespace (stubs/instrument/qcl1.txt and qcl2.txt); the USB stand-in relays to them.
/// </summary>
public class DiscoveryAndUsbTests
{
	[Fact]
	public void EnumerateFindsEachNetworkInstrumentOnceAndItsPathOpens()
	{
		string[] addresses = StandIns.NetworkInstruments();
		// Sorted by path so the comparison does not depend on the order in which replies arrive.
		IInstrInfo[] found = new NetController().Enumerate().OrderBy(i => i.Path).ToArray();

		Assert.Equal(addresses.Select(a => "NET:" + a), found.Select(i => i.Path));
		Assert.Equal(new[] { "QCL1500 QA150042 ClassQCLDriver Network NET", "QCL2000 QB200007 ClassQCLDriver Network NET" },
			found.Select(i => string.Join(" ", i.Model, i.Serial, i.InstrClass, i.ControllerName, i.ControllerID)));
		foreach (IInstrInfo info in found)
		{
			Instrument instrument = new Instrument();
			Assert.True(instrument.OpenEx(info.Path));
			Assert.Equal(info.Model, instrument.Model);
			instrument.Close();
		}
	}

	[Fact]
	public void UsbInstrumentsAreListedAndOpenedByTheirPath()
	{
		// Called only for its checks: the USB side relays to the network instruments, so the run
		// must be inside the namespace.
		StandIns.NetworkInstruments();
		IInstrInfo[] found = new USBController().Enumerate();

		Assert.Equal(new[] { "USB:001.001 QCL1500 QA150042 3.1.7 ClassQCLDriver USB", "USB:001.002 QCL2000 QB200007 3.2.0 ClassQCLDriver USB" },
			found.Select(i => string.Join(" ", i.Path, i.Model, i.Serial, i.Version, i.InstrClass, i.ControllerName)));

		QCLInstrument qcl = new QCLInstrument();
		Assert.True(qcl.OpenEx(found[1].Path));
		Assert.Equal(2.0, qcl.IsetMax);
		qcl.Ilim = 1.75;
		Assert.Equal(1.75, qcl.Ilim);
		qcl.Close();
		Assert.False(qcl.IsOpen);
		// A USB path that enumeration did not report fails to open.
		Assert.False(new Instrument().OpenEx("USB:009.009"));
	}
}
