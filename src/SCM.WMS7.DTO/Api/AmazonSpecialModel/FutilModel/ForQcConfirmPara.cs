namespace SCM.WMS7.DTO.Api.AmazonSpecialModel.FutilModel
{
    public class ForQcConfirmPara
    {
    }
}
