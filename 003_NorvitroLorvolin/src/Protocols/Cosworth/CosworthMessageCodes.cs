namespace Norvitro.Lorvolin.Protocols.Cosworth
{
    /// <summary>
    /// Values are decimal forms of the hex IDs in the names. The value must match
    /// CosworthMessageTypes for a cast between the two.
    /// </summary>
    public enum CosworthMessageCodes
    {
        undefined = 0,
        x7C0 = 1984, // RPM_STEERING_PITOT_TANKFUEL
        x7C1 = 1985, // TIRETEMP_TIREPRESSURE
        x7C2 = 1986, // TIRE_ID_FRONT
        x7C3 = 1987, // TIRE_ID_REAR
        x7C4 = 1988, // TIRE_SENSOR_OVERTAKE
        x7C5 = 1989, // THROTTLE_GEAR_BRAKE_SPEED_BOOST
        x7C6 = 1990, // DISTANCE
        x7C7 = 1991, // ACCEL_GPSSPEED
        x7C8 = 1992, // GPSTIME_ALTITUDE
        x7C9 = 1993, // GPS_LATLONG
        x7D0 = 0x7D0, // TIMING_LOOP
        /// <summary>
        /// Has no partner in CosworthMessageTypes.
        /// </summary>
        x7E1 = 0x7E1,
    }

    public enum CosworthMessageTypes
    {
        undefined = 0,
        RPM_STEERING_PITOT_TANKFUEL = 1984,
        TIRETEMP_TIREPRESSURE = 1985,
        TIRE_ID_FRONT = 1986,
        TIRE_ID_REAR = 1987,
        TIRE_SENSOR_OVERTAKE = 1988,
        THROTTLE_GEAR_BRAKE_SPEED_BOOST = 1989,
        DISTANCE = 1990,
        ACCEL_GPSSPEED = 1991,
        GPSTIME_ALTITUDE = 1992,
        GPS_LATLONG = 1993,
        TIMING_LOOP = 0x7D0,
    }
}
