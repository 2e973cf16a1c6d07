using System.ComponentModel;

namespace Norvitro.Lorvolin
{
    /// <summary>
    /// Description holds the short flag code, with "k" for checkered. Unknown is -1 so that None
    /// can stay at 0, the default.
    /// </summary>
    public enum FlagType
    {
        /// <summary>
        /// Invalid lap, message type undetermined
        /// </summary>
        [Description("unknown")]
        Unknown = -1,
        /// <summary>
        /// Flag state, no need of flag condition or start of session
        /// </summary>
        [Description("none")]
        None = 0,
        /// <summary>
        /// Start of race marking only, not Green Flag state
        /// </summary>
        [Description("g")]
        Green = 1,
        /// <summary>
        /// Flag state
        /// </summary>
        [Description("y")]
        Yellow = 2,
        /// <summary>
        /// Flag state
        /// </summary>
        [Description("r")]
        Red = 3,
        /// <summary>
        /// Start of race marking, not lap before checkered condition
        /// </summary>
        [Description("w")]
        White = 4,
        /// <summary>
        /// End of race marking, not Checkered Flag state
        /// </summary>
        [Description("k")]
        Checkered = 5,
        /// <summary>
        /// Flag state
        /// </summary>
        [Description("u")]
        Unflagged = 6,
        /// <summary>
        /// Flag state
        /// </summary>
        [Description("c")]
        Cold = 7,
    }
}
