namespace SCM.WMS7.Service.ThreeCarrierInterface.Sign
{
    public class JDTokenReponse
    {
        public virtual DbSet<code> code { get; set; }
        public string access_token { get; set; }
    }
}
