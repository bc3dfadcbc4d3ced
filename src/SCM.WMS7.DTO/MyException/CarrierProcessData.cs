/*
 * Carrier processing flags and logs; AutoIntercept and OrderIsEnable are strings while Reviewed is
 * a bool.
 */
namespace SCM.WMS7.DTO.MyException
{
    public class CarrierProcessData
    {
        public string AllLog { get; set; }
        public string AutoIntercept { get; set; }
        public string OrderIsEnable { get; set; }
        public string OrderLog { get; set; }
        public bool Reviewed { get; set; }
    }
}
