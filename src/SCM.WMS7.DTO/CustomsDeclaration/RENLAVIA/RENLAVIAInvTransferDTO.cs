/*
 * Transfer request for one owner and external transfer id, with detail lines and a UDF setting for
 * the header; each line has its own UDF as well.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.RENLAVIA
{
    public class RENLAVIAInvTransferDTO
    {
        public List<RENLAVIAInvTransferDetailDTO> DETAILS { get; set; }
        public string EXTERNAL_TRANSFER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public UDFSettingDTO UDF { get; set; }
    }
}
