namespace SCM.WMS7.DTO.CustomsDeclaration.Prilalix
{
    public class SendMsgDto
    {
    }
}
