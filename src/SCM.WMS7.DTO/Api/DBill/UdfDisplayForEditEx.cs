using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.DBill
{
    public class UdfDisplayForEditEx
    {
        public string ListButton { get; set; }
        public List<object> UdfDisplayForEditList { get; set; }
        public List<object> UdfRecordSetLineList { get; set; }
        public string guid { get; set; }
        public string name { get; set; }
        public string tn { get; set; }
    }
}
