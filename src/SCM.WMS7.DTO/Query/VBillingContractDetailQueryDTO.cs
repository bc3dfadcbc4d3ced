using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_billing_contract_detail row as the UI edits and lists it (registered against v_billing_contract_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class VBillingContractDetailQueryDTO
    {
    }
}
