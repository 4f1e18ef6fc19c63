/*
 * Exchange rate row for one ISO code against a base on one day.
 */
using System;

namespace Bidding.Tag.API.Database.Model
{
    public class Currency: Entity
    {
        public DateTime Day { get; set; }

        public string ISOCode { get; set; }

        public decimal Rate { get; set; }

        public string Base { get; set; }
    }
}
