/*
 * Holds a fixed snapshot of one instrument's identity: model, serial, version, path, controller
 * name and ID, and class. Its getters are public and its setters private, so the values cannot
 * change after construction. One constructor reads them live from an open Instrument; the other
 * takes values the caller already has and only checks the class code.
 */
namespace Fenlerio.Instrument.IO
{

    public class InstrDesc : IInstrInfo
    {
        private string m_Model;
        private string m_Serial;
        private string m_Version;
        private string m_Path;
        private string m_Name;
        private string m_ID;
        private InstrClassEnum m_Class;

        /// <summary>
        /// When Instr is not open nothing is read, so every string stays null. Reads run in order
        /// and any exception ends the copy silently: if reading Serial throws, Model keeps its
        /// value while Serial and every later property keep their defaults.
        /// </summary>
        public InstrDesc(Instrument Instr)
        {
            if (!Instr.IsOpen)
            {
                return;
            }

            try
            {
                Model = Instr.Model;
                Serial = Instr.Serial;
                Version = Instr.Version;
                Path = Instr.Path;
                ControllerName = Instr.ControllerName;
                ControllerID = Instr.ControllerID;
                InstrClass = Instr.InstrClass;
            }
            catch
            {
            }
        }

        /// <summary>
        /// ctl supplies only the controller name and ID, so a null ctl throws before the class is
        /// set. A class code c that is not a defined InstrClassEnum value is stored as ClassNone
        /// rather than cast.
        /// </summary>
        public InstrDesc(IController ctl, string p, string m, string s, string v, uint c)
        {
            Model = m;
            Serial = s;
            Version = v;
            Path = p;
            ControllerName = ctl.ControllerName;
            ControllerID = ctl.ControllerID;

            if (System.Enum.IsDefined(typeof(InstrClassEnum), c))
            {
                InstrClass = (InstrClassEnum)c;
            }
            else
            {
                InstrClass = InstrClassEnum.ClassNone;
            }
        }

        public string Model
        {
            get
            {
                return m_Model;
            }
            private set
            {
                m_Model = value;
            }
        }

        public string Serial
        {
            get
            {
                return m_Serial;
            }
            private set
            {
                m_Serial = value;
            }
        }

        public string Version
        {
            get
            {
                return m_Version;
            }
            private set
            {
                m_Version = value;
            }
        }

        public string Path
        {
            get
            {
                return m_Path;
            }
            private set
            {
                m_Path = value;
            }
        }

        public string ControllerName
        {
            get
            {
                return m_Name;
            }
            private set
            {
                m_Name = value;
            }
        }

        public string ControllerID
        {
            get
            {
                return m_ID;
            }
            private set
            {
                m_ID = value;
            }
        }

        public InstrClassEnum InstrClass
        {
            get
            {
                return m_Class;
            }
            private set
            {
                m_Class = value;
            }
        }
    }

}
