using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The inv_otransfer_detail_udf row as the UI edits and lists it (registered against inv_otransfer_detail_udf with AddModelDto in RegisterOraModel).
    /// </summary>
    public class InvOtransferDetailUdfEditDTO
    {
    }
}
