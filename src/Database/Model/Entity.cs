/*
 * Base of the stored rows: a string key generated on insert (a GUID in the API tests) and two
 * timestamps.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Bidding.Tag.API.Database.Model
{
    public abstract class Entity
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public string Id { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime ModificationDate { get; set; }
    }
}
