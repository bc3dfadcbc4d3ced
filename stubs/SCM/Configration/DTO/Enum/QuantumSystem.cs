// Stand-in for another system of the suite (SCM.Configration.DTO.Enum), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Enum
{
    public static class QuantumSystem
    {
    }
}
