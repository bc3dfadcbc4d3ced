/*
 * Allocation strategy with its CONDITION_SQL and ORDER_BY text carried as raw strings, plus an
 * active flag.
 */
namespace SCM.WMS7.DTO.Query
{
    public class AllocateStrategyQueryDTO
    {
        public string ALLOCATE_STRATEGY_ID { get; set; }
        public string CONDITION_SQL { get; set; }
        public string IS_ACTIVE { get; set; }
        public string ORDER_BY { get; set; }
    }
}
