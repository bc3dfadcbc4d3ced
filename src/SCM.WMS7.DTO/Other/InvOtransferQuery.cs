/*
 * Bundles detail query rows and pick detail query rows; both lists are null until assigned.
 */
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class InvOtransferQuery
    {
        public List<InvOtransferDetailQueryDTO> InvOtransferDetailQuery { get; set; }
        public List<InvOtransferOpickDetailQueryDTO> InvOtransferPickDetailQuery { get; set; }
    }
}
