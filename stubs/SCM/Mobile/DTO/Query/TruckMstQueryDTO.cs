// Stand-in for another system of the suite (SCM.Mobile.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Mobile.DTO.Query
{
    /// <summary>A truck of the mobile system's truck master, found by its vehicle (EQUIPMENT_ID).</summary>
    public class TruckMstQueryDTO
    {
        public string EQUIPMENT_ID { get; set; }
        public string TruckMstUdf5 { get; set; }
        public string TruckMstUdf6 { get; set; }
    }
}
