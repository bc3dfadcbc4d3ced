/*
 * Maps rows of the wh_config table to objects keyed by WH_GID, not by WH_ID. This mapping
 * therefore does not make WH_ID unique, and two rows may share it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wh_config: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(WH_GID))]
    [Table("wh_config")]
    public partial class wh_config
    {
        public string WH_DATABASE { get; set; }
        public string WH_DATABASE_TYPE { get; set; }
        public string WH_DB_LOGIN_ID { get; set; }
        public string WH_DB_LOGIN_PWD { get; set; }
        /// <summary>
        /// This is a string, not a number, so any code that needs a numeric port must convert the
        /// text itself.
        /// </summary>
        public string WH_DB_PORT { get; set; }
        /// <summary>
        /// This is the key. It must be filled and unique before a row is inserted.
        /// </summary>
        public string WH_GID { get; set; }
        public string WH_ID { get; set; }
        public string WH_NAME { get; set; }
        public string WH_SERVER { get; set; }
    }
}
