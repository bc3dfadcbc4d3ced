namespace SCM.WMS7.Service.VAS.DisassemblyOrder.DataBuilder
{
    public class DefaultDisassemblyAllocateDataBuilder
    {
    }
}
