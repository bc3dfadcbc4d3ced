// Stand-in for another system of the suite (SCM.Configration.Model.Models), which can't be had: declared from its uses in src/.
namespace SCM.Configration.Model.Models
{
    public class v_receipt_equipment
    {
        public string LPN_ID { get; set; }
    }
}
