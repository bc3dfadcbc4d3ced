/*
 * Class without members; instances carry no review data.
 */
namespace SCM.WMS7.DTO.Api.Alronor
{
    public class WaveReviewDTO
    {
    }
}
