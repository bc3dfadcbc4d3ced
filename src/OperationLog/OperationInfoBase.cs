/*
 * Carries the input for one operation log. The shared base holds the business id, module, status
 * and commit flag. The two subclasses add either a generated CRUD entry or a caller-built JSON
 * log.
 */
namespace SCM.WMS7.Service.OperationLog
{
    public class OperationInfoBase
    {
        /// <summary>
        /// When true, the log is committed right after it is stored; otherwise it stays pending in
        /// the unit of work.
        /// </summary>
        public bool IsCommit { get; set; }
        public string BussnessId { get; set; }

        public OperationModule OperationModule { get; set; }
        /// <summary>
        /// A null status is recorded as OperationStatus.Success.
        /// </summary>
        public OperationStatus? Status { get; set; }
    }

    public class OperationInfo : OperationInfoBase
    {
        /// <summary>
        /// 业务行号，1对多要加上，例如10，20
        /// </summary>
        public string BussnessLineIds { get; set; }
        public Operation Operation { get; set; }
        /// <summary>
        /// 操作的整个json,为了列表展示
        /// </summary>
        public string WholeLog { get; set; }
    }

    public class UdfOperationInfo : OperationInfoBase
    {
        /// <summary>
        /// 操作的JSON
        /// </summary>
        public string OperationLog { get; set; }
    }
}
