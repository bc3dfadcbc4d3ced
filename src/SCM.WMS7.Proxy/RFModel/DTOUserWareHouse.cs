/*
 * Pairs a USER_ID with a ROLE_ID as two strings, both null until set.
 */
namespace SCM.WMS7.Proxy.RFModel
{
    public class DTOUserWareHouse
    {
        public string USER_ID { get; set; }
        public string ROLE_ID { get; set; }
    }
}
