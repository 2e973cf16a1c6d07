/*
 * Holds one lap row for a car: lap number, position, and lap and total time as text.
 */
namespace Norvitro.Lorvolin.Common.Types
{
    public class LapSummary
    {
        public int lap { get; set; }
        public int position { get; set; }
        public string lapTime { get; set; }
        public string totalTime { get; set; }
    }
}
