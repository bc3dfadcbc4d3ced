// Stand-in for another system of the suite (SCM.RoleManage.DTO), which can't be had: the number formats of a
// tenant as its user-setting call gives them (decimal places, as text).
namespace SCM.RoleManage.DTO
{
    public class UserFormatSettingDTO
    {
        public string Aging { get; set; }
        public string DateFormatString { get; set; }
        public string Quantity { get; set; }
        public string WeightVolume { get; set; }
        public string UnitPrice { get; set; }
        public string Money { get; set; }
    }
}
