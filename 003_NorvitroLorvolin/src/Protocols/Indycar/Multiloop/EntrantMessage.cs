/*
 * Turns one entrant record into typed properties by reading Data positions 0 to 15 in a fixed
 * order, converting four of them with Utils.FromHexToNumber and deriving two flags from text. The
 * car number is its identity for GetId, and SetId leaves it unchanged.
 */
using ServiceStack.Text;
using System;
using System.Linq;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class EntrantMessage : MLPMessageBase, IMLPMessage
    {
        public string CarNumber { get; set; }
        public int UniqueId { get; set; }
        public string DriverName { get; set; }
        public int StartPosition { get; set; }
        public int FieldCount { get; set; }
        public string Class { get; set; }
        public string DriverId { get; set; }
        public string TransponderId { get; set; }
        public string Equipment { get; set; }
        public string License { get; set; }
        public string Team { get; set; }
        public string TeamId { get; set; }
        public string Engine { get; set; }
        public string EntrantId { get; set; }
        public bool IsEligiblePoints { get; set; }
        public string HomeTown { get; set; }
        public int CompetitorId { get; set; }
        public bool IsRookie { get; set; }


        public EntrantMessage() { }
        /// <summary>
        /// No try block guards these reads, so a record with fewer than 16 Data positions throws
        /// here; IndycarMessageFactory.Parse catches that and returns null.
        /// </summary>
        public EntrantMessage(string[] fields) : base(fields)
        {
            CarNumber = Data[0];
            UniqueId = Utils.FromHexToNumber(Data[1]);
            DriverName = Data[2];
            StartPosition = Utils.FromHexToNumber(Data[3]);
            FieldCount = Utils.FromHexToNumber(Data[4]);
            Class = Data[5];
            DriverId = Data[6];
            TransponderId = Data[7];
            Equipment = Data[8];
            License = Data[9];
            Team = Data[10];
            TeamId = Data[11];
            Engine = Data[12];
            // Only "Y", in any case, counts as eligible; "N", blank or any other text gives false.
            IsEligiblePoints = (Data[13].ToUpper()=="Y")?true:false;
            HomeTown = Data[14];
            CompetitorId = Utils.FromHexToNumber(Data[15]);
            // Derived from License rather than read from its own field: "ROOK" anywhere in it, in
            // any case, as in "Rookie", gives true.
            IsRookie = License.ToUpper().Contains("ROOK");
        }

        override public string GetId()
        {
            return CarNumber;
        }

        override public void SetId(string value)
        {
            
        }
    }
}
