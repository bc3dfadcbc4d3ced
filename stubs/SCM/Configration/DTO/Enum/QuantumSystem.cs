// Stand-in for another system of the suite (SCM.Configration.DTO.Enum), which can't be had: declared from its uses in src/.
// The systems of the suite; callers turn a member into its code with the framework's Code() extension.
namespace SCM.Configration.DTO.Enum
{
    public enum QuantumSystem
    {
        WMS7,
        WMS7Cloud,
        Wms7,
        Wms,
    }
}
