/*
 * One condition row: field name and value, operator, logic and group strings, two table codes and
 * an int sort order.
 */
namespace SCM.WMS7.DTO.Other
{
    public class ConstraintSetValue
    {
        public string filedName { get; set; }
        public string filedValue { get; set; }
        public string group { get; set; }
        public string logic { get; set; }
        public string op { get; set; }
        /// <summary>
        /// sortId defaults to zero when unset, so rows left unnumbered all sort together.
        /// </summary>
        public int sortId { get; set; }
        public string tableNameSC { get; set; }
        public string tableValueSC { get; set; }
        public string val { get; set; }
    }
}
