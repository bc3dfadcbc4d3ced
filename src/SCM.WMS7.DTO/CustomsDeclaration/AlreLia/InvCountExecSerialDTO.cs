namespace SCM.WMS7.DTO.CustomsDeclaration.AlreLia
{
    public class InvCountExecSerialDTO
    {
    }
}
