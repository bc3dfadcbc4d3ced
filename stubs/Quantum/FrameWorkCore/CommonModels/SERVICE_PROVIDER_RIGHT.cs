// Stand-in for the maker's framework (Quantum.FrameWorkCore.CommonModels), which can't be had: a service provider (carrier) the user may work for.
namespace Quantum.FrameWorkCore.CommonModels
{
    public class SERVICE_PROVIDER_RIGHT
    {
        public string SERVICE_PROVIDER_GID { get; set; }
        public string SERVICE_PROVIDER_ID { get; set; }
        public string IS_AUTHORIZATION { get; set; }
        public string IS_DEFAULT { get; set; }
    }
}
