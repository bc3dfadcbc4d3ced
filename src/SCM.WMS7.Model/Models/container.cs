/*
 * Maps container rows keyed by CONTAINER_ID. The class also carries an EfEntityToDtoMapping
 * attribute that names ContainerQueryDTO.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table container: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CONTAINER_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.ContainerQueryDTO))]
    [Table("container")]
    public partial class container
    {
        public decimal? CONTAINER_HEIGHT { get; set; }
        public string CONTAINER_ID { get; set; }
        /// <summary>
        /// CONTAINER_LENGTH and CONTAINER_WIDTH are non-nullable, unlike CONTAINER_HEIGHT, so a new
        /// instance holds 0 for both, and a stored NULL in either makes loading throw.
        /// </summary>
        public decimal CONTAINER_LENGTH { get; set; }
        public string CONTAINER_LOAD_STATUS_SC { get; set; }
        public string CONTAINER_LOCATION { get; set; }
        public string CONTAINER_TYPE { get; set; }
        public string CONTAINER_UDF1 { get; set; }
        public string CONTAINER_UDF3 { get; set; }
        public string CONTAINER_UDF5 { get; set; }
        public string CONTAINER_UDF7 { get; set; }
        public string CONTAINER_UDF9 { get; set; }
        public string CONTAINER_USE_STATUS_SC { get; set; }
        /// <summary>
        /// Nullable, like the limits beside it. A lifted comparison such as CONTAINER_VOLUME &gt;
        /// CONTAINER_VOLUME_LIMIT is false when either side is null.
        /// </summary>
        public decimal? CONTAINER_VOLUME { get; set; }
        public decimal? CONTAINER_VOLUME_LIMIT { get; set; }
        public decimal? CONTAINER_WEIGHT_LIMIT { get; set; }
        public decimal CONTAINER_WIDTH { get; set; }
    }
}
