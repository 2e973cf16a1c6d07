/*
 * Track description built from multiloop fields: name, type and length, then a decimal section
 * count followed by four strings per section, collected into TrackSection objects.
 */
using System;
using System.Collections.Generic;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class TrackInfoMessage : MLPMessageBase, IMLPMessage
    {

        // sample $T000000¦2739A¦14D2E¦1550C¦8¦___4 2800 ____3 2200 ____2 4400 ____1 3400 ____4 2200 ____3 4000 ____2 2200 ____1 1400¦BA16¦000000¦
        public static string ID = "0";

        public string TrackName { get; set; }
        public string TrackType { get; set; }
        public string TrackLength { get; set; }

        public double TrackLengthMiles { get; set; }

        public int NumberOfSections { get; set; }

        public List<TrackSection> TrackSections { get; set; }

        public TrackInfoMessage() : base() { }
        public TrackInfoMessage(string[] fields) : base(fields)
        {
            TrackName = Data[0];
            TrackType = Data[1];
            TrackLength = Data[2];
            // int.Parse reads decimal and throws on non-numeric text. Section i uses Data[4+4i]
            // through Data[7+4i], so two sections need Data up to index 11, sixteen fields in all,
            // or the loop throws.
            NumberOfSections = int.Parse(Data[3]);
            TrackSections = new List<TrackSection>();
            for (int i = 0; i < NumberOfSections; i++)
            {
                TrackSection ts = new TrackSection()
                {
                    name = Data[4 + (i * 4)],
                    length = Data[5 + (i * 4)],
                    startLabel = Data[6 + (i * 4)],
                    endLabel = Data[7 + (i * 4)]
                }
                ;
                TrackSections.Add(ts);
            }

            Double ret = 0;
            // Parsed with the current culture; text that does not parse gives 0.
            TrackLengthMiles = Double.TryParse(TrackLength, out ret) ? ret : 0;
        }

        public override string GetId()
        {
            // This is the constant '0', so every track message has the same Id.
            return TrackInfoMessage.ID;
        }

        public override void SetId(string value)
        {
        }

    }

    /// <summary>
    /// Holds four raw strings per section, filled by the constructor loop above.
    /// </summary>
    public class TrackSection
    {
        public string name { get; set; }
        public string length { get; set; }
        public string startLabel { get; set; }
        public string endLabel { get; set; }

        public TrackSection() { }
    }
}
