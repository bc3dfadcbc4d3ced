namespace SCM.WMS7.DTO.Other.WorkBench.QueryDTO
{
    public interface ICommitLogAction
    {
    }
}
