namespace SCM.WMS7.DTO.Api.CustomsDeclaration.EVMENIX
{
    public class EVMENIXReceiptDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
    }
}
