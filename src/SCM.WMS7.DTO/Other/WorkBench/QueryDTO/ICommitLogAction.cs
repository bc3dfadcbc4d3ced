/*
 * Describes an action that holds request, response and exception text and writes its log through
 * CommitLogDb.
 */
namespace SCM.WMS7.DTO.Other.WorkBench.QueryDTO
{
    public interface ICommitLogAction
    {
        string ExceptionMsg { get; set; }
        string Request { get; set; }
        string Response { get; set; }
        void CommitLogDb();
    }
}
