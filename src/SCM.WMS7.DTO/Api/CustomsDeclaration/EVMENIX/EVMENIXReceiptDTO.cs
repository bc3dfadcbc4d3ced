namespace SCM.WMS7.DTO.Api.CustomsDeclaration.EVMENIX
{
    /// <summary>
    /// An EVMENIX receipt update: the CFB receipt (EXTERNAL_RECEIPT_ID and its DETAILS), handed to the CFB
    /// receipt flow (UpdateReceiptProcess.Init(CFBReceiptDTO)).
    /// </summary>
    public class EVMENIXReceiptDTO : global::SCM.WMS7.DTO.CustomsDeclaration.CFB.CFBReceiptDTO
    {
    }
}
