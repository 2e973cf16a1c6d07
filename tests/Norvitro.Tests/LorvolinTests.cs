/*
 * Checks the decoders of several timing feeds by giving each one a hand-built record and asserting
 * the fields it exposes. Multiloop records use "¦" between fields and hex numbers that become
 * clocks, laps and elapsed times. RMonitor records are comma-separated, Cosworth bundles are
 * binary and built from 20-byte CAN records, Dorna standings have fixed columns, and SportVision
 * sends XML. The last tests cover lap averaging, URL building and the flag derived from laps to
 * go. Each test stands alone, and unknown or malformed input must give null or an empty list
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norvitro.Lorvolin;
using Norvitro.Lorvolin.Common.Types;
using Norvitro.Lorvolin.Protocols.Cosworth;
using Norvitro.Lorvolin.Protocols.Dorna;
using Norvitro.Lorvolin.Protocols.Indycar.Multiloop;
using Norvitro.Lorvolin.Protocols.RMon;
using Norvitro.Lorvolin.Protocols.SportVision;
using Xunit;

namespace Norvitro.Tests
{
    public class LorvolinTests
    {
        [Fact]
        public void MultiloopRecordsParseByTheirLetter()
        {
            // Hex fields become decimal text or times: 1F is sequence 31 padded to eight digits,
            // and B43E is 46142 seconds of the day, shown as 12:49:02. C9E34 is 826932
            // ten-thousandths of a second, shown as 1:22.6932. The letter K maps to Checkered, and
            // FFFF comes back as lapsToGo "9999".
            var heartbeat = Assert.IsType<HeartbeatMessage>(IndycarMessageFactory.Parse("$H¦R¦1F¦pre¦K¦B43E¦C9E34¦FFFF"));
            Assert.Equal("00000031", heartbeat.SequenceNumber);
            Assert.Equal(FlagType.Checkered, heartbeat.flagType);
            Assert.Equal("12:49:02", heartbeat.clock);
            Assert.Equal("1:22.6932", heartbeat.raceTime);
            Assert.Equal("9999", heartbeat.lapsToGo);
            heartbeat.flagType = FlagType.Checkered;
            Assert.Equal(FlagType.Checkered, heartbeat.flagType);

            // The car number "12" stays as sent, while hex 1A becomes UniqueId "26". The same
            // C9E34 time is also exposed as the raw 826932.
            var crossing = Assert.IsType<CarTimingMessage>(IndycarMessageFactory.Parse("$L¦R¦2¦pre¦12¦1A¦SF¦T¦C9E34¦G¦P"));
            Assert.Equal("12", crossing.CarNumber);
            Assert.Equal("26", crossing.UniqueId);
            Assert.Equal(826932, crossing.ElapsedTime);
            // Hours don't wrap at 24: 35A4E900 is 900000000 ten-thousandths, or 90000 seconds,
            // shown as 25:00:00.0000. The weather clock 15F90 is the same 90000 seconds without a
            // fraction.
            Assert.Equal("25:00:00.0000", Assert.IsType<CarTimingMessage>(IndycarMessageFactory.Parse("$L¦R¦2¦pre¦12¦1A¦SF¦T¦35A4E900¦G¦P")).ElapsedTimeString);
            Assert.Equal("25:00:00", Assert.IsType<WeatherMessage>(IndycarMessageFactory.Parse("$W¦R¦4¦pre¦15F90¦4E¦50¦2A30¦5¦0¦0")).clock);

            // Hex A gives lap "10", and the elapsed time uses the same m:ss.ffff form as the
            // heartbeat.
            var leader = Assert.IsType<LapProgressMessage>(IndycarMessageFactory.Parse("$N¦R¦3¦pre¦7¦1A¦A¦C9E34¦2"));
            Assert.Equal("1:22.6932", leader.elapsedTime);
            Assert.Equal("10", leader.lapNumber);

            // An unknown letter, an empty line and an $L record too short for its fields all give
            // null instead of throwing.
            Assert.Null(IndycarMessageFactory.Parse("$Z¦R¦3¦pre¦1"));
            Assert.Null(IndycarMessageFactory.Parse(""));
            Assert.Null(IndycarMessageFactory.Parse("$L¦R¦2¦pre¦12"));
        }

        [Fact]
        public void MultiloopFlagsRoundTrip()
        {
            var info = new EventInfoMessage2 { flagType = FlagType.Yellow };
            Assert.Equal(FlagType.Yellow, info.flagType);
            // The type name is chosen from the letter in the first field, here C.
            Assert.Equal("completed lap results", new MLPMessageBase(new[] { "$C", "R", "1", "pre", "x" }).MLPTypeName);

            // Each type's own FromString splits on the same separator: EventName is the fifth
            // field, and the text message's body is the seventh.
            Assert.Equal("Indy 500", EventInfoMessage2.FromString("$E¦R¦1¦pre¦Indy 500¦IMS").EventName);
            Assert.Equal("hello", TextMessage.FromString("$T¦R¦1¦pre¦a¦b¦hello").message);
            Assert.IsType<RaceResultMessage>(RaceResultMessage.FromString("$R¦R¦1¦pre¦12"));
            Assert.IsType<WeatherMessage>(WeatherMessage.FromString("$W¦R¦4¦pre¦15F90¦4E¦50¦2A30¦5¦0¦0"));
            Assert.IsType<UpdateMessage>(UpdateMessage.FromString("$U¦R¦1¦pre¦1"));
        }

        [Fact]
        public void RMonitorRecordsParseByTheirTag()
        {
            // Quotes are stripped from fields: 14 is laps to go, the third value "13:34:23" is the
            // clock, and the word Green maps to FlagType.Green.
            var heartbeat = Assert.IsType<Heartbeat>(RMonFactory.ToRMon("$F,14,\"00:12:45\",\"13:34:23\",\"00:09:47\",\"Green\""));
            Assert.Equal("14", heartbeat.lapsToGo);
            Assert.Equal("13:34:23", heartbeat.clock);
            Assert.Equal(FlagType.Green, heartbeat.flagType);

            var update = Assert.IsType<RaceUpdate>(RMonFactory.ToRMon("$G,3,\"1234BE\",14,\"01:12:47.872\""));
            // The id is reachable both through the IRMonMessage interface and through the Id
            // property.
            Assert.Equal("3", ((IRMonMessage)update).GetId());
            Assert.Equal("3", update.Id);
            Assert.Equal("1234BE", update.RegistrationNumber);
            Assert.Equal(14, update.Laps);

            // A total time of 59:59:59.999 is shown as "---", while the lap time is kept as sent.
            var passing = Assert.IsType<Passing>(RMonFactory.ToRMon("$J,\"1234BE\",\"00:02:03.826\",\"59:59:59.999\""));
            Assert.Equal("00:02:03.826", passing.LapTime);
            Assert.Equal("---", passing.TotalTime);

            // A comma inside quotes doesn't split the field, so "Smith, Jr." stays whole; Brand is
            // the quoted "USA" after the names.
            var competitor = Assert.IsType<Competitor>(RMonFactory.ToRMon("$A,\"1234BE\",\"12\",52474,\"John\",\"Smith, Jr.\",\"USA\",5"));
            Assert.Equal("Smith, Jr.", competitor.LastName);
            Assert.Equal("USA", competitor.Brand);

            Assert.Null(RMonFactory.ToRMon("$Q,1"));
            Assert.Null(RMonFactory.ToRMon(null));
        }

        /// <summary>
        /// Builds one 20-byte record: 1000 big-endian in bytes 0–3, bytes 4–7 zero, the CAN id
        /// big-endian in bytes 8–11, and the payload from byte 12. Reverse turns BitConverter's
        /// little-endian output into big-endian on little-endian machines. A payload longer than
        /// eight bytes makes CopyTo throw.
        /// </summary>
        static byte[] Record(uint canId, params byte[] payload)
        {
            var record = new byte[20];
            BitConverter.GetBytes(1000u).Reverse().ToArray().CopyTo(record, 0);
            BitConverter.GetBytes(canId).Reverse().ToArray().CopyTo(record, 8);
            payload.CopyTo(record, 12);
            return record;
        }

        [Fact]
        public void CosworthBundleDecodesEachRecord()
        {
            var records = Record(0x7C0, 0x1F, 0x40).Concat(Record(0x7D0, 0, 0, 0, 0x64, 0, 0, 0, 7)).Concat(Record(0x7CA)).ToArray();
            // The header is the four marker bytes, a two-byte length 0 and 63 (the 60 record bytes
            // plus 3), then 1, 0 and the car number 5. The byte cast only holds while the records
            // total at most 252 bytes.
            var header = new byte[] { 0x6D, 0x5D, 0x0A, 0x82, 0, (byte)(records.Length + 3), 1, 0, 5 };
            var bundle = new CosworthBundle(header.Concat(records).ToArray());

            Assert.Equal(5, bundle.header.carNumber);
            // Three records give two messages: the 0x7C0 and 0x7D0 records decode, and the empty
            // 0x7CA record adds no entry.
            Assert.Equal(2, bundle.dataMessages.Count);
            // Payload bytes 0x1F, 0x40 read as 0x1F40, which is 8000.
            Assert.Equal(8000, Assert.IsType<CW_7C0>(bundle.dataMessages[0]).RPM);
            var loop = Assert.IsType<CosworthLoopPacket>(bundle.dataMessages[1]);
            // The loop record's first four payload bytes, 0 0 0 0x64, give distance 100; the last
            // four give loop id 7.
            Assert.Equal(7, loop.loopID);
            Assert.Equal(100, loop.loopDistance);
            // The Id is the records' leading 1000, zero-padded to nine digits.
            Assert.Equal("000001000", bundle.Id);

            // A header followed by only 10 of a record's 20 bytes yields no messages and no
            // exception.
            Assert.Empty(new CosworthBundle(header.Take(9).Concat(records.Take(10)).ToArray()).dataMessages);
        }

        [Fact]
        public void DornaStandingsParseFixedColumns()
        {
            // The message is framed by STX and EOT. It starts with type "RS" and lap count 12, and
            // each CR-separated row holds position " 1", bike "93", a time column and the name in
            // fixed columns.
            var dorna = new DornaMessageBase("\u0002RS12\r 193  1.234 M.SMITH\r 246-1      J.DOE\u0004");
            Assert.Equal("RS", dorna.MessageType);
            var standings = RaceStanding.FromDorna(dorna);
            Assert.Equal(2, standings.Count);
            Assert.Equal(1, standings[0].Position);
            Assert.Equal("93", standings[0].BikeNumber);
            // The leader's time column becomes "---", and a "-1" in that column becomes "-1 LAP"
            // for the second row.
            Assert.Equal("---", standings[0].TimeBehindLeader);
            // A space is inserted after the initial's period.
            Assert.Equal("M. SMITH", standings[0].DriverName);
            Assert.Equal(12, standings[0].Laps);
            Assert.Equal("46", standings[1].BikeNumber);
            Assert.Equal("-1 LAP", standings[1].TimeBehindLeader);
            // An empty message gives null rather than an empty list.
            Assert.Null(RaceStanding.FromDorna(new DornaMessageBase("")));
            // Data drops the STX and ETX framing bytes.
            Assert.Equal("RS12", new DornaMessageBase("\u0002RS12\u0003").Data);
        }

        [Fact]
        public void SportVisionTelemetryParsesFastOrByXml()
        {
            Telemetry t;
            // The XML elements Car, Spd, RPM and Thr fill Car, Speed, RPM and Throttle; Speed
            // keeps its fraction, 187.5.
            Assert.True(Telemetry.TryParse("<Telem><Car>12</Car><Spd>187.5</Spd><RPM>11800</RPM><Thr>98</Thr><Brk>0</Brk></Telem>", out t));
            Assert.Equal("12", t.Car);
            Assert.Equal(187.5, t.Speed);
            Assert.Equal(11800, t.RPM);
            Assert.Equal(98, t.Throttle);

            RaceSummary summary;
            // The generic TryParse picks the RaceSummary type, and "01:23:45" becomes a TimeSpan
            // of 1 h 23 min 45 s.
            Assert.True(SportVisionMessage.TryParse("<race_summary><elapsed_time>01:23:45</elapsed_time><laps_completed>80</laps_completed></race_summary>", out summary));
            Assert.Equal(new TimeSpan(1, 23, 45), summary.ElapsedTime);
            Assert.Equal(80, summary.LapsCompleted);
        }

        [Fact]
        public void DriverAveragesItsTimedLaps()
        {
            // Only two lap times are set, and the result is their mean: 84.0 s and 85.0 s average
            // 84.5 s, shown as "1:24.5000", so the unset laps don't pull it down.
            var driver = new DriverInfo("12") { LastLapTime = "1:24.0000", LastLapTime2 = "1:25.0000" };
            driver.DoAvgCalc();
            Assert.Equal("1:24.5000", driver.AvgTime4);

            driver = new DriverInfo("12") { FirstName = "Ann", LastName = "Lee" };
            driver.UpdateFilename(urlPrefix: "http://art");
            driver.UpdateFilename("Pro Mazda", "http://art", urlExt: ".png");
            var numbers = DriverNumbers.Build(driver);
            Assert.Equal("http://art/ProMazda/12.png", numbers.UrlChip);
            // DriverNumbers.Build carries over the driver's headshot URL unchanged.
            Assert.Equal(driver.UrlHeadshot, numbers.UrlHeadshot);
        }

        [Fact]
        public void RaceFlagIsFinishAtZeroLapsToGo()
        {
            // With one lap to go RaceFlag reports "checkered" even though Flag is "green"; at zero
            // laps it reports "finish".
            Assert.Equal("checkered", new RaceStatus { LapsTotal = 50, LapsToGo = 1, Flag = "green" }.RaceFlag);
            Assert.Equal("finish", new RaceStatus { LapsTotal = 50, LapsToGo = 0, Flag = "green" }.RaceFlag);
        }
    }
}
