// Stand-in for the maker's framework (Quantum.FrameWorkCore.CommonModels), which can't be had: a customer the user may work for.
namespace Quantum.FrameWorkCore.CommonModels
{
    public class CUSTOMER_RIGHT
    {
        public string CUSTOMER_GID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string IS_AUTHORIZATION { get; set; }
        public string IS_DEFAULT { get; set; }
    }
}
