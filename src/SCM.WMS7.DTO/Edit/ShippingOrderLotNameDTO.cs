/*
 * Describes one lot attribute: its code, label, type, current value, web-disable flag and template
 * id. It also holds DropDownDatas, a list of DropDownData that is named in full from
 * SCM.WMS7.Service.ComonSql and stays null until assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingOrderLotNameDTO
    {
        public List<SCM.WMS7.Service.ComonSql.DropDownData> DropDownDatas { get; set; }
        public string LOT_ATTR { get; set; }
        public string LOT_ATTR_LABEL { get; set; }
        public string LOT_ATTR_TYPE { get; set; }
        public string LOT_ATTR_VALUE { get; set; }
        public string LOT_ATTR_WEB_DISABLE { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
    }
}
