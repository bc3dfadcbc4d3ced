/*
 * Maps the lifecycle table as an Entity Framework Core entity with a string key, nullable audit
 * dates and text columns read and written as they stand.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.DTO.Config.Lifecycle
{
    /// <summary>The table lifecycle: a lifecycle master of a process (LifecycleService), keyed by its UUID.</summary>
    [PrimaryKey(nameof(UUID))]
    [Table("lifecycle")]
    public class Lifecycle
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string ENTITY_TYPE { get; set; }
        /// <summary>
        /// Held as text, not a number, so any count use must parse it.
        /// </summary>
        public string NUMBER_OF_REPETITIONS { get; set; }
        public string PROCESS_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        /// <summary>
        /// The key named by the PrimaryKey attribute above.
        /// </summary>
        public string UUID { get; set; }
        public string WH_ID { get; set; }
    }
}
