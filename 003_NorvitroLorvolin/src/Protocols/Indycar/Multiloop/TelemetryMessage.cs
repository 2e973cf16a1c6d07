/*
 * Parses one telemetry line by raw index from the fields array rather than from Data. It reads
 * car, time of day and lap distance as text, then speed, RPM, gear, brake, throttle and steering
 * values, tire type and three overtake values, leaving indexes 10 to 28 unread.
 */
using ServiceStack.Text;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class TelemetryMessage : MLPMessageBase, IMLPMessage
    {

        public string Car { get; set; }//Car number
        public string TimeOfDay { get; set; }
        public string LapDistance { get; set; }
        public float Speed { get; set; }
        public float SpeedKPH { get; set; }
        public float SpeedMPH { get; set; }
        public int RPM { get; set; }
        public int Gear { get; set; }
        public float Brake { get; set; }
        public float Throttle { get; set; }
        public float Steering { get; set; }
        public float AccelLong { get; set; }
        public float AccelLat { get; set; }
        public float AccelVert { get; set; }
        public float BoostPressure { get; set; }
        public string TireType { get; set; }
        public int OTEvent { get; set; }
        public int OTRemain { get; set; }
        public bool OTStatus { get; set; }

        public float GPSAlt { get; set; }
        public float GPSLat { get; set; }
        public float GPSLong { get; set; }

        public override string GetId()
        {
            return this.Car;
        }

        override public void SetId(string value)
        {
            
        }

        public TelemetryMessage() { }
        /// <summary>
        /// It does not pass fields to the base constructor, and int.Parse and float.Parse failures
        /// are not caught here; when built through IndycarMessageFactory.Parse they become null.
        /// </summary>
        public TelemetryMessage(string[] fields) 
        {
            Car = fields[1];
            TimeOfDay = fields[2];
            LapDistance = fields[3];
            // The exact text "0.000" skips parsing; otherwise float.Parse follows the current
            // culture's number format.
            Speed = (fields[4] == "0.000") ? 0 :float.Parse(fields[4]);

            // When speed is 0 or below, RPM and throttle are forced to 0 whatever fields 5 and 8
            // hold.
            if(Speed > 0)
            {
                RPM = (fields[5] == "0") ? 0 : int.Parse(fields[5]);
               
                Throttle = (fields[8] == "0") ? 0 : float.Parse(fields[8]);
            }
            else
            {
                SpeedKPH = 0;
                SpeedMPH = 0;
                RPM = 0;
                Throttle = 0;
            }
            
            Gear =  (fields[6] == "0") ? 0 : int.Parse(fields[6]);
            Brake =  (fields[7] == "0") ? 0 : float.Parse(fields[7]); 

            Steering =  (fields[9] == "0") ? 0 : float.Parse(fields[9]); 

            TireType = fields[29]; 
            OTEvent = int.Parse(fields[30]); 
            OTRemain = int.Parse(fields[31]); 
            // Any value other than exactly "0" counts as true.
            OTStatus = (fields[32] == "0")?false:true;
        }
    }
}
