/*
 * Makes each SportVision message report which of the three listed kinds it is through GetTypeName.
 */
namespace Norvitro.Lorvolin.Protocols.SportVision
{
    public interface ISVMessage
    {
        SportVisionTypeNames GetTypeName();
    }

    public enum SportVisionTypeNames
    {
        Telemetry = 0,
        RaceOffPitRoad = 1,
        LeaderboardItem = 2
    }
}
