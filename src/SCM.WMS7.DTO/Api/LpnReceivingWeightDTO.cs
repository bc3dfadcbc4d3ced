/*
 * Pairs an integer Id with a nullable decimal Weight.
 */
namespace SCM.WMS7.DTO.Api
{
    public class LpnReceivingWeightDTO
    {
        public int Id { get; set; }
        public decimal? Weight { get; set; }
    }
}
