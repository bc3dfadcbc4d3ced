namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A line of a shipping order sent for update: chooseWay says whether it is a "NEW" line or an "UPDATE" of one.</summary>
    public class BRINEZOOrderDetailEditDTO : ShippingOrderDetailEditDTO
    {
        public string chooseWay { get; set; }
    }
}
