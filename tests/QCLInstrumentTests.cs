/*
 * Tests QCLInstrument against an InstrumentStandIn loaded from the first data file: the
 * constructor opens it over loopback and Dispose closes it before stopping the server, so each
 * test starts on an open instrument. The cases cover bounds read at open, write and read-back of
 * every setting, decoding of monitors and status registers, password and privilege commands, and
 * the release commands Close sends according to the session flags.
 */
using System;
using System.Linq;
using System.Net;
using Fenlerio.Instrument.IO;
using Fenlerio.StandIn;
using Xunit;

/// <summary>QCLInstrument against an instrument stand-in on loopback (stubs/instrument/qcl1.txt).</summary>
public class QCLInstrumentTests : IDisposable
{
	private readonly InstrumentStandIn m_StandIn = StandIns.StartInstrument();
	private readonly QCLInstrument m_Qcl = new QCLInstrument();

	public QCLInstrumentTests()
	{
		Assert.True(m_Qcl.OpenEx("NET:127.0.0.1:" + m_StandIn.Port));
	}

	public void Dispose()
	{
		m_Qcl.Close();
		m_StandIn.Stop();
	}

	[Fact]
	public void OpenCachesTheHardwareBounds()
	{
		// Changed after open, yet IsetMax still reads 1.5, so the bounds are the values read when
		// opening.
		m_StandIn.Set("isetmax", "9.000000");
		Assert.Equal(new[] { 1.5, 0.01, 1.6, 0.5, 20.0, 0.0, 2.0 },
			new[] { m_Qcl.IsetMax, m_Qcl.IlimMin, m_Qcl.IlimMax, m_Qcl.VlimMin, m_Qcl.VlimMax, m_Qcl.RcableMin, m_Qcl.RcableMax });
	}

	[Fact]
	public void SettingsAreWrittenAndReadBack()
	{
		m_Qcl.Iset = 0.75;
		m_Qcl.Ilim = 1.25;
		m_Qcl.Vlim = 12.5;
		m_Qcl.Rcable = 0.5;
		m_Qcl.Delay = 3;
		m_Qcl.Enable = true;
		m_Qcl.Power = false;
		m_Qcl.VIStart = 0.1;
		m_Qcl.VIStop = 0.9;
		m_Qcl.VIStep = 0.05;
		m_Qcl.VIWait = 20;
		Assert.Equal(new object[] { 0.75, 1.25, 12.5, 0.5, 3.0, true, false, 0.1, 0.9, 0.05, 20.0 },
			new object[] { m_Qcl.Iset, m_Qcl.Ilim, m_Qcl.Vlim, m_Qcl.Rcable, m_Qcl.Delay, m_Qcl.Enable, m_Qcl.Power,
				m_Qcl.VIStart, m_Qcl.VIStop, m_Qcl.VIStep, m_Qcl.VIWait });
		// Enable is stored under lde as 1.
		Assert.Equal("1", m_StandIn.Get("lde"));

		m_Qcl.ProfileID = 3;
		m_Qcl.ProfileLine1 = "Cold";
		m_Qcl.ProfileLine2 = "Start";
		m_Qcl.ProfileIset = 0.3;
		m_Qcl.ProfileIlim = 0.8;
		m_Qcl.ProfileVlim = 10;
		m_Qcl.ProfileRcbl = 0.2;
		m_Qcl.ProfileStart = 0.05;
		m_Qcl.ProfileStop = 0.6;
		m_Qcl.ProfileStep = 0.02;
		m_Qcl.ProfileWait = 40;
		m_Qcl.ProfileFlags = 5;
		Assert.True(m_Qcl.Save());
		Assert.True(m_Qcl.Recall());
		Assert.Equal(new object[] { 3u, "Cold", "Start", 0.3, 0.8, 10.0, 0.2, 0.05, 0.6, 0.02, 40.0, 5u },
			new object[] { m_Qcl.ProfileID, m_Qcl.ProfileLine1, m_Qcl.ProfileLine2, m_Qcl.ProfileIset, m_Qcl.ProfileIlim,
				m_Qcl.ProfileVlim, m_Qcl.ProfileRcbl, m_Qcl.ProfileStart, m_Qcl.ProfileStop, m_Qcl.ProfileStep,
				m_Qcl.ProfileWait, m_Qcl.ProfileFlags });
		// Save and Recall each send their command once, in this order.
		Assert.Equal(new[] { "!save", "!recall" }, m_StandIn.Received.Where(r => r == "!save" || r == "!recall"));

		m_Qcl.NetworkAddr = IPAddress.Parse("192.0.2.60");
		m_Qcl.NetworkMask = IPAddress.Parse("255.255.0.0");
		m_Qcl.NetworkGateway = IPAddress.Parse("192.0.2.254");
		m_Qcl.NetworkMACAddr = 0x1A2B;
		// The MAC address is written as twelve hex digits without a prefix.
		Assert.Equal("000000001A2B", m_StandIn.Get("nethw"));
		Assert.Equal(new object[] { "192.0.2.60", "255.255.0.0", "192.0.2.254", 0x1A2BUL },
			new object[] { m_Qcl.NetworkAddr.ToString(), m_Qcl.NetworkMask.ToString(), m_Qcl.NetworkGateway.ToString(), m_Qcl.NetworkMACAddr });

		m_Qcl.IsetM = 1.01;
		m_Qcl.IsetB = -0.002;
		m_Qcl.IsetHw = 0x8100;
		m_Qcl.IlimVf = 0.4;
		m_Qcl.IlimM = 0.99;
		m_Qcl.IlimB = 0.001;
		m_Qcl.IlimHw = 0xA100;
		m_Qcl.VlimMonM = 1.02;
		m_Qcl.VlimMonB = 0.01;
		m_Qcl.SmonM = 0.98;
		m_Qcl.SmonB = 0.003;
		m_Qcl.ImonM = 1.03;
		m_Qcl.ImonB = -0.001;
		m_Qcl.VmonM = 0.97;
		m_Qcl.VmonB = 0.02;
		Assert.Equal("0x00008100", m_StandIn.Get("sethw"));
		// VlimMonHw, SmonHw, ImonHw and VmonHw are not set above; their values come from the data
		// file, and ImonHw reads as a double.
		Assert.Equal(new object[] { 1.01, -0.002, 0x8100u, 0.4, 0.99, 0.001, 0xA100u, 1.02, 0.01, 0x7000u, 0.98, 0.003, 0x4000u,
				1.03, -0.001, (double)0x4100, 0.97, 0.02, 0x5200u },
			new object[] { m_Qcl.IsetM, m_Qcl.IsetB, m_Qcl.IsetHw, m_Qcl.IlimVf, m_Qcl.IlimM, m_Qcl.IlimB, m_Qcl.IlimHw,
				m_Qcl.VlimMonM, m_Qcl.VlimMonB, m_Qcl.VlimMonHw, m_Qcl.SmonM, m_Qcl.SmonB, m_Qcl.SmonHw,
				m_Qcl.ImonM, m_Qcl.ImonB, m_Qcl.ImonHw, m_Qcl.VmonM, m_Qcl.VmonB, m_Qcl.VmonHw });
	}

	[Fact]
	public void MonitorsAndStatusReadTheInstrument()
	{
		Assert.Equal(new[] { 0.2498, 0.2495, 11.204, 15.01, 21.5, 22.25, 5.01, 15.02, -14.98 },
			new[] { m_Qcl.Smon, m_Qcl.Imon, m_Qcl.Vmon, m_Qcl.VlimMon, m_Qcl.Tmon1, m_Qcl.Tmon2, m_Qcl.VsMonP5, m_Qcl.VsMonP15, m_Qcl.VsMonN15 });

		// The registers are set as hex text and read back as flag enums; fault is decimal text.
		m_StandIn.Set("state", "0x08000401");
		m_StandIn.Set("sysev", "0x00000004");
		m_StandIn.Set("appev", "0x00008001");
		m_StandIn.Set("fault", "9");
		Assert.Equal(QCLInstrument.InstrStateFlags.IN_REMOTE_MODE | QCLInstrument.InstrStateFlags.INTERLOCKS_OK | QCLInstrument.InstrStateFlags.LASER_ON, m_Qcl.StateFlags);
		Assert.Equal(QCLInstrument.InstrStateFlags.SIGNAL_PS_ON, m_Qcl.StateEvents);
		Assert.Equal(QCLInstrument.AppStateFlags.AEV_FAULT | QCLInstrument.AppStateFlags.AEV_SETPOINT, m_Qcl.AppEvents);
		Assert.Equal(QCLInstrument.InstrFaultEnum.FAULT_LOAD_OPEN, m_Qcl.Fault);
		// SessionFlags is not set here, so it comes from the appfl value in the data file.
		Assert.Equal(QCLInstrument.SessionStateEnum.SFL_CONTROL, m_Qcl.SessionFlags);
	}

	[Fact]
	public void PrivilegesAndLocksGoThroughTheInstrument()
	{
		Assert.True(m_Qcl.Seize());
		Assert.False(m_Qcl.SuperUser("wrong"));
		// A refused password shows as a false result with RPC_PASSWD in LastEndCode.
		Assert.Equal(Instrument.EndCodeEnum.RPC_PASSWD, m_Qcl.LastEndCode);
		Assert.True(m_Qcl.SuperUser("lorderel"));
		Assert.False(m_Qcl.CalMode("wrong"));
		Assert.True(m_Qcl.CalMode("lorderel"));
		Assert.True(m_Qcl.SetPassword("n3w"));
		// After SetPassword the old password no longer works and the new one does.
		Assert.False(m_Qcl.SuperUser("lorderel"));
		Assert.True(m_Qcl.SuperUser("n3w"));
		m_Qcl.NormalUser();
		m_Qcl.Revert();
		m_Qcl.Local();

		m_Qcl.ChMod = QCLInstrument.PrivEnum.PrivSetpoint | QCLInstrument.PrivEnum.PrivOutput;
		// The privilege mask is written as eight-digit hex.
		Assert.Equal("0x00000011", m_StandIn.Get("chmod"));
		Assert.Equal(QCLInstrument.PrivEnum.PrivSetpoint | QCLInstrument.PrivEnum.PrivOutput, m_Qcl.ChMod);

		Assert.True(m_Qcl.Lock());
		// Set directly on the server; IsPwdLocked still sees it, so it reads the instrument rather
		// than a cached value.
		m_StandIn.Set("pwlock", "1");
		Assert.True(m_Qcl.IsPwdLocked);
		Assert.True(m_Qcl.Unlock());
		// Only commands without arguments are kept, since password commands carry one after a
		// colon, and they must arrive in this order.
		Assert.Equal(new[] { "!seize", "!nuser", "!revert", "!local", "!lock", "!unlock" },
			m_StandIn.Received.Where(r => r.StartsWith("!") && !r.Contains(":")));
	}

	/// <summary>
	/// Close first reads appfl, then sends releases: the cases agree with flag 0x8 giving !revert
	/// and 0x2 giving !local, both together sending !revert first, and 0x1 alone sending nothing.
	/// </summary>
	[Theory]
	[InlineData("0x00000002", new[] { "!local" })]
	[InlineData("0x0000000A", new[] { "!revert", "!local" })]
	[InlineData("0x00000009", new[] { "!revert" })]
	[InlineData("0x00000001", new string[0])]
	public void CloseReleasesWhatTheSessionHolds(string sessionFlags, string[] released)
	{
		m_StandIn.Set("appfl", sessionFlags);
		int before = m_StandIn.Received.Count;
		m_Qcl.Close();
		// Close ends the session even when there is nothing to release.
		Assert.False(m_Qcl.IsOpen);
		Assert.Equal(new[] { "?appfl" }.Concat(released), m_StandIn.Received.Skip(before));
	}
}
