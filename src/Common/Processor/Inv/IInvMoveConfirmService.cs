namespace SCM.WMS7.Service.Common.Processor.Inv
{
    public interface IInvMoveConfirmService
    {
    }
}
