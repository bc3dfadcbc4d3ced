/*
 * Two parallel sets of string fields, CLIENT_ and CUS_, each with a CD, a CODING, an ENAME and a
 * NAME, plus CLIENT_IE_TYPE on the client side.
 */
namespace SCM.WMS7.DTO.Base.Output
{
    public class CustomerParameter
    {
        public string CLIENT_CD { get; set; }
        public string CLIENT_CODING { get; set; }
        public string CLIENT_ENAME { get; set; }
        public string CLIENT_IE_TYPE { get; set; }
        public string CLIENT_NAME { get; set; }
        public string CUS_CD { get; set; }
        public string CUS_CODING { get; set; }
        public string CUS_ENAME { get; set; }
        public string CUS_NAME { get; set; }
    }
}
