namespace SCM.WMS7.DTO.CustomsDeclaration.CALVINIX
{
    public class InvCountSerialDTO
    {
    }
}
