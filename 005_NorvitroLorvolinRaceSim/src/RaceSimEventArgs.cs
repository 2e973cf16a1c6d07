/*
 * Carries one sent message and its delay in milliseconds to MessageSent handlers.
 */
namespace Norvitro.Lorvolin.RaceSim
{
    public class RaceSimEventArgs
    {
        public int delay { get; set; }
        public string message { get; set; }
    }
}
