using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The billing_statement_payment row as the UI edits and lists it (registered against billing_statement_payment with AddModelDto in RegisterOraModel).
    /// </summary>
    public class BillingStatementPatmentQueryDTO
    {
    }
}
