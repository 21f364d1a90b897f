namespace Fenlerio.Instrument.IO
{
    public enum IoResultEnum : uint
    {
        /// <summary>
        /// IoSuccess is 0, so an unassigned IoResultEnum reads as success.
        /// </summary>
        IoSuccess,                  // Gawd Duh's!
        IoUnhandledException,       // Shame on you, you aren't catching yer problams.
        /// <summary>
        /// Write and Read return this without touching the device.
        /// </summary>
        IoClosed,                   // Nothing happened because the connection is closed
        IoNotPresent,               // The instrument is probably there, but there's nothing for us to read
        IoReadError,                // Problam with reading.  Odd, huh?
        IoWriteError,               // Problam with writing.  But we did read...
        /// <summary>
        /// USBController.Write and Read do not return this value; their device failures come back
        /// as IoReadError or IoWriteError.
        /// </summary>
        IoTimeout,                  // Read in only...means that the controller timed-out waiting for the buffer to fill. Perhaps missmatched buffer sizes?
    }

    // This interface is the basis for all instruments
    // It abstracts the communication process such that the calling layer does not
    // have to know anything about what kind of device we're sending our data out to
    public interface IController
    {

		//------------------------------------------------------------
		// Implementing IController
		//------------------------------------------------------------

        int Retries
        {
            get;
            set;
        }

		int   Timeout
		{
			get;
			set;
		}

		// Human-readable controller name
		string ControllerName
		{
			get;
		}

		string ControllerID
		{
			get;
		}

		// Open() will only succeed if the controller's parameter makes sense
		bool IsOpen
		{
			get;
		}

        string Path
        {
            get;
        }

        // Determine if the passed in Path is ours
        bool IsPathMine(string p);

        // This is a central place to ensure that the objects shown in the combo box and the actual objects created don't step on each other...
        IInstrInfo[] Enumerate();

		// General commands
		IoResultEnum   Write(byte[] tx);

		/// <summary>
		/// On any result other than IoSuccess, rx may be null.
		/// </summary>
		IoResultEnum  Read(out byte[] rx);

		/// <summary>
		/// This returns true only if the device is open afterwards. A false result leaves the
		/// controller closed.
		/// </summary>
		bool   Open(string Path);

		// Stops communication and NULLs-out device object
		void    Close();
    }
}
