namespace SCM.WMS7.Service.Common.Processor.CustomizedProcessor
{
    public interface IDisassemblyBomAdditionalProcess<T>
    {
    }
}
