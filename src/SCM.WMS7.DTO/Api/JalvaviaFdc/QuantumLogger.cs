namespace SCM.WMS7.DTO.Api.JalvaviaFdc
{
    public static class QuantumLogger
    {
    }
}
