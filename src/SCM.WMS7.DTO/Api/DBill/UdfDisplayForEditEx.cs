/*
 * Collects buttons, edit display settings and record set lines, along with guid, name and tn
 * strings.
 */
using Quantum.FrameWorkCore.WebUI.UDF;
using SCM.Configration.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.DBill
{
    public class UdfDisplayForEditEx
    {
        /// <summary>
        /// UdfButton, as declared here, has no members, so these list items carry no data.
        /// </summary>
        public List<UdfButton> ListButton { get; set; }
        public List<UdfDisplayForEdit> UdfDisplayForEditList { get; set; }
        public List<global::SCM.Configration.DTO.Udf.UdfRecordSetLine> UdfRecordSetLineList { get; set; }
        public string guid { get; set; }
        public string name { get; set; }
        public string tn { get; set; }
    }
}
