// Stand-in for another system of the suite (SCM.TMS7.DTO.OrderInfo), which can't be had: declared from its uses in src/.
namespace SCM.TMS7.DTO.OrderInfo
{
    public class PublicSysCodeSetting
    {
        public string LENGTH_UNIT { get; set; }
        public string VOLUME_UNIT { get; set; }
        public string WEIGHT_UNIT { get; set; }
    }
}
