/*
 * Carries only a warehouse id, WH_ID, as a string that is null until set.
 */
namespace SCM.WMS7.DTO.Displayer
{
    public class FinishConfirmRestDTO
    {
        public string WH_ID { get; set; }
    }
}
