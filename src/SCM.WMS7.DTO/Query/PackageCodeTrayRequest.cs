/*
 * Request shape carrying either one carton number or a list of them, together with a hand label,
 * package and waybill number and an auto-create switch.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PackageCodeTrayRequest
    {
        public string CARTON_NO { get; set; }
        /// <summary>
        /// This list starts out null rather than empty, so readers must check for null before
        /// enumerating it.
        /// </summary>
        public List<string> CARTON_NO_LIST { get; set; }
        public string HANDLABEL_ID { get; set; }
        public bool IS_AUTO_CREATE { get; set; }
        public string PACKAGE_NO { get; set; }
        public string WAYBILL_NO { get; set; }
    }
}
