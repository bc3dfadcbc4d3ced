/*
 * Pairs a table name with an SQL text as two settable strings.
 */
namespace SCM.WMS7.Service.Outbound.WaveTemplate
{
    public class HavingConditionItem
    {
        public string TableName { get; set; }

        public string SQL { get; set; }
    }
}
