/*
 * Holds a dated temperature reading with a text summary.
 */
using System;

namespace Bidding.Tag.API
{
    public class WeatherForecast
    {
        public DateTime Date { get; set; }

        public int TemperatureC { get; set; }

        /// <summary>
        /// At 20 C, 20 / 0.5556 is 35.99, truncated to 35, which gives 67.
        /// </summary>
        public int TemperatureF => 32 + (int)(TemperatureC / 0.5556);

        public string Summary { get; set; }
    }
}
