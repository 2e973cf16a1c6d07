using System;
using System.Linq;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    using System.ComponentModel;

    /// <summary>
    /// Each member's summary gives the record letter on the wire. The Description text is the label
    /// shown for it. Numeric values do not follow the letters.
    /// </summary>
    public enum MLPMessageType
    {
        /// <summary>
        /// Raw message received from Multiloop that cannot be identified and/or categorized
        /// </summary>
        [Description("undefined")]
        undefined = 0,
        /// <summary>
        /// "H"
        /// Heartbeat, a message sent when no car have crossed the line for 10 seconds. Typically used to update the clock and 
        /// lap to go counter.
        /// </summary>
        [Description("heartbeat")]
        Heartbeat = 1,
        /// <summary>
        /// "C"
        /// Completed lap results of one car
        /// </summary>
        [Description("completed lap results")]
        CompletedLapResults = 2,
        /// <summary>
        /// "S"
        /// Sent each time a car crosses a section line.
        /// </summary>
        [Description("section")]
        Section = 3,
        /// <summary>
        /// "L"
        /// Sent when a car has her lap in from Sector 1 to Finish. The message contains one complete lap.
        /// </summary>
        [Description("line crossing")]
        LineCrossing = 4,
        /// <summary>
        /// "F"
        /// Sent each time a flag is changed.
        /// </summary>
        [Description("flag")]
        Flag = 5,
        /// <summary>
        /// "I"
        /// Sent when a lap for a car is canceled.
        /// </summary>
        [Description("invalidated lap")]
        InvalidatedLap = 6,
        /// <summary>
        /// "N"
        /// Sent when a new leader is detected.
        /// </summary>
        [Description("new leader")]
        NewLeader = 7,
        /// <summary>
        /// "E"
        /// Results after a lap in/out for one driver
        /// </summary>
        [Description("current entry")]
        CurrentEntry = 8,
        /// <summary>
        /// "R"
        /// Sent when a new race has started. It´s also sent at NTL server connect.
        /// </summary>
        [Description("run")]
        Run = 9,
        /// <summary>
        /// "T"
        /// Sent when a new track has started. It´s also sent at NTL server connect.
        /// </summary>
        [Description("track")]
        Track = 10,
        /// <summary>
        /// "2009 38 84748" - number signifiying an agenda announcement (welcome message greeting viewers / specific number assigned to messages the announcer wants to trigger)
        /// </summary>
        [Description("announcement")]
        Announcement = 11,
        /// <summary>
        /// "V"
        /// </summary>
        [Description("version")]
        Version = 12,
        /// <summary>
        /// "X"
        /// </summary>
        [Description("RP heartbeat")]
        RpHeartbeat = 13,
        /// <summary>
        /// "O"
        /// </summary>
        [Description("RP ")]
        RpMessageO = 14,
        /// <summary>
        /// "Q"
        /// </summary>
        [Description("RP ")]
        RpMessageQ = 15,
        /// <summary>
        /// "M"
        /// </summary>
        [Description("RP ")]
        RpMessageM = 16,
        /// <summary>
        /// "U"
        /// </summary>
        [Description("RP ")]
        RpMessageU = 17,
        /// <summary>
        /// "W"
        /// </summary>
        [Description("RP temp")]
        RpTemperature = 18,
        /// <summary>
        /// "P"
        /// </summary>
        [Description("RP Telem")]
        RpTelemetry = 19,
        /// <summary>
        /// "D"
        /// </summary>
        [Description("Unknown")]
        Unknown = 20,
    }
}
