namespace SCM.WMS7.Model.Models.ThirdParty
{
    public class BinAPI
    {
    }
}
