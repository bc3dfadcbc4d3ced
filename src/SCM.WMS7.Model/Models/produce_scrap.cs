/*
 * Maps produce_scrap header rows keyed by PRODUCE_SCRAP_ID. produce_scrap_loss_detail and
 * produce_scrap_status rows carry the same id. The class attribute names ProduceScrapQueryDTO as
 * its paired DTO type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table produce_scrap: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PRODUCE_SCRAP_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.ProduceScrapQueryDTO))]
    [Table("produce_scrap")]
    public partial class produce_scrap
    {
        public string ADJ_ID { get; set; }
        public string PRODUCE_LINE_ID { get; set; }
        public string PRODUCE_LOC { get; set; }
        public string PRODUCE_ORDER_ID { get; set; }
        public DateTime? PRODUCE_PROCESS_DATE { get; set; }
        public string PRODUCE_SCRAP_ID { get; set; }
        /// <summary>
        /// An int here, while produce_scrap_status.STATUS is a decimal, so comparing the two needs
        /// a conversion.
        /// </summary>
        public int PRODUCE_SCRAP_STATUS_SC { get; set; }
    }
}
