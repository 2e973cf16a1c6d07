/*
 * Turns one raw Multiloop line into a typed message. It splits the line on
 * MLPMessageBase.DELIMITERS, builds a plain MLPMessageBase only to learn its MLPType, then passes
 * the same split array to the matching message class. Unlisted or explicitly unknown types, input
 * rejected by Utils.HasValue and any exception thrown by a constructor all produce null, so
 * callers can't tell a rejected line from a malformed one.
 */
using ServiceStack.Text;
using System;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class IndycarMessageFactory
    {
        public static IMLPMessage Parse(string message)
        {
            // Input that Utils.HasValue rejects returns null before any splitting.
            if (!Utils.HasValue(message))
            {
                return null;
            }

            IMLPMessage result = null;
            try
            {
                string[] data = message.Split(MLPMessageBase.DELIMITERS);
                // This instance is dropped after the switch; only its MLPType decides which class
                // parses data.
                MLPMessageBase item = new MLPMessageBase(data);


                // Some type names differ from their classes: CompletedLapResults builds
                // StandingsMessage, Flag builds RaceSummaryMessage and RpHeartbeat builds
                // EventInfoMessage2.
                switch (item.MLPType)
                {
                    // undefined, Unknown and any value not listed leave result null.
                    case MLPMessageType.undefined:
                        break;
                    case MLPMessageType.Heartbeat:
                        result = new HeartbeatMessage(data);
                        // Both heartbeat branches write this console line each time one is parsed.
                        Console.WriteLine(">> H heartbeat");
                        break;
                    case MLPMessageType.CompletedLapResults:
                        result = new StandingsMessage(data);
                        break;
                    case MLPMessageType.Section:
                        result = new SectionTimeMessage(data);
                        break;
                    case MLPMessageType.LineCrossing:
                        result = new CarTimingMessage(data);
                        break;
                    case MLPMessageType.Flag:
                        result = new RaceSummaryMessage(data);
                        break;
                    case MLPMessageType.InvalidatedLap:
                        result = new PlainMessage(data);
                        break;
                    case MLPMessageType.NewLeader:
                        result = new LapProgressMessage(data);
                        break;
                    case MLPMessageType.CurrentEntry:
                        result = new EntrantMessage(data);
                        break;
                    case MLPMessageType.Run:
                        result = new EventInfoMessage(data);
                        break;
                    case MLPMessageType.Track:
                        result = new TrackInfoMessage(data);
                        break;
                    case MLPMessageType.Announcement:
                        result = new AlertMessage(data);
                        break;
                    case MLPMessageType.Version:
                        result = new VersionMessage(data);
                        break;
                    case MLPMessageType.RpTemperature:
                        result = new WeatherMessage(data);
                        break;
                    case MLPMessageType.RpMessageM:
                        result = new TextMessage(data);
                        break;
                    case MLPMessageType.RpMessageO:
                        result = new RaceResultMessage(data);
                        break;
                    case MLPMessageType.RpMessageQ:
                        result = new QualifyingResultMessage(data);
                        break;
                    case MLPMessageType.RpMessageU:
                        result = new UpdateMessage(data);
                        break;
                    case MLPMessageType.RpHeartbeat:
                        result = new EventInfoMessage2(data);
                        Console.WriteLine(">> H heartbeat");
                        break;
                    case MLPMessageType.RpTelemetry:
                        // TelemetryMessage's constructor does not pass the array to the base class
                        // and reads it by raw position instead.
                        result = new TelemetryMessage(data);
                        break;
                    case MLPMessageType.Unknown:
                        result = null;
                        break;
                    default:
                        break;
                }

                return result;
            }
            catch (Exception)
            {
                // Constructor failures, such as missing positions or number parse errors, end here
                // and give null, just as an unknown type does.
                return null;
            }
        }

    }
}
