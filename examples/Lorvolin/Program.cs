/*
 * Feeds one hand-built sample to each protocol parser and prints the resulting object's type name
 * with its ServiceStack JSON. The samples are literals in Main, and Print only formats what each
 * parser returns.
 */
using System;
using System.Linq;
using Norvitro.Lorvolin.Protocols.Cosworth;
using Norvitro.Lorvolin.Protocols.Dorna;
using Norvitro.Lorvolin.Protocols.Indycar.Multiloop;
using Norvitro.Lorvolin.Protocols.RMon;
using Norvitro.Lorvolin.Protocols.SportVision;
using ServiceStack;

namespace Examples.Lorvolin
{
    /// <summary>Parses one record of each protocol and prints the typed result.</summary>
    class Program
    {
        static void Main()
        {
            Print("Multiloop", IndycarMessageFactory.Parse("$L¦R¦2¦pre¦12¦1A¦SF¦T¦C9E34¦G¦P"));
            Print("RMonitor", RMonFactory.ToRMon("$G,3,\"1234BE\",14,\"01:12:47.872\""));

            // The Cosworth input is a 9-byte header followed by a 20-byte record, in which only
            // bytes 10 to 13 are set and the rest stay zero.
            byte[] record = new byte[20];
            record[10] = 0x07; record[11] = 0xC0; record[12] = 0x1F; record[13] = 0x40;
            byte[] header = { 0x6D, 0x5D, 0x0A, 0x82, 0, 23, 1, 0, 5 };
            // The bundle parses the joined array, and only its first data message is printed.
            Print("Cosworth", new CosworthBundle(header.Concat(record).ToArray()).dataMessages[0]);

            Print("Dorna", RaceStanding.FromDorna(new DornaMessageBase("RS12\r 193  1.234 M.SMITH\r 246-1      J.DOE")));

            Telemetry telemetry;
            // The bool result of TryParse is not read; Print gets whatever telemetry holds
            // afterwards.
            Telemetry.TryParse("<Telem><Car>12</Car><Spd>187.5</Spd><RPM>11800</RPM><Thr>98</Thr><Brk>0</Brk></Telem>", out telemetry);
            Print("SportVision", telemetry);
        }

        static void Print(string protocol, object message)
        {
            // GetType is called on message, so a null message throws NullReferenceException here.
            Console.WriteLine("{0} -> {1}: {2}", protocol, message.GetType().Name, message.ToJson());
        }
    }
}
