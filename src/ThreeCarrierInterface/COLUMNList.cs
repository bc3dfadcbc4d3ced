/*
 * Holds one name/value pair as the strings filedName and filedValue.
 */
namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class COLUMNList
    {
        public string filedName { get; set; }
        public string filedValue { get; set; }
    }
}
