/*
 * Exposes a laser current-source instrument as typed properties and commands. Each one maps to a
 * single quantity name passed to the inherited Get/Set, Query and Command helpers, so every
 * property access is a separate exchange with the device. The hardware limits are the exception:
 * GetInstrBounds reads them once into fields, and the capability properties return those cached
 * values. Close first undoes admin and remote modes according to the session flags, then hands
 * over to the base close. The nested enums decode the raw unsigned words read for privileges,
 * session, state, events and faults.
 */
using System;


using System.Net;
using System.Globalization;

namespace Fenlerio.Instrument.IO
{
	public class QCLInstrument : Instrument
	{
		public QCLInstrument()
		{

		}

		#region Protected Data

		/// <summary>
		/// Cached hardware limits. Only GetInstrBounds fills them, and until it succeeds they keep
		/// their default of zero.
		/// </summary>
		protected double m_IsetMax;
		protected double m_IlimMin;
		protected double m_IlimMax;
		protected double m_VlimMin;
		protected double m_VlimMax;
		protected double m_RcableMin;
		protected double m_RcableMax;

		#endregion

		#region Public Methods

		//cache instrument capabilities for later recall
		public override bool GetInstrBounds()
		{
			// The seven limits are read in order. If any read throws, the ones before it keep
			// their new values, the rest keep their old ones, and false is returned.
			bool bSuccess = false;
			try
			{
				IsetMax = GetReal("isetmax");
				IlimMin = GetReal("ilimmin");
				IlimMax = GetReal("ilimmax");
				VlimMin = GetReal("vlimmin");
				VlimMax = GetReal("vlimmax");
				RcableMin = GetReal("rcablemin");
				RcableMax = GetReal("rcablemax");
				bSuccess = true;
			}
			catch
			{
			}

			return bSuccess;
		}

		public override void Close()
		{
			try
			{
				// The flags are read once, before Revert or Local is sent, so both decisions use
				// the same snapshot even though those commands can change the session.
				SessionStateEnum ssf = SessionFlags;

				if (ssf.HasFlag(SessionStateEnum.SFL_ADMIN))
				{
					Revert();
				}
			
				// Only SFL_ANON is tested, so a session with that bit set never sends Local,
				// whatever its other bits are.
				if (!ssf.HasFlag(SessionStateEnum.SFL_ANON))
				{
					Local();	//force local if we're remote controlled
				}
			}
			catch
			{
			}

			// Any exception from the flag read, Revert or Local is swallowed above, so the base
			// close always runs.
			base.Close();
		}

		public bool Seize()
		{
			try
			{
				// An exception while querying counts as a refusal. SuperUser, CalMode and
				// SetPassword below have no such catch and let exceptions reach the caller.
				return Query("seize");
			}
			catch
			{
			}

			return false;
		}

		public void Local()
		{
			Command("local");
		}

		public bool SuperUser(string passwd)
		{
			return Query("suser", passwd);
		}

		public void NormalUser()
		{
			Command("nuser");
		}

		public bool CalMode(string passwd)
		{
			return Query("calmode", passwd);
		}

		public void Revert()
		{
			Command("revert");
		}

		public bool SetPassword(string passwd)
		{
			return Query("passwd", passwd);
		}

		/// <summary>
		/// The raw word is cast straight to PrivEnum, so bits with no named member survive the
		/// round trip; for example, 17 reads as PrivSetpoint | PrivOutput.
		/// </summary>
		public PrivEnum ChMod
		{
			get
			{
				return (PrivEnum)GetUint("chmod");
			}
			set
			{
				SetUint("chmod", (uint)value, true);
			}
		}

		#region Lock

		/// <summary>
		/// Success means only that Command returned without throwing; nothing is read back to
		/// confirm the lock.
		/// </summary>
		public bool Lock()
		{
			bool bSuccess = true;
			try
			{
				Command("lock");
			}
			catch
			{
				bSuccess = false;
			}

			return bSuccess;
		}

		public bool Unlock()
		{
			bool bSuccess = true;
			try
			{
				Command("unlock");
			}
			catch
			{
				bSuccess = false;
			}

			return bSuccess;
		}

		public bool IsPwdLocked
		{
			get
			{
				return GetBool("pwlock");
			}
		}

		#endregion

		#region Save and Recall

		public bool Save()
		{
			return Query("save");
		}

		public bool Recall()
		{
			return Query("recall");
		}

		public uint ProfileID
		{
			get
			{
				return GetUint("pnum");
			}
			set
			{
				SetUint("pnum", value, true);
			}
		}

		public string ProfileLine1
		{
			get
			{
				return GetString("pn1");
			}
			set
			{
				SetString("pn1", value);
			}
		}

		public string ProfileLine2
		{
			get
			{
				return GetString("pn2");
			}
			set
			{
				SetString("pn2", value);
			}
		}

		public double ProfileIset
		{
			get
			{
				return GetReal("pset");
			}
			set
			{
				SetReal("pset", value);
			}
		}

		public double ProfileIlim
		{
			get
			{
				return GetReal("pilim");
			}
			set
			{
				SetReal("pilim", value);
			}
		}

		public double ProfileVlim
		{
			get
			{
				return GetReal("pvlim");
			}
			set
			{
				SetReal("pvlim", value);
			}
		}

		public double ProfileRcbl
		{
			get
			{
				return GetReal("prcbl");
			}
			set
			{
				SetReal("prcbl", value);
			}
		}

		public double ProfileStart
		{
			get
			{
				return GetReal("pstart");
			}
			set
			{
				SetReal("pstart", value);
			}
		}

		public double ProfileStop
		{
			get
			{
				return GetReal("pstop");
			}
			set
			{
				SetReal("pstop", value);
			}
		}

		public double ProfileStep
		{
			get
			{
				return GetReal("pstep");
			}
			set
			{
				SetReal("pstep", value);
			}
		}

		public double ProfileWait
		{
			get
			{
				return GetReal("pwait");
			}
			set
			{
				SetReal("pwait", value);
			}
		}

		public uint ProfileFlags
		{
			get
			{
				return GetUint("pflags");
			}
			set
			{
				SetUint("pflags", value, true);
			}
		}

		#endregion

		#region Network Config

		public IPAddress NetworkAddr
		{
			get
			{
				// IPAddress.Parse throws FormatException if the instrument's string is not an
				// address. The setter sends the address's standard text form, such as
				// 192.168.1.10.
				return IPAddress.Parse(GetString("netaddr"));
			}
			set
			{
				SetString("netaddr", value.ToString());
			}
		}

		public IPAddress NetworkMask
		{
			get
			{
				return IPAddress.Parse(GetString("netmask"));
			}
			set
			{
				SetString("netmask", value.ToString());
			}
		}

		public IPAddress NetworkGateway
		{
			get
			{
				return IPAddress.Parse(GetString("netgw"));
			}
			set
			{
				SetString("netgw", value.ToString());
			}
		}

		public ulong NetworkMACAddr
		{
			get
			{
				// The reply is parsed as plain hexadecimal with no 0x prefix, using a fixed en-US
				// culture so the result does not depend on the machine's regional settings.
				return ulong.Parse(GetString("nethw"), System.Globalization.NumberStyles.HexNumber, new System.Globalization.CultureInfo("en-US"));
			}
			set
			{
				// X12 pads to twelve upper-case hex digits, so 0x1A2B3C4D5 is sent as
				// 0001A2B3C4D5, which the getter parses back to the same value.
				SetString("nethw", value.ToString("X12"));
			}
		}

		#endregion

		#region Status

		/// <summary>
		/// StateFlags and StateEvents share the InstrStateFlags bit layout but are read from
		/// different quantities, state and sysev.
		/// </summary>
		public InstrStateFlags StateFlags
		{
			get
			{
				return (InstrStateFlags)GetUint("state");
			}
		}

		public InstrStateFlags StateEvents
		{
			get
			{
				return (InstrStateFlags)GetUint("sysev");
			}
		}

		public SessionStateEnum SessionFlags
		{
			get
			{
				return (SessionStateEnum)GetUint("appfl");
			}
		}

		public AppStateFlags AppEvents
		{
			get
			{
				return (AppStateFlags)GetUint("appev");
			}
		}

		/// <summary>
		/// A fault is a single code rather than a set of flags, so the raw value is cast to one
		/// InstrFaultEnum member.
		/// </summary>
		public InstrFaultEnum Fault
		{
			get
			{
				return (InstrFaultEnum)GetUint("fault");
			}
		}

		#endregion

		#region IV sweep

		public double VIStart
		{
			get
			{
				return GetReal("vistart");
			}
			set
			{
				SetReal("vistart", value);
			}
		}

		public double VIStop
		{
			get
			{
				return GetReal("vistop");
			}
			set
			{
				SetReal("vistop", value);
			}
		}

		public double VIStep
		{
			get
			{
				return GetReal("vistep");
			}
			set
			{
				SetReal("vistep", value);
			}
		}

		public double VIWait
		{
			get
			{
				return GetReal("viwait");
			}
			set
			{
				SetReal("viwait", value);
			}
		}

		#endregion

		#region Operation

		public double Iset
		{
			get
			{
				return GetReal("set");
			}
			set
			{
				SetReal("set", value);
			}
		}

		public double Ilim
		{
			get
			{
				return GetReal("ilim");
			}
			set
			{
				SetReal("ilim", value);
			}
		}

		public double Vlim
		{
			get
			{
				return GetReal("vlim");
			}
			set
			{
				SetReal("vlim", value);
			}
		}

		/// <summary>
		/// Smon, Imon, Vmon and VlimMon have no setter; they are readback values fetched from the
		/// instrument on every access.
		/// </summary>
		public double Smon
		{
			get
			{
				return GetReal("smon");
			}
		}

		public double Imon
		{
			get
			{
				return GetReal("imon");
			}
		}

		public double Vmon
		{
			get
			{
				return GetReal("vmon");
			}
		}

		public double VlimMon
		{
			get
			{
				return GetReal("vlimmon");
			}
		}

		public double Rcable
		{
			get
			{
				return GetReal("rcable");
			}
			set
			{
				SetReal("rcable", value);
			}
		}

		#endregion

		#region Monitoring

		/// <summary>
		/// The monitor readings below are read-only, and each access is a fresh query rather than a
		/// cached value.
		/// </summary>
		public double Tmon1
		{
			get
			{
				return GetReal("tmon1");
			}
		}

		public double Tmon2
		{
			get
			{
				return GetReal("tmon2");
			}
		}

		public double VsMonP5
		{
			get
			{
				return GetReal("vsmonp5");
			}
		}

		public double VsMonP15
		{
			get
			{
				return GetReal("vsmonp15");
			}
		}

		public double VsMonN15
		{
			get
			{
				return GetReal("vsmonn15");
			}
		}

		#endregion

		#region Output / Power

		public bool Enable
		{
			get
			{
				return GetBool("lde");
			}
			set
			{
				SetBool("lde", value);
			}
		}

		public bool Power
		{
			get
			{
				return GetBool("pse");
			}
			set
			{
				SetBool("pse", value);
			}
		}

		public double Delay
		{
			get
			{
				return GetReal("delay");
			}
			set
			{
				SetReal("delay", value);
			}
		}

		#endregion

		#region Hardware Capabilities

		/// <summary>
		/// Returns the value cached by GetInstrBounds without contacting the instrument. The
		/// protected setter keeps code outside the class hierarchy from changing it.
		/// </summary>
		public double IsetMax
		{
			get
			{
				return m_IsetMax;
			}

			protected set
			{
				m_IsetMax = value;
			}
		}

		public double IlimMin
		{
			get
			{
				return m_IlimMin;
			}

			protected set
			{
				m_IlimMin = value;
			}
		}

		public double IlimMax
		{
			get
			{
				return m_IlimMax;
			}

			protected set
			{
				m_IlimMax = value;
			}
		}

		public double VlimMin
		{
			get
			{
				return m_VlimMin;
			}

			protected set
			{
				m_VlimMin = value;
			}
		}

		public double VlimMax
		{
			get
			{
				return m_VlimMax;
			}

			protected set
			{
				m_VlimMax = value;
			}
		}

		public double RcableMin
		{
			get
			{
				return m_RcableMin;
			}

			protected set
			{
				m_RcableMin = value;
			}
		}

		public double RcableMax
		{
			get
			{
				return m_RcableMax;
			}

			protected set
			{
				m_RcableMax = value;
			}
		}

		#endregion

		#region Calibration Parameters

		/// <summary>
		/// Calibration values come in M, B and Hw groups for each channel. The Hw values for
		/// VlimMon, Smon, Imon and Vmon can only be read, while IsetHw and IlimHw can also be
		/// written.
		/// </summary>
		public double IsetM
		{
			get
			{
				return GetReal("setm");
			}

			set
			{
				SetReal("setm", value);
			}
		}

		public double IsetB
		{
			get
			{
				return GetReal("setb");
			}

			set
			{
				SetReal("setb", value);
			}
		}

		public uint IsetHw
		{
			get
			{
				return GetUint("sethw");
			}

			set
			{
				SetUint("sethw", value, true);
			}
		}

		public double IlimVf
		{
			get
			{
				return GetReal("ilimvf");
			}

			set
			{
				SetReal("ilimvf", value);
			}
		}

		public double IlimM
		{
			get
			{
				return GetReal("ilimm");
			}

			set
			{
				SetReal("ilimm", value);
			}
		}

		public double IlimB
		{
			get
			{
				return GetReal("ilimb");
			}

			set
			{
				SetReal("ilimb", value);
			}
		}

		public uint IlimHw
		{
			get
			{
				return GetUint("ilimhw");
			}

			set
			{
				SetUint("ilimhw", value, true);
			}
		}

		public double VlimMonM
		{
			get
			{
				return GetReal("vlimmonm");
			}

			set
			{
				SetReal("vlimmonm", value);
			}
		}

		public double VlimMonB
		{
			get
			{
				return GetReal("vlimmonb");
			}

			set
			{
				SetReal("vlimmonb", value);
			}
		}

		public uint VlimMonHw
		{
			get
			{
				return GetUint("vlimmonhw");
			}
		}

		public double SmonM
		{
			get
			{
				return GetReal("smonm");
			}

			set
			{
				SetReal("smonm", value);
			}
		}

		public double SmonB
		{
			get
			{
				return GetReal("smonb");
			}

			set
			{
				SetReal("smonb", value);
			}
		}

		public uint SmonHw
		{
			get
			{
				return GetUint("smonhw");
			}
		}

		public double ImonM
		{
			get
			{
				return GetReal("imonm");
			}

			set
			{
				SetReal("imonm", value);
			}
		}

		public double ImonB
		{
			get
			{
				return GetReal("imonb");
			}

			set
			{
				SetReal("imonb", value);
			}
		}

		public double ImonHw
		{
			get
			{
				return GetUint("imonhw");
			}
		}

		public double VmonM
		{
			get
			{
				return GetReal("vmonm");
			}

			set
			{
				SetReal("vmonm", value);
			}
		}

		public double VmonB
		{
			get
			{
				return GetReal("vmonb");
			}

			set
			{
				SetReal("vmonb", value);
			}
		}

		public uint VmonHw
		{
			get
			{
				return GetUint("vmonhw");
			}
		}

		#endregion
		#endregion

		#region Priviledge Enumerations

		/// <summary>
		/// One bit per privilege, from bit 0 to bit 9; combine members with | to build the word
		/// written through ChMod.
		/// </summary>
		[Flags]
		public enum PrivEnum : uint
		{
			PrivNone = 0,
			PrivSetpoint = (1 << 0),
			PrivILimit = (1 << 1),
			PrivVLimit = (1 << 2),
			PrivRCable = (1 << 3),
			PrivOutput = (1 << 4),
			PrivPower = (1 << 5),
			PrivVIScan = (1 << 6),
			PrivSave = (1 << 7),
			PrivRecall = (1 << 8),
			PrivDelay = (1 << 9)
		}

		#endregion

		#region Session Management Enumerations

		/// <summary>
		/// Close relies on SFL_ADMIN and SFL_ANON to decide whether to send Revert and Local.
		/// </summary>
		[Flags]
		public enum SessionStateEnum : uint
		{
			SFL_NONE = 0,
			SFL_ANON = (1 << 0),			//absolute zero UI visibility
			SFL_CONTROL = (1 << 1),			//controller can write high-level things like privilege
			SFL_SUPER = (1 << 2),			//supervisor can write anything
			SFL_ADMIN = (1 << 3)			//administrator can change ACLs
		}

		[Flags]
		public enum InstrStateFlags : uint
		{
			STATE_NONE = 0,
			LASER_ON = (1 << 0),			//sampled output enable
			LOAD_PS_ON = (1 << 1),			//is the load side PS on?
			SIGNAL_PS_ON = (1 << 2),		//is the signal side PS on
			ADC_IMON_CAL_OK = (1 << 3),
			ADC_ISET_MON_CAL_OK = (1 << 4),
			DAC_SETPT_RDY = (1 << 5),
			MANF_USB_RDY = (1 << 6),
			DISP_I2C_RESET = (1 << 7),
			DISP_I2C_RDY = (1 << 8),
			I2C_DAC_RDY = (1 << 9),
			INTERLOCKS_OK = (1 << 10),
			DISPLAY_RDY = (1 << 11),
			POWER_BUTTON = (1 << 12),
			INSTRUMENT_ON = (1 << 13),
			KEY_SWITCH = (1 << 14),
			ENABLE_BUTTON = (1 << 15),
			ACTIVE_INTERLOCK = (1 << 16),
			K1_NO = (1 << 17),
			OC_LOAD = (1 << 18),
			FAN_ON = (1 << 19),
			DB9_INTERLOCK = (1 << 20),
			REMOTE_FAN_CONTROL = (1 << 21),
			IMON_RELAY = (1 << 22),
			REMOTE_FAN_ENABLE = (1 << 23),
			SAFE_TO_TURN_ON = (1 << 24),
			INSTRUMENT_WAS_ON = (1 << 25),
			AUX_CNTRL_INTERLOCK = (1 << 26),
			IN_REMOTE_MODE = (1 << 27),
			USB_DRIVE_RDY = (1 << 28),
			INSTRUMENT_RDY = (1 << 29),
			LOCAL_EN_BUTN = (1 << 30),
			/// <summary>
			/// The 1u is needed here: 1 &lt;&lt; 31 as an int is negative and cannot be a constant
			/// of a uint-based enum.
			/// </summary>
			LOCAL_PWR_BUTN = (1u << 31),
		}

		[Flags]
		public enum AppStateFlags : uint
		{
			AEV_NONE = 0,
			AEV_SETPOINT = (1 << 0),
			AEV_ILIMIT = (1 << 1),
			AEV_VLIMIT = (1 << 2),
			AEV_INTERLOCK = (1 << 3),
			AEV_PSE = (1 << 4),
			AEV_LDE = (1 << 5),
			AEV_FAN = (1 << 6),
			AEV_ILIMEN = (1 << 7),
			AEV_RCABLE = (1 << 8),
			AEV_DELAY = (1 << 9),
			AEV_CONTROL = (1 << 12),		//actually, this is unused: control is an attribute, unrelated to setting values
			
			/// <summary>
			/// Bits 10, 11, 13 and 14 have no member; AEV_FAULT and AEV_INLIMIT sit at bits 15 and
			/// 16.
			/// </summary>
			AEV_FAULT = (1 << 15),
			AEV_INLIMIT = (1 << 16)
		}

		#endregion

		#region Fault Enumerations

		/// <summary>
		/// Values count up from FAULT_NONE = 0 to FAULT_SETTLE = 11, and Fault casts the raw code
		/// directly, so inserting or reordering members would change which code each name matches.
		/// </summary>
		public enum InstrFaultEnum : uint
		{
			FAULT_NONE,			//no fault
			FAULT_PLUS5,		//inst +5V fault
			FAULT_PLUS15,		//inst +15V fault
			FAULT_MINUS15,		//inst -15V fault
			FAULT_TEMP1_HARD,	//laser temp 1 hard fault
			FAULT_TEMP2_HARD,	//laser temp 2 hard fault
			FAULT_TEMP1_SOFT,	//laser temp 1 soft fault

			FAULT_TEMP2_SOFT,	//laser temp 2 soft fault
			FAULT_SURGE,		//surge current fault
			FAULT_LOAD_OPEN,	//load open circuit fault
			FAULT_LOAD_SHORT,	//load short circuit fault
			FAULT_SETTLE,		//laser current settle fault
		}

		#endregion
	}
}
