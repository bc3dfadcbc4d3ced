using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class WhConfigEditDTO
    {
        /// <summary>The key of wh_config (the warehouse GID), which the insert of a new configuration needs.</summary>
        public string WH_GID { get; set; }
        public string WH_DATABASE { get; set; }
        public string WH_DATABASE_TYPE { get; set; }
        public string WH_DB_LOGIN_ID { get; set; }
        public string WH_DB_LOGIN_PWD { get; set; }
        public string WH_DB_PORT { get; set; }
        public string WH_ID { get; set; }
        public string WH_SERVER { get; set; }
        public string WH_NAME { get; set; }
    }
}
