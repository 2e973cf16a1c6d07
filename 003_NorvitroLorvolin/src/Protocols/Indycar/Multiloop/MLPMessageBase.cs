/*
 * Common shape for multiloop messages. The field-array constructor takes message id, record type,
 * hex sequence number and preamble from the first four fields and keeps the rest as Data, which
 * derived constructors read by index. Id routes through virtual GetId/SetId so derived types can
 * redefine or ignore it, and MLPType maps MessageID to an MLPMessageType.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class MLPMessageBase : IMLPMessage
    {

        public static char[] DELIMITERS = new char[] { '¦', '?' };

        /// <summary>
        /// Both read and write go through the virtual methods, so where a derived SetId does
        /// nothing, assignments are silently ignored.
        /// </summary>
        public string Id { get { return GetId(); } set { SetId(value); } }
        public string MessageID { get; set; }
        public string Command { get; set; }
        public string RecordType { get; set; }
        public string SequenceNumber { get; set; }
        public string Preamble { get; set; }
        public List<string> Data { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// The record letters on the wire, as MLPMessageType's summaries give them.
        /// </summary>
        static readonly Dictionary<string, MLPMessageType> LETTERS = new Dictionary<string, MLPMessageType>
        {
            { "H", MLPMessageType.Heartbeat }, { "C", MLPMessageType.CompletedLapResults }, { "S", MLPMessageType.Section },
            { "L", MLPMessageType.LineCrossing }, { "F", MLPMessageType.Flag }, { "I", MLPMessageType.InvalidatedLap },
            { "N", MLPMessageType.NewLeader }, { "E", MLPMessageType.CurrentEntry }, { "R", MLPMessageType.Run },
            { "T", MLPMessageType.Track }, { "V", MLPMessageType.Version }, { "X", MLPMessageType.RpHeartbeat },
            { "O", MLPMessageType.RpMessageO }, { "Q", MLPMessageType.RpMessageQ }, { "M", MLPMessageType.RpMessageM },
            { "U", MLPMessageType.RpMessageU }, { "W", MLPMessageType.RpTemperature }, { "P", MLPMessageType.RpTelemetry },
            { "D", MLPMessageType.Unknown }
        };

        public MLPMessageType MLPType
        {
            get {

                MLPMessageType idt = MLPMessageType.undefined;
                // The letter table is checked first, so 'C' gives CompletedLapResults; a null
                // MessageID ends as undefined. Enum.TryParse also accepts numeric text such as '3'
                // and returns that underlying value even when no member has it.
                if (this.MessageID != null && LETTERS.TryGetValue(this.MessageID, out idt))
                    return idt;
                // Else a case-insensitive parse of the enum name; anything else gives undefined
                // rather than throwing.
                bool ok = Enum.TryParse<MLPMessageType>(this.MessageID, true, out idt);

                return (ok ? idt : MLPMessageType.undefined);
            }
        }

        public string MLPTypeName
        {
            get { return Utils.GetEnumDescription(MLPType); }
        }

        /// <summary>
        /// Only this constructor sets Data to an empty list.
        /// </summary>
        public MLPMessageBase() { Data = new List<string>(); }

        public MLPMessageBase(string[] fields)
        {

            // With null or fewer than five fields, every property stays null, Data included, so
            // derived constructors that index Data throw.
            if (fields != null && fields.Length >= 5)
            {
                // Strips the '$' marker, so '$C' becomes 'C'.
                this.MessageID = fields[0].Replace("$", "");
                this.RecordType = fields[1];
                // Hex sequence numbers become eight-digit decimal text, so '1A' gives '00000026'.
                this.SequenceNumber = Utils.FromHexToNumber(fields[2]).ToString("00000000");
                this.Preamble = fields[3];
                this.Data = fields.Skip(4).ToList();
            }
        }

        public virtual string GetId() { return this.MessageID; }
        public virtual void SetId(string value) { this.MessageID = value; }

    }
}
