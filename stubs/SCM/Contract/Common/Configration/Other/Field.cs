// Stand-in for another system of the suite (SCM.Contract.Common.Configration.Other), which can't be had: declared from its uses in src/.
namespace SCM.Contract.Common.Configration.Other
{
    public class Field
    {
        public string FieldId { get; set; }
        public string FieldName { get; set; }
    }
}
