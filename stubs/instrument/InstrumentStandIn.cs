// Stand-in for a network QCL laser controller (no instrument here): the text protocol on TCP and discovery answers on UDP, with values from a plain data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Fenlerio.StandIn
{
	/// <summary>
	/// Each request is one line: "?q" reads, "!q" runs a command, "!q:v" sets. Each reply is one line
	/// "@&lt;endcode&gt;:&lt;command word&gt;[:&lt;value&gt;]". Prints every request line it receives.
	/// </summary>
	public class InstrumentStandIn
	{
		public const int DEFAULT_PORT = 2200;
		public const int DISCOVERY_PORT = 4242;
		public const int DISCOVERY_REPLY_PORT = 2424;
		private const int RPC_OK = 0;
		private const int RPC_NOTIMPL = 5;
		private const int RPC_PACKET_INVALID = 22;
		private const int RPC_PASSWD = 29;

		private readonly Dictionary<string, string> m_Values = new Dictionary<string, string>();
		private readonly TcpListener m_Listener;
		private readonly IPAddress m_Address;
		private readonly DateTime m_Started = DateTime.Now;

		/// <summary>Every request line received so far, in order.</summary>
		public readonly List<string> Received = new List<string>();

		/// <summary>The data file holds one quantity a line as name=value; '#' starts a comment line.</summary>
		public InstrumentStandIn(string dataFile, IPAddress address, int port)
		{
			foreach (string raw in File.ReadAllLines(dataFile))
			{
				string line = raw.Trim();
				int eq = line.IndexOf('=');
				if (line.StartsWith("#") || eq < 0)
					continue;
				m_Values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
			}
			m_Address = address;
			m_Listener = new TcpListener(address, port);
		}

		public int Port
		{
			get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; }
		}

		public void Start()
		{
			m_Listener.Start();
			Run(() =>
			{
				while (true)
				{
					TcpClient client = m_Listener.AcceptTcpClient();
					Run(() => Serve(client));
				}
			});
		}

		public void Stop()
		{
			m_Listener.Stop();
		}

		/// <summary>
		/// Answers "lorderel:who-are-you?" broadcasts on DISCOVERY_PORT from this instrument's own
		/// address, so that several stand-ins can share one host.
		/// </summary>
		public void StartDiscovery()
		{
			UdpClient listener = new UdpClient();
			listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			listener.Client.Bind(new IPEndPoint(IPAddress.Any, DISCOVERY_PORT));
			UdpClient sender = new UdpClient(new IPEndPoint(m_Address, 0));
			Run(() =>
			{
				while (true)
				{
					IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
					string query = Encoding.ASCII.GetString(listener.Receive(ref from));
					Console.WriteLine("[udp] {0}", query);
					if (query != "lorderel:who-are-you?")
						continue;
					string reply = string.Format("lorderel-whoami:{0}:{1}:{2}:{3}", Get("model"), Get("class"), Get("serial"),
						(uint)(DateTime.Now - m_Started).TotalSeconds);
					byte[] bytes = Encoding.ASCII.GetBytes(reply);
					sender.Send(bytes, bytes.Length, new IPEndPoint(from.Address, DISCOVERY_REPLY_PORT));
				}
			});
		}

		public string Get(string quantity)
		{
			lock (m_Values)
			{
				string value;
				return m_Values.TryGetValue(quantity, out value) ? value : null;
			}
		}

		public void Set(string quantity, string value)
		{
			lock (m_Values)
			{
				m_Values[quantity] = value;
			}
		}

		/// <summary>
		/// "?q" answers the stored value, or RPC_NOTIMPL when q is not held. "!q:v" stores v and
		/// answers it, except that suser and calmode compare v with the stored passwd and answer
		/// RPC_PASSWD when it differs. A bare "!q" answers RPC_OK.
		/// </summary>
		public string Answer(string request)
		{
			lock (Received)
			{
				Received.Add(request);
			}
			Console.WriteLine("[{0}] {1}", Port, request);

			int colon = request.IndexOf(':');
			string word = colon < 0 ? request : request.Substring(0, colon);
			string arg = colon < 0 ? null : request.Substring(colon + 1);
			string name = word.Length > 0 ? word.Substring(1) : word;
			if (request.StartsWith("?"))
			{
				string value = Get(name);
				return value == null ? Reply(RPC_NOTIMPL, word) : Reply(RPC_OK, word) + ":" + value;
			}
			if (!request.StartsWith("!"))
				return Reply(RPC_PACKET_INVALID, word);
			if (name == "suser" || name == "calmode")
				return Reply(arg == Get("passwd") ? RPC_OK : RPC_PASSWD, word);
			if (arg == null)
				return Reply(RPC_OK, word);
			Set(name, arg);
			return Reply(RPC_OK, word) + ":" + arg;
		}

		private static string Reply(int endcode, string word)
		{
			return string.Format("@{0}:{1}", endcode, word);
		}

		private void Serve(TcpClient client)
		{
			using (client)
			{
				NetworkStream stream = client.GetStream();
				StreamReader reader = new StreamReader(stream, Encoding.ASCII);
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					byte[] reply = Encoding.ASCII.GetBytes(Answer(line) + "\n");
					stream.Write(reply, 0, reply.Length);
				}
			}
		}

		private static void Run(ThreadStart body)
		{
			new Thread(() =>
			{
				try
				{
					body();
				}
				catch (Exception)
				{
					// the listener was stopped or the client went away
				}
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// InstrumentStandIn.exe data-file [address [port]]: listens on address (default 127.0.0.1)
		/// and port (default 2200), and answers discovery when the address is not loopback.
		/// </summary>
		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: InstrumentStandIn.exe data-file [address [port]]");
				return 2;
			}
			IPAddress address = args.Length > 1 ? IPAddress.Parse(args[1]) : IPAddress.Loopback;
			int port = args.Length > 2 ? int.Parse(args[2]) : DEFAULT_PORT;
			InstrumentStandIn instrument = new InstrumentStandIn(args[0], address, port);
			instrument.Start();
			if (!IPAddress.IsLoopback(address))
				instrument.StartDiscovery();
			Console.WriteLine("{0} {1} listening on {2}:{3}", instrument.Get("model"), instrument.Get("serial"), address, port);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
