/*
 * Parses a weather record into a clock, ambient temperature with a "°F" suffix, humidity, pressure
 * scaled by 100, wind speed in mph, and wind direction both in degrees and as a 16-point compass
 * label. A count at Data[6] is followed by name and value pairs, stored as Fahrenheit in
 * temperatures. Every instance reports the shared static ID "0".
 */
using ServiceStack.Text;
using System;
using System.Collections.Generic;

namespace Norvitro.Lorvolin.Protocols.Indycar.Multiloop
{
    public class WeatherMessage : MLPMessageBase, IMLPMessage
    {
        public static string ID = "0";
        public string clock { get; set; }
        public string ambientTemperature { get; set; }
        public string relativeHumidity { get; set; }
        public string pressure { get; set; }
        public string windSpeed { get; set; }
        public int windDirectionDeg { get; set; }
        public string windDirection { get; set; }
        public string data1 { get; set; }
        public string data2 { get; set; }
        public string data3 { get; set; }
        public string data4 { get; set; }
        public Dictionary<string, double> temperatures { get; set; }

        public WeatherMessage() { }
        public WeatherMessage(string[] fields) : base(fields)
        {
            clock = Utils.FromHexSecToTimeSpanString(Data[0]);
            ambientTemperature = Utils.FromHexToNumberString(Data[1]) + "°F";
            relativeHumidity = Data[2];
            // The number is divided by 100 and formatted in the current culture, so 2992 gives
            // 29.92.
            pressure = (Utils.FromHexToNumber(Data[3]) / 100.0f).ToString();
            windSpeed = Data[4] + " mph";
            windDirectionDeg = Utils.FromHexToNumber(Data[5]);
            windDirection = degToText(windDirectionDeg);

            temperatures = new Dictionary<string, double>();
            // The count is parsed with int.Parse, not the hex helper; pair i has its name at 7 +
            // 2i and its value at 8 + 2i.
            int numTemperature = int.Parse(Data[6]);
            for (int i = 0; i < numTemperature; i++)
            {
                double valueC = Utils.FromHexToNumber(Data[8 + i * 2]) / 100.0;
                // Each value is divided by 100 and then converted from Celsius to Fahrenheit, so
                // 2500 gives 25.0 and then 77.0.
                double valueF = (valueC * 9 / 5) + 32;
                // Dictionary.Add throws on a repeated name, and with no try block here the factory
                // then returns null.
                temperatures.Add(Data[7 + i * 2], valueF);
            }
        }

        private string degToText(int num)
        {
            // Rounds to the nearest of 16 sectors of 22.5 degrees: 100 gives 4.94, truncated to 4,
            // which is "E"; 350 gives 16.06, and 16 % 16 is 0, which is "N".
            int val = (int)((num / 22.5) + .5);
            string[] arr = new string[]{"N","NNE","NE","ENE","E","ESE", "SE", "SSE","S","SSW","SW","WSW","W","WNW","NW","NNW"};
            return arr[(val % 16)];
        }

        public static WeatherMessage FromString(string csv, char sep = '¦')
        {
            string[] splitted = csv.Split(sep);
            if (splitted == null || splitted.Length < 5) return null;

            return new WeatherMessage(splitted);
        }

        override public string GetId()
        {
            return ID;
        }

        override public void SetId(string value)
        {
            
        }
    }
}
