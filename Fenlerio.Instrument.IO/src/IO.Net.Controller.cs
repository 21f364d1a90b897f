using System;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Collections.Generic;

namespace Fenlerio.Instrument.IO
{
	/// <summary>
	/// TCP link to one instrument. Commands go out newline-terminated and each reply is cut at its
	/// first line terminator; UDP broadcast finds units to open.
	/// </summary>
	public class NetController : IController
	{
		private const string STR_CONTROLLER = "Network";
		private const string STR_ID = "NET";
		private const int DEFAULT_BUFFER_SIZE = 64;
		private const int DEFAULT_TIMEOUT = 2000;			//ms
		private const int DEFAULT_RETRIES = 3;
		private const int DEFAULT_PORT_REMOTE = 2200;

		protected int m_Retries;
		protected int m_Timeout;
		protected string m_Path;
		protected Socket m_Instr;
		protected IPEndPoint m_RemoteEP;
		protected IAsyncResult m_PendingRead;

		//path format is ID:host[:port]
		protected bool m_ParsePath(string pth, out IPAddress addr, out int port)
		{
			addr = null;
			port = DEFAULT_PORT_REMOTE;

			// Limiting the split to 3 keeps anything after the second colon in the port token, so
			// "NET:host:1:2" fails the int parse rather than being silently truncated.
			string[] toks = pth.Split(":".ToCharArray(), 3);
			if (toks.Length < 2) return false;
			if (toks[0] != ControllerID) return false;

			string host = toks[1];
			// Without a port token the out value stays DEFAULT_PORT_REMOTE, set before the split;
			// a failed TryParse overwrites it with zero, but the method then returns false.
			if (toks.Length == 3 && !int.TryParse(toks[2], out port)) return false;

			addr = null;
			if (!IPAddress.TryParse(host, out addr))
			{
				//not a literal address, try to resolve it
				try
				{
					// Only the first IPv4 result is used, because the socket opened later is
					// always InterNetwork; a name that resolves only to IPv6 or fails DNS makes
					// the path invalid.
					IPAddress[] candidates = Dns.GetHostAddresses(host);
					foreach (IPAddress candidate in candidates)
					{
						if (candidate.AddressFamily == AddressFamily.InterNetwork)
						{
							addr = candidate;
							break;
						}
					}
				}
				catch
				{
				}

				if (addr == null) return false;
			}
			else if (addr.AddressFamily != AddressFamily.InterNetwork)
			{
				return false;
			}

			return true;
		}

		public NetController()
		{
			m_Path = string.Empty;
			m_Retries = DEFAULT_RETRIES;
			m_Timeout = DEFAULT_TIMEOUT;
			m_Instr = null;
		}

		public int DefaultPort
		{
			get
			{
				return DEFAULT_PORT_REMOTE;
			}
		}

		public int Retries
		{
			get
			{
				return m_Retries;
			}
			set
			{
				m_Retries = value;
			}
		}

		public int Timeout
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

		public string ControllerName
		{
			get
			{
				return STR_CONTROLLER;
			}
		}

		public static string StaticControllerName
		{
			get
			{
				return STR_CONTROLLER;
			}
		}

		public string ControllerID
		{
			get
			{
				return STR_ID;
			}
		}

		public static string StaticControllerID
		{
			get
			{
				return STR_ID;
			}
		}

		public bool IsOpen
		{
			get
			{
				if (m_Instr == null) return false;
				return m_Instr.Connected;
			}
		}

		public string Path
		{
			get
			{
				if (IsOpen) return m_Path;
				return string.Empty;
			}
		}

		public bool IsPathMine(string p)
		{
			// Only the prefix is checked, not the colon after it; m_ParsePath does the full check
			// when Open is called.
			return p.StartsWith(ControllerID);
		}

		/// <summary>
		/// Runs a broadcast discovery on each up IPv4 interface in turn, so a call takes about
		/// DEFAULT_DISCOVERY_PERIOD per interface, for example 3 interfaces give about 3 s.
		/// </summary>
		public IInstrInfo[] Enumerate()
		{
			List<IInstrInfo> result = new List<IInstrInfo>();

			foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (Discovery.IsValidInterface(network))
				{
					Discovery disc = new Discovery(network);
					IInstrInfo[] found = disc.Detect();
					if (found != null)
					{
						result.AddRange(found);
					}
				}
			}

			return result.ToArray();
		}

		public IoResultEnum Write(byte[] tx)
		{
			IoResultEnum result = IoResultEnum.IoSuccess;
			if (!IsOpen) return IoResultEnum.IoClosed;

			try
			{
				//terminate the command with a newline
				byte[] packet = new byte[tx.Length + 1];
				tx.CopyTo(packet, 0);
				packet[packet.Length - 1] = (byte)'\n';

				IAsyncResult sendResult = m_Instr.BeginSend(packet, 0, packet.Length, SocketFlags.None, null, null);
				// On timeout the send is left pending and IoTimeout is returned; the caller
				// decides whether to retry.
				if (sendResult.AsyncWaitHandle.WaitOne(m_Timeout))
				{
					m_Instr.EndSend(sendResult);
				}
				else
				{
					result = IoResultEnum.IoTimeout;
				}
			}
			catch
			{
				result = IoResultEnum.IoWriteError;
			}

			return result;
		}

		public IoResultEnum Read(out byte[] rx)
		{
			IoResultEnum result = IoResultEnum.IoSuccess;
			rx = null;
			if (!IsOpen) return IoResultEnum.IoClosed;

			try
			{
				// One receive of at most 64 bytes; a longer reply, or one split across TCP
				// segments, is not reassembled here.
				byte[] buf = new byte[DEFAULT_BUFFER_SIZE];
				// A receive left pending by a Read that timed out is waited on again, so a late
				// reply is not lost; its buffer is the receive's state.
				IAsyncResult recvResult = m_PendingRead ?? m_Instr.BeginReceive(buf, 0, buf.Length, SocketFlags.None, null, buf);
				buf = (byte[])recvResult.AsyncState;
				m_PendingRead = null;
				// On timeout the receive is left pending and IoTimeout is returned, as in Write.
				if (recvResult.AsyncWaitHandle.WaitOne(m_Timeout))
				{
					int nRead = m_Instr.EndReceive(recvResult);

					//response ends at the first line terminator or null
					int len = 0;
					for (; len < nRead; len++)
					{
						byte ch = buf[len];
						if (ch == (byte)'\n' || ch == (byte)'\r' || ch == 0) break;
					}

					rx = new byte[len];
					for (int i = 0; i < len; i++)
					{
						rx[i] = buf[i];
					}
				}
				else
				{
					m_PendingRead = recvResult;
					result = IoResultEnum.IoTimeout;
				}
			}
			catch
			{
				result = IoResultEnum.IoReadError;
			}

			return result;
		}

		public bool Open(string Path)
		{
			// Opening an already open controller fails instead of reconnecting, so Close must be
			// called before switching instruments.
			if (IsOpen) return false;

			IPAddress addr;
			int port;
			if (!m_ParsePath(Path, out addr, out port)) return false;

			try
			{
				m_RemoteEP = new IPEndPoint(addr, port);
				m_Instr = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				IAsyncResult connResult = m_Instr.BeginConnect(m_RemoteEP, null, null);
				if (connResult.AsyncWaitHandle.WaitOne(m_Timeout))
				{
					m_Instr.EndConnect(connResult);
					// m_Path is set only after the connect completes, so Path never reports a
					// target that failed to open.
					m_Path = Path;
				}
				else
				{
					Close();
				}
			}
			catch
			{
				Close();
			}

			return IsOpen;
		}

		public void Close()
		{
			if (m_Instr != null)
			{
				m_Instr.Close();
				m_Instr = null;
			}
			// Safe to call repeatedly; a socket that never connected is closed too.
			m_RemoteEP = null;
			m_PendingRead = null;
		}

		/// <summary>
		/// One UDP discovery round on a single interface: broadcast the query once, then collect
		/// every reply that arrives within the discovery period.
		/// </summary>
		protected class Discovery
		{
			public const int DEFAULT_PORT_DISC_REMOTE = 4242;
			public const int DEFAULT_PORT_DISC_LOCAL = 2424;
			public const int DEFAULT_DISCOVERY_PERIOD = 1000;		//ms

			// lorderel:who-are-you?
			// lorderel-whoami:name:type:serial:time
			private const string STR_QUERY = "lorderel:who-are-you?";
			private const string STR_RESP_PREFIX = "lorderel-whoami";

			private NetworkInterface m_Network;

			public Discovery(NetworkInterface network)
			{
				m_Network = network;
			}

			public IInstrInfo[] Detect()
			{
				List<IInstrInfo> result = new List<IInstrInfo>();
				UnicastIPAddressInformationCollection uics;
				DateTime discover_start;

				// Each found unit is tied to a fresh, unopened controller, so opening one from the
				// list does not share a socket with the others.
				NetController owner = new NetController();
				IPAddress discBcastAddr = null;		//discover by sending packets to this addr
				IPAddress discSrcAddr = null;			//discover by listening on this address

				//get our relevant broadcast address
				uics = m_Network.GetIPProperties().UnicastAddresses;
				for (int i = 0; i < uics.Count; i++)
				{
					UnicastIPAddressInformation uic = uics[i];
					if (uic.Address.AddressFamily == AddressFamily.InterNetwork)
					{
						uint addr = BitConverter.ToUInt32(uic.Address.GetAddressBytes(), 0);
						uint mask = BitConverter.ToUInt32(uic.IPv4Mask.GetAddressBytes(), 0);
						discSrcAddr = uic.Address;
						discBcastAddr = new IPAddress(addr | ~mask);		//CIDR network broadcast
						// Only the first IPv4 address on the interface is probed; any other
						// subnets on it are not searched.
						break;
					}
				}
				if(discBcastAddr == null || discSrcAddr == null)
				{
					return result.ToArray();
				}

				//now do the detection
				Socket sockSendBcast = null;
				Socket sockRecvDisc = null;
				try
				{
					byte[] query = System.Text.Encoding.ASCII.GetBytes(STR_QUERY);

					//create new sockets
					sockSendBcast = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
					sockRecvDisc = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

					//listening socket (for responses)
					sockRecvDisc.Bind(new IPEndPoint(discSrcAddr, DEFAULT_PORT_DISC_LOCAL));

					//first send the broadcast packet and record the time
					sockSendBcast.EnableBroadcast = true;
					sockSendBcast.SendTo(query, new IPEndPoint(discBcastAddr, DEFAULT_PORT_DISC_REMOTE));
					// The period counts from when the query is sent, so a reply received late in
					// the window can make the last wait run up to one extra period.
					discover_start = DateTime.Now;

					do
					{
						byte[] resp = new byte[DEFAULT_BUFFER_SIZE];
						IPEndPoint srcEP = new IPEndPoint(IPAddress.Any, DEFAULT_PORT_DISC_LOCAL);
						EndPoint epTemp = srcEP;

						//keep listening for a broadcast until time expires
						IAsyncResult recvResult = sockRecvDisc.BeginReceiveFrom(resp, 0, resp.Length,
							SocketFlags.None, ref epTemp, null, null);
						if (recvResult.AsyncWaitHandle.WaitOne(DEFAULT_DISCOVERY_PERIOD))
						{
							int nRead = sockRecvDisc.EndReceiveFrom(recvResult, ref epTemp);

							// The locator holds no port, so opening it uses DEFAULT_PORT_REMOTE.
							string loc_str = string.Format("{0}:{1}", NetController.STR_ID,
								((IPEndPoint)epTemp).Address.ToString());
							string raw_resp = System.Text.Encoding.ASCII.GetString(resp, 0, nRead);
							// At most 5 tokens, so a colon inside the uptime field stays in token
							// 4 and makes its parse fail.
							string[] toks = raw_resp.Split(":".ToCharArray(), 5);

							if (toks.Length >= 4 && toks[0] == STR_RESP_PREFIX)		//need at least 4 toks here
							{
								//create a device list entry
								string name = toks[1];
								string type = toks[2];
								string serial = toks[3];

								// uint.MaxValue marks an unknown uptime; a failed TryParse writes
								// zero instead, so a bad value reads as 0, not unknown.
								uint uptime = uint.MaxValue;
								if (toks.Length == 5)
								{
									uint.TryParse(toks[4], out uptime);
								}

								// The type is the instrument class code; a type that is not a number
								// gives ClassNone. The answer holds no version, and the uptime has
								// no place in the description.
								uint instrClass;
								uint.TryParse(type, out instrClass);
								result.Add(new InstrDesc(owner, loc_str, name, serial, string.Empty, instrClass));
							}
						}
					}
					while ((DateTime.Now - discover_start).TotalMilliseconds <= DEFAULT_DISCOVERY_PERIOD);
				}
				catch
				{
				}

				if (sockSendBcast != null) sockSendBcast.Close();
				if (sockRecvDisc != null) sockRecvDisc.Close();

				return result.ToArray();
			}

			//pre-filtering
			public static bool IsValidInterface(NetworkInterface network)
			{
				if (network.OperationalStatus != OperationalStatus.Up) return false;

				//if it doesn't support IPv4, don't even consider it
				if (!network.Supports(NetworkInterfaceComponent.IPv4)) return false;

				//a valid IP address family will show up as a unicast IP
				//simply check for that
				UnicastIPAddressInformationCollection uics = network.GetIPProperties().UnicastAddresses;
				foreach (var uic in uics)
				{
					if (uic.Address.AddressFamily == AddressFamily.InterNetwork)
					{
						return true;
					}
				}
				return false;
			}
		}
	}
}
