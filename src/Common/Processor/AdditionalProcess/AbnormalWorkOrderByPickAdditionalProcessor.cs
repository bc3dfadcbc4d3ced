namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    public abstract class AbnormalWorkOrderByPickAdditionalProcessor
    {
    }
}
