namespace Norvitro.Lorvolin.Protocols.RMon
{
    /// <summary>
    /// Record tags as they arrive. The values do not line up with RMonMessageTypeNames, so a cast
    /// between the two enums gives an unrelated name.
    /// </summary>
    public enum RMonMessageType
    {
        none = 0,
        F = 1, // result (i.e. section times, drivers on track, lap totals)
        A = 2, // heartbeat (i.e. flog)
        COMP = 3, // initial competitor info
        B = 4,
        C = 5, // repeated a few times immediately after COMP
        E = 6,
        G = 7,
        H = 8,
        I = 9,
        J = 10
    }

    public enum RMonMessageTypeNames
    {
        none = 0,
        Competitor = 1,
        Heartbeat = 2,
        Init = 3,
        Passing = 4,
        Qualifying = 5,
        RaceUpdate = 6,
        RaceSetting = 7,
        RaceDescription = 8,
        RaceClass = 9
    }
}
