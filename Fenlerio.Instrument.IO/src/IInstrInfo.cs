using System;

namespace Fenlerio.Instrument.IO
{  
    // Each IO object has some info that goes with it
    // This interface allows us to persist the basics of the controller in other parts of the code
    public interface IInstrInfo
    {
        string         Model            { get; }            // Model name, unique 
        string         Serial           { get; }            // Serial #, no format/opt
        string         Version          { get; }            // Version string, no format
        /// <summary>
        /// This is the string accepted by the controller's Open.
        /// </summary>
        string         Path             { get; }            // Controller path
        string         ControllerName   { get; }            // Controller name
        /// <summary>
        /// It is compared with the prefix of Path to decide which controller owns an instrument.
        /// </summary>
        string         ControllerID     { get; }            // Must return the controller name and ID
        InstrClassEnum InstrClass       { get; }            // Instrument class
    }
}
