/*
 * Talks to an instrument through an IController using an ASCII request/reply protocol. Commands
 * start with '!' to set or act and '?' to read, and each reply must carry an '@' end code and echo
 * the command. Every public Query overload reaches QueryProtocol under m_IoLock with up to
 * RetryCount attempts, recording the outcome in LastIoError, LastParseError and LastEndCode; typed
 * overloads format or parse values in en-US. The protected Get*, Set* and Command helpers turn a
 * false result into a QueryException, and the identity properties are built on them. Open or
 * OpenEx must succeed first; until then queries fail with IoClosed.
 */
using System;
using System.Globalization;

namespace Fenlerio.Instrument.IO
{

    public class Instrument : IInstrInfo
    {
        /// <summary>
        /// Milliseconds each call waits for m_IoLock; on timeout the call returns false (or Open
        /// fails) without touching the controller.
        /// </summary>
        private const int LOCK_PERIOD = 2000;
        private const int DEFAULT_RETRY_COUNT = 3;

        private IController m_Controller;
        /// <summary>
        /// Fixed en-US culture for every number sent or parsed, so '.' is the decimal mark whatever
        /// the host culture.
        /// </summary>
        private CultureInfo m_Lang;

        /// <summary>
        /// HexNumber accepts hex digits with surrounding white space but no "0x" prefix, which
        /// Query(cmd, out uint) strips first.
        /// </summary>
        private NumberStyles m_HexFormat;

        // I/O error returned from 'Controller' object.
        private IoResultEnum m_LastIoError;
        public IoResultEnum LastIoError
        {
            get
            {
                return m_LastIoError;
            }
            protected set
            {
                m_LastIoError = value;
            }
        }

        // Communication protocol parsing error.
        private ParseErrorEnum m_LastParseError;
        public ParseErrorEnum LastParseError
        {
            get
            {
                return m_LastParseError;
            }
            protected set
            {
                m_LastParseError = value;
            }
        }

        // Protocol query end-code returned from instrument.
        private EndCodeEnum m_LastEndCode;
        public EndCodeEnum LastEndCode
        {
            get
            {
                return m_LastEndCode;
            }
            protected set
            {
                m_LastEndCode = value;
            }
        }

        public enum EndCodeEnum
        {
            // Successs
            RPC_OK = 0,

            // Failures
            RPC_INIT,
            RPC_NOTTY,
            RPC_TIMEOUT,
            RPC_INTERNAL,
            RPC_NOTIMPL,
            RPC_PENDING,
            RPC_MODE,
            RPC_CALMODE_REQD,
            RPC_CALMODE_FORB,
            RPC_SUPER_REQD,
            RPC_CONTROL_REQD,
            RPC_CONTROL_FORB,
            RPC_REMOTE_FORB,
            RPC_ACCESS_DENIED,
            RPC_MIN,
            RPC_MAX,
            RPC_BAD_TYPE,
            RPC_BAD_BOOL,
            RPC_BAD_REAL,
            RPC_BAD_UINT,
            RPC_BAD_STRING,
            RPC_PACKET_INVALID,
            RPC_PACKET_CFORMAT,
            RPC_PACKET_DFORMAT,
            RPC_HARDFAULT,
            RPC_NOMEM,
            RPC_STATE,
            RPC_SERIAL,
            RPC_PASSWD
        }

        /// <summary>
        /// Names the check in QueryProtocol that rejected a reply; each value is set just before
        /// its check, so on a false return it shows where parsing stopped.
        /// </summary>
        public enum ParseErrorEnum
        {
            ParseOk,
            ParseSOP,
            ParseCount,
            ParseEndCode,
            ParseMode,
            ParseSync,
            ParseData
        }

        /// <summary>
        /// Serialises whole exchanges, retries included, across threads.
        /// </summary>
        private System.Threading.Mutex m_IoLock;

        /// <summary>
        /// Attempts per Query call; zero or less makes every Query return false without sending
        /// anything.
        /// </summary>
        public int RetryCount;

        public Instrument()
        {
            m_Controller = null;
            m_IoLock = new System.Threading.Mutex(false);
            m_Lang = new CultureInfo("en-US");
            m_HexFormat = NumberStyles.HexNumber;

            LastIoError = IoResultEnum.IoSuccess;

            RetryCount = DEFAULT_RETRY_COUNT;
        }

        /// <summary>
        /// Closes the controller if the object is collected while still open.
        /// </summary>
        ~Instrument()
        {
            if (IsOpen)
            {
                Close();
            }
        }

        private bool QueryProtocol(
            string cmd,
            out string rsp)
        {
            return QueryProtocol(cmd, out rsp, false);
        }

        private bool QueryProtocol(
            string cmd,
            out string rsp,
            bool forcersp)
        {
            rsp = null;
            byte[] rspbytes = null;

            LastParseError = ParseErrorEnum.ParseOk;
            LastEndCode = EndCodeEnum.RPC_OK;

            // Preset so that a closed instrument reports IoClosed; a successful Write overwrites
            // it.
            LastIoError = IoResultEnum.IoClosed;
            if (!IsOpen)
                return false;

            try
            {
                LastIoError = Controller.Write(System.Text.Encoding.ASCII.GetBytes(cmd));
            }
            catch
            {
                LastIoError = IoResultEnum.IoUnhandledException;
            }

            if (LastIoError != IoResultEnum.IoSuccess)
                return false;

            try
            {
                LastIoError = Controller.Read(out rspbytes);
            }
            catch
            {
                LastIoError = IoResultEnum.IoUnhandledException;
            }

            if (LastIoError != IoResultEnum.IoSuccess)
                return false;

            string tmprsp = System.Text.Encoding.ASCII.GetString(rspbytes);

            string delim = ":";
            string[] parts = tmprsp.Split(delim.ToCharArray(), 3);

            LastParseError = ParseErrorEnum.ParseCount;

            if (parts.Length < 2)
                return false;

            LastParseError = ParseErrorEnum.ParseSOP;

            if (!parts[0].StartsWith("@"))
                return false;

            int endcode = 0;

            LastParseError = ParseErrorEnum.ParseEndCode;

            // Every '@' is removed before parsing, so "@12" gives 12; a non-numeric code fails as
            // ParseEndCode.
            if (!int.TryParse(parts[0].Replace("@", ""), NumberStyles.Integer, m_Lang, out endcode))
                return false;

            if (endcode != (int)EndCodeEnum.RPC_OK)
            {
                // Each exchange starts LastEndCode at RPC_OK; it changes only here.
                LastEndCode = (EndCodeEnum)endcode;
                return false;
            }

            string qstr = parts[1];

            string[] qparts = cmd.Split(delim.ToCharArray(), 2);
            string qcmd = qparts[0];

            LastParseError = ParseErrorEnum.ParseSync;

            if (qcmd != qstr)
                return false;

            // Hold on to the response if we know there is one expected, or
            // if 'forcersp' is asserted.
            if ((qstr[0] == '?') || (forcersp == true))
            {
                LastParseError = ParseErrorEnum.ParseCount;

                if (parts.Length < 3)
                    return false;
                else
                    rsp = parts[2];
            }

            LastParseError = ParseErrorEnum.ParseOk;

            return true;
        }

        /// <summary>
        /// Sends "!"+cmd and discards any reply data. A failed attempt is repeated up to RetryCount
        /// times in total, and the Last* properties describe the final attempt. If the lock is not
        /// taken within LOCK_PERIOD, false is returned and the Last* properties keep their values
        /// from an earlier call.
        /// </summary>
        public bool Query(string cmd)
        {
            string s;
            bool success = false;

            if (m_IoLock.WaitOne(LOCK_PERIOD) == true)
            {
                try
                {
                    int tries = RetryCount;

                    while (tries-- > 0)
                    {
                        success = QueryProtocol("!" + cmd, out s);
                        if (success == true)
                            break;
                    }
                }
                catch
                {
                    success = false;
                }

                m_IoLock.ReleaseMutex();
            }

            return success;
        }

        /// <summary>
        /// Joins as "cmd:arg", which QueryProtocol splits back at the first ':' to check the echo.
        /// </summary>
        public bool Query(string cmd, string arg)
        {
            cmd = string.Format("{0}:{1}", cmd, arg);
            return Query(cmd);
        }

        public bool Query(string cmd, double arg)
        {
            // "F6" gives six decimals in en-US format with no group separators, so 1234.5 is sent
            // as "1234.500000" and reads back.
            return Query(cmd, arg.ToString("F6", m_Lang));
        }

        public bool Query(string cmd, bool arg)
        {
            return Query(cmd, arg == true ? "1" : "0");
        }

        public bool Query(string cmd, uint arg, bool hex)
        {
            string t = arg.ToString();

            if (hex == true)
            {
                // The hex form is fixed-width, e.g. 255 becomes "0x000000FF"; otherwise the plain
                // decimal "255" is sent.
                t = string.Format("0x{0:X8}", arg);
            }

            return Query(cmd, t);
        }

        /// <summary>
        /// Reads through the '?' path; NumberStyles.Float allows a sign, decimal point and exponent
        /// but not group separators, so "1,234.5" fails.
        /// </summary>
        public bool Query(string cmd, out double data)
        {
            string s;
            bool success = false;

            data = 0.0;

            if (Query(cmd, out s) == true)
            {
                try
                {
                    success = double.TryParse(s, NumberStyles.Float,
                        m_Lang, out data);
                }
                catch
                {
                }
            }

            return success;
        }

        public bool Query(string cmd, out uint data)
        {
            string s;
            bool success = false;

            data = 0;

            if (Query(cmd, out s) == true)
            {
                try
                {
                    // "0x000000FF" parses as hex to 255; anything without the prefix is read as
                    // decimal.
                    if (s.StartsWith("0x") == true)
                    {
                        success = uint.TryParse(s.Replace("0x", ""), m_HexFormat,
                            m_Lang, out data);
                    }
                    else
                    {
                        success = uint.TryParse(s, NumberStyles.Integer,
                            m_Lang, out data);
                    }
                }
                catch
                {
                }
            }

            return success;
        }

        /// <summary>
        /// Any reply other than exactly "0" counts as true, including "" and "2".
        /// </summary>
        public bool Query(string cmd, out bool data)
        {
            string s;
            bool success = false;

            data = false;

            success = Query(cmd, out s);

            if (success)
            {
                data = ("0" != s);
            }

            return success;
        }

        /// <summary>
        /// Prefixes '?' so that QueryProtocol keeps the data field, which becomes data; on failure
        /// data is null.
        /// </summary>
        public bool Query(string cmd, out string data)
        {
            cmd = string.Format("?{0}", cmd);
            bool success = false;

            data = null;

            if (m_IoLock.WaitOne(LOCK_PERIOD) == true)
            {
                try
                {
                    int tries = RetryCount;

                    while (tries-- > 0)
                    {
                        success = QueryProtocol(cmd, out data);
                        if (success == true)
                            break;
                    }
                }
                catch
                {
                    success = false;
                }

                m_IoLock.ReleaseMutex();
            }

            return success;
        }

        /// <summary>
        /// Sends "!cmd:arg" with forcersp set, so a reply without a data field counts as a failure
        /// even though this is not a '?' command.
        /// </summary>
        public bool Query(string cmd, string arg, out string rsp)
        {
            cmd = string.Format("!{0}:{1}", cmd, arg);

            rsp = null;
            bool success = false;

            if (m_IoLock.WaitOne(LOCK_PERIOD) == true)
            {
                try
                {
                    int tries = RetryCount;

                    while (tries-- > 0)
                    {
                        success = QueryProtocol(cmd, out rsp, true);
                        if (success == true)
                            break;
                    }
                }
                catch
                {
                    success = false;
                }

                m_IoLock.ReleaseMutex();
            }

            return success;
        }

        /// <summary>
        /// The Get*, Set* and Command helpers turn a false Query into a QueryException carrying the
        /// three Last* codes.
        /// </summary>
        protected double GetReal(string cmd)
        {
            double t;

            if (Query(cmd, out t) == false)
            {
                throw new QueryException(cmd, LastIoError, LastParseError,
                    LastEndCode);
            }

            return t;
        }

        protected uint GetUint(string cmd)
        {
            uint t;

            if (Query(cmd, out t) == false)
            {
                throw new QueryException(cmd, LastIoError, LastParseError,
                    LastEndCode);
            }

            return t;
        }

        protected bool GetBool(string cmd)
        {
            bool t;

            if (Query(cmd, out t) == false)
            {
                throw new QueryException(cmd, LastIoError, LastParseError,
                    LastEndCode);
            }

            return t;
        }

        protected string GetString(string cmd)
        {
            string t;

            if (Query(cmd, out t) == false)
            {
                throw new QueryException(cmd, LastIoError, LastParseError,
                    LastEndCode);
            }

            return t;
        }

        protected void SetReal(string cmd, double data)
        {
            if (Query(cmd, data) == false)
            {
                throw new QueryException(cmd, LastIoError, LastParseError,
                    LastEndCode);
            }
        }

        protected void SetUint(string cmd, uint data, bool hex)
        {
            if (Query(cmd, data, hex) == false)
            {
                throw new QueryException(cmd, LastIoError, LastParseError,
                    LastEndCode);
            }
        }

        protected void SetBool(string cmd, bool data)
        {
            if (Query(cmd, data) == false)
            {
                throw new QueryException(cmd, LastIoError, LastParseError,
                    LastEndCode);
            }
        }

        protected void SetString(string cmd, string data)
        {
            if (Query(cmd, data) == false)
            {
                throw new QueryException(cmd, LastIoError, LastParseError,
                    LastEndCode);
            }
        }

        /// <summary>
        /// Sends "!"+cmd with no argument.
        /// </summary>
        protected void Command(string cmd)
        {
            if (Query(cmd) == false)
            {
                throw new QueryException(cmd, LastIoError, LastParseError,
                    LastEndCode);
            }
        }

        public bool IsOpen
        {
            get
            {
                if (m_Controller == null)
                    return false;

                return m_Controller.IsOpen;
            }
        }

        /// <summary>
        /// Fails when already open or when the lock is busy. The new controller replaces Controller
        /// before Open is tried, so after a failed open Controller holds an unopened instance and
        /// IsOpen stays false. GetInstrBounds runs only on success, after the lock is released.
        /// </summary>
        public virtual bool Open<TController>(string ResourcePath) where TController : IController, new()
        {
            if (IsOpen == true)
                return false;

            if (m_IoLock.WaitOne(LOCK_PERIOD) == false)
                return false;

            bool success;

            try
            {
                Controller = new TController();

                success = Controller.Open(ResourcePath);
            }
            finally
            {
                m_IoLock.ReleaseMutex();
            }

            if (success == true)
                GetInstrBounds();

            return success;
        }

        /// <summary>
        /// Chooses the controller type from the path prefix, checking NetController's ID before
        /// USBController's; any other prefix returns false without opening.
        /// </summary>
        public virtual bool OpenEx(string ResourcePath)
        {
            bool success = false;

            if (ResourcePath.StartsWith(NetController.StaticControllerID))
            {
                success = Open<NetController>(ResourcePath);
            }
            else if (ResourcePath.StartsWith(USBController.StaticControllerID))
            {
                success = Open<USBController>(ResourcePath);
            }

            return success;
        }

        /// <summary>
        /// Runs without taking m_IoLock; it leaves Controller null, so IsOpen becomes false.
        /// </summary>
        public virtual void Close()
        {
            if (Controller != null)
            {
                Controller.Close();
            }

            Controller = null;
        }

        /// <summary>
        /// The base version has nothing to read and reports success.
        /// </summary>
        public virtual bool GetInstrBounds()
        {
            // By default, specific classes will override this method with
            // class-specific code to query for instrument property bounds
            // and fill in corresponding class member variables.

            return true;
        }

        /// <summary>
        /// Written in fixed-width hex through SetUint; read back through GetUint, which accepts hex
        /// or decimal.
        /// </summary>
        public uint LastCalDate
        {
            get
            {
                return GetUint("caldate");
            }
            set
            {
                SetUint("caldate", value, true);
            }
        }

        public string Model
        {
            get
            {
                return GetString("model");
            }
        }

        public string Serial
        {
            get
            {
                return GetString("serial");
            }
            set
            {
                SetString("serial", value);
            }
        }

        public string Version
        {
            get
            {
                return GetString("version");
            }
        }

        /// <summary>
        /// Comes from the controller, not the instrument; with no Controller set this throws a
        /// NullReferenceException.
        /// </summary>
        public string Path
        {
            get
            {
                return Controller.Path;
            }
        }

        /// <summary>
        /// Any query failure or undefined class code yields ClassNone instead of an exception.
        /// </summary>
        public InstrClassEnum InstrClass
        {
            get
            {
                InstrClassEnum t = InstrClassEnum.ClassNone;

                try
                {
                    uint val = GetUint("class");

                    if (System.Enum.IsDefined(typeof(InstrClassEnum), val))
                    {
                        t = (InstrClassEnum)val;
                    }
                }
                catch
                {
                }

                return t;
            }
        }

        public IController Controller
        {
            get
            {
                return m_Controller;
            }
            protected set
            {
                m_Controller = value;
            }
        }

        /// <summary>
        /// Returns an empty string rather than null when no controller is open; ControllerID below
        /// does the same.
        /// </summary>
        public string ControllerName
        {
            get
            {
                string name = string.Empty;

                if (IsOpen)
                {
                    name = Controller.ControllerName;
                }

                return name;
            }
        }

        public string ControllerID
        {
            get
            {
                string id = string.Empty;

                if (IsOpen)
                {
                    id = Controller.ControllerID;
                }

                return id;
            }
        }
    }

}
