namespace SCM.WMS7.DTO.Enum.WebWork
{
    /// <summary>
    /// Carries an inventory info query parameter that holds only the station.
    /// </summary>
    public class InvInfoQueryPara
    {
        public string Station { get; set; }
    }
}
