/*
 * Tests Instrument against an InstrumentStandIn started on a free loopback port for each test,
 * comparing what Instrument sends with the text the server stores, read through Get and Received.
 * Probe subclasses Instrument only to reach the protected GetString and Command. Dispose closes
 * the instrument before stopping the server. The cases cover opening rules, the wire form of each
 * value type, retries and QueryException, and a reply that arrives after a timeout.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Fenlerio.Instrument.IO;
using Fenlerio.StandIn;
using Xunit;

/// <summary>Instrument and NetController against an instrument stand-in on loopback.</summary>
public class InstrumentTests : IDisposable
{
	private readonly InstrumentStandIn m_StandIn = StandIns.StartInstrument();
	private readonly Probe m_Instrument = new Probe();

	/// <summary>Reaches the protected Get/Set/Command helpers.</summary>
	private class Probe : Instrument
	{
		public string Read(string quantity)
		{
			return GetString(quantity);
		}

		public void Run(string command)
		{
			Command(command);
		}
	}

	/// <summary>
	/// StartInstrument binds port 0, so Port is whatever free port the server received.
	/// </summary>
	private string Path
	{
		get { return "NET:127.0.0.1:" + m_StandIn.Port; }
	}

	public void Dispose()
	{
		m_Instrument.Close();
		m_StandIn.Stop();
	}

	[Fact]
	public void OpenExReadsTheIdentityAndCloseEndsTheLink()
	{
		Assert.True(m_Instrument.OpenEx(Path));
		// Opening an already open instrument fails.
		Assert.False(m_Instrument.OpenEx(Path));
		InstrDesc desc = new InstrDesc(m_Instrument);
		foreach (IInstrInfo info in new IInstrInfo[] { m_Instrument, desc })
		{
			// The instrument and an InstrDesc built from it report the same identity.
			Assert.Equal(new object[] { "QCL1500", "QA150042", "3.1.7", InstrClassEnum.ClassQCLDriver, Path, "Network", "NET" },
				new object[] { info.Model, info.Serial, info.Version, info.InstrClass, info.Path, info.ControllerName, info.ControllerID });
		}

		m_Instrument.Close();
		Assert.False(m_Instrument.IsOpen);
		Assert.Equal(string.Empty, m_Instrument.ControllerName);
		// After Close a new InstrDesc has a null Model, while ControllerName on the instrument is
		// empty rather than null.
		Assert.Null(new InstrDesc(m_Instrument).Model);
	}

	[Fact]
	public void OpenRefusesWhatItCannotOpenAndLeavesTheInstrumentUsable()
	{
		// Binding port 0 and stopping again yields a port on which nothing listens.
		TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
		unused.Start();
		int port = ((IPEndPoint)unused.LocalEndpoint).Port;
		unused.Stop();

		// Refused in turn: an unknown controller prefix, a port with no listener, and an extra
		// field after the port.
		Assert.False(m_Instrument.OpenEx("GPIB:127.0.0.1:" + m_StandIn.Port));
		Assert.False(m_Instrument.OpenEx("NET:127.0.0.1:" + port));
		Assert.False(m_Instrument.OpenEx("NET:127.0.0.1:" + m_StandIn.Port + ":1"));
		Assert.False(m_Instrument.IsOpen);
		Assert.Throws<NullReferenceException>(() => m_Instrument.Open<NetController>(null));
		// The failures leave nothing behind: opening still works, here from another thread.
		Assert.True(Task.Run(() => m_Instrument.OpenEx(Path)).Result);
	}

	[Fact]
	public void ValuesTravelInTheirWireFormsAndReadBack()
	{
		Assert.True(m_Instrument.OpenEx(Path));
		double real;
		uint number;
		bool flag;
		string text;

		// Doubles travel with six decimals, true as 1, and unsigned numbers with the third
		// argument true as eight-digit hex, 42 becoming 0x0000002A.
		Assert.True(m_Instrument.Query("set", 0.5));
		Assert.Equal("0.500000", m_StandIn.Get("set"));
		Assert.True(m_Instrument.Query("set", out real));
		Assert.Equal(0.5, real);
		Assert.True(m_Instrument.Query("delay", 1234.5));
		Assert.Equal("1234.500000", m_StandIn.Get("delay"));
		Assert.True(m_Instrument.Query("delay", out real));
		Assert.Equal(1234.5, real);

		Assert.True(m_Instrument.Query("lde", true));
		Assert.Equal("1", m_StandIn.Get("lde"));
		Assert.True(m_Instrument.Query("lde", out flag));
		Assert.True(flag);
		Assert.True(m_Instrument.Query("lde", false));
		Assert.True(m_Instrument.Query("lde", out flag));
		Assert.False(flag);

		Assert.True(m_Instrument.Query("pnum", 42u, true));
		Assert.Equal("0x0000002A", m_StandIn.Get("pnum"));
		Assert.True(m_Instrument.Query("pnum", out number));
		Assert.Equal(42u, number);
		Assert.True(m_Instrument.Query("pnum", 7u, false));
		Assert.True(m_Instrument.Query("pnum", out number));
		Assert.Equal(7u, number);

		Assert.True(m_Instrument.Query("pn1", "Warm up"));
		Assert.True(m_Instrument.Query("pn1", out text));
		Assert.Equal("Warm up", text);
		// One call writes the text and reads the answer; the colon inside survives, though replies
		// use colons as separators, as in the late reply below.
		Assert.True(m_Instrument.Query("pn2", "a:b", out text));
		Assert.Equal("a:b", text);
		// A text value read as a double fails instead of throwing.
		Assert.False(m_Instrument.Query("model", out real));

		m_Instrument.LastCalDate = 0x67B00000;
		Assert.Equal("0x67B00000", m_StandIn.Get("caldate"));
		Assert.Equal(0x67B00000u, m_Instrument.LastCalDate);
		m_Instrument.Serial = "QA150099";
		Assert.Equal("QA150099", m_Instrument.Serial);
		m_Instrument.Run("seize");
		Assert.Equal("!seize", m_StandIn.Received[m_StandIn.Received.Count - 1]);
	}

	[Fact]
	public void FailuresAreRetriedAndReportedThroughQueryException()
	{
		Assert.True(m_Instrument.OpenEx(Path));
		int before = m_StandIn.Received.Count;
		// The unknown quantity is transported fine but answered with RPC_NOTIMPL, so the failure
		// is in the end code; three requests reach the server for this one read.
		QueryException ex = Assert.Throws<QueryException>(() => m_Instrument.Read("nosuch"));
		Assert.Equal(new object[] { "nosuch", IoResultEnum.IoSuccess, Instrument.ParseErrorEnum.ParseEndCode, Instrument.EndCodeEnum.RPC_NOTIMPL },
			new object[] { ex.Quantity, ex.LastIoError, ex.LastParseError, ex.LastEndCode });
		Assert.Equal(3, m_StandIn.Received.Count - before);

		// With no retries the query fails without any request reaching the server, as the
		// unchanged count shows.
		m_Instrument.RetryCount = 0;
		string text;
		Assert.False(m_Instrument.Query("model", out text));
		Assert.Equal(3, m_StandIn.Received.Count - before);

		m_Instrument.RetryCount = 1;
		m_Instrument.Close();
		Assert.False(m_Instrument.Query("model", out text));
		Assert.Equal(IoResultEnum.IoClosed, m_Instrument.LastIoError);
		// Property getters report the same failure by throwing QueryException instead of returning
		// false.
		Assert.Equal(IoResultEnum.IoClosed, Assert.Throws<QueryException>(() => m_Instrument.Model).LastIoError);
	}

	[Fact]
	public void AReadThatTimesOutSaysSoAndTheLateAnswerIsReadNext()
	{
		// A bare listener accepts the connection but never answers.
		TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
		silent.Start();
		Assert.True(m_Instrument.Open<NetController>("NET:127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port));
		m_Instrument.Controller.Timeout = 100;
		string text;
		Assert.False(m_Instrument.Query("model", out text));
		Assert.Equal(IoResultEnum.IoTimeout, m_Instrument.LastIoError);

		// The answer is sent only after the query timed out; the next Controller.Read still
		// returns it, without its newline.
		silent.AcceptSocket().Send(Encoding.ASCII.GetBytes("@0:?model:QCL1500\n"));
		byte[] late;
		Assert.Equal(IoResultEnum.IoSuccess, m_Instrument.Controller.Read(out late));
		Assert.Equal("@0:?model:QCL1500", Encoding.ASCII.GetString(late));
		silent.Stop();
	}
}
