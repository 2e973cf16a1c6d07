/*
 * Extends the race-result parse with four qualifying values at Data 44 to 47.
 */
using ServiceStack.Text;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class QualifyingResultMessage : RaceResultMessage
    {
        public int Attempt { get; set; }
        public int OnBubble { get; set; }
        public int QualId { get; set; }
        public int Period { get; set; }

        public QualifyingResultMessage() { }
        /// <summary>
        /// These reads run after the base constructor and outside its try block, so a record too
        /// short for index 47 throws here.
        /// </summary>
        public QualifyingResultMessage(string[] fields) : base(fields) {
            Attempt = Utils.FromHexToNumber(Data[44]);
            OnBubble = Utils.ToInt(Data[45]);
            QualId = Utils.FromHexToNumber(Data[46]);
            Period = Utils.ToInt(Data[47]);
        }
    }
}
