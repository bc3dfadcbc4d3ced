// Stand-in for the maker's framework (Quantum.USCMService.ServiceContracts), which can't be had: one entry of a
// putaway rule's strategy as the rule editor stores it (JSON): its order, the field it tests, the operator and
// the table and field that give the value.
namespace Quantum.USCMService.ServiceContracts
{
    public class PutawayRuleSetValue
    {
        /// <summary>Order of the entry (0 first).</summary>
        public int sortId { get; set; }

        public string table_field { get; set; }

        public string op { get; set; }

        public string value_table { get; set; }

        public string value_field { get; set; }
    }
}
