/*
 * ORDER_DATA is typed object, so any payload fits and no shape is checked. ORDER_ID, TYPE and
 * WH_ID are strings.
 */
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Const.Interactive
{
    public class PushTaskDTO
    {
        public object ORDER_DATA { get; set; }
        public string ORDER_ID { get; set; }
        public string TYPE { get; set; }
        public string WH_ID { get; set; }
    }
}
