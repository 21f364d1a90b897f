using System;

namespace Fenlerio.Instrument.IO
{
	// This is a class of bit flags so that clients can specify the class of instrument their program needs
	// This allows us to filter instrument lists easier
	[FlagsAttribute]
    public enum InstrClassEnum : uint
    {
        /// <summary>
        /// These values are single bits, so a client can combine classes with | and test a device
        /// with &amp;.
        /// </summary>
        ClassNone                   = 0x00000000,
        ClassQCLDriver              = 0x00000001,
        ClassLaserDriver            = 0x00000002,
        ClassTempController         = 0x00000004,

        /// <summary>
        /// ClassAll has every bit set, so it matches any class when combined with &amp;.
        /// </summary>
        ClassAll                    = 0xFFFFFFFF,
    }
}
