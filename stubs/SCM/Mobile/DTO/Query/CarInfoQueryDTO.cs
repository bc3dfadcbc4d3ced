// Stand-in for another system of the suite (SCM.Mobile.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Mobile.DTO.Query
{
    /// <summary>A vehicle's data: its serial number and certificate, engine and VIN numbers.</summary>
    public class CarInfoQueryDTO
    {
        public string SERNR { get; set; }
        public string ZN_CER { get; set; }
        public string ZN_NCER { get; set; }
        public string ZN_ENG { get; set; }
        public string ZN_NENG { get; set; }
        public string ZN_VIN { get; set; }
        public string ZN_NVIN { get; set; }
    }
}
