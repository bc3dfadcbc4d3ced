/*
 * Holds only a putaway strategy id and is the element type of
 * PutawayStrategyEditDTO.PutawayStrategySqlEditList.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class PutawayStrategySqlEditDTO
    {
        public string PUTAWAY_STRATEGY_ID { get; set; }
    }
}
