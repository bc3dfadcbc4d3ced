/*
 * Holds two bool flags that default to false, so a new instance has both options unset.
 */
namespace SCM.WMS7.DTO.Query
{
    public class LocationOptions
    {
        public bool IsLocStatusExceipion { get; set; }
        public bool IsNotCheckLocStauts { get; set; }
    }
}
