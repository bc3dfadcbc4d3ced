namespace SCM.WMS7.DTO.Api.CustomsDeclaration.EVMENIX
{
    public class EVMENIXReceiptDTO
    {
    }
}
