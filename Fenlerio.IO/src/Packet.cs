/*
 * Carries one device message: device type, channel, operation kind, operation code, end code and
 * string data. A new packet is a read (OpType 1) with every number zero and empty data.
 */
namespace Fenlerio.IO
{
    public class Packet
    {
        public uint DevType;
        public uint Channel;
        public OpTypeEnum OpType;
        /// <summary>
        /// Kept as a plain uint, so values outside OpCodeBaseEnum still fit.
        /// </summary>
        public uint OpCode;
        public uint EndCode;
        public string Data;

        public Packet()
        {
            DevType = 0;
            Channel = 0;
            OpType = OpTypeEnum.TypeRead;
            OpCode = 0;
            EndCode = 0;
            Data = "";
        }

        public enum OpTypeEnum : uint
        {
            TypeRead = 1,
            TypeWrite,
            TypeMin,
            TypeMax,
        }

        public enum OpCodeBaseEnum : uint
        {
            CmdModel = 0,
            CmdSerial,
            CmdFwVer,
            CmdDevType,
            CmdChanCt,
            CmdIdentify,
            CmdDevDesc,

            /// <summary>
            /// Codes 7 to 11 are left unnamed; numbering resumes at 12, so CmdRevert is 15.
            /// </summary>
            CmdSave = 12,
            CmdRecall,
            CmdPasswd,
            CmdRevert
        }

        public enum EndCodeBaseEnum : uint
        {
            ErrOk = 0,
            ErrDevType,
            ErrChannel,
            ErrOpType,
            ErrNotImpl,
            ErrPending,
            ErrBusy,
            ErrData,
            ErrSafety,
            ErrCalMode
        }
    }
}
