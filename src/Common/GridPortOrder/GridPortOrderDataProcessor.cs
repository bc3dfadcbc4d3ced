/*
 * Moves a grid port order record (wave_pick_task_customer_split) to Complete or Close by its id.
 * Each public call loads the record through repo into the shared gridPort field and checks it. It
 * then sets STATUS and updates and commits through unitOfWorkWrap. The field is overwritten on
 * every call, so it only ever holds the record loaded last.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.GridPortOrder
{
    /// <summary>
    /// 滑道订单数据处理
    /// </summary>
    public class GridPortOrderDataProcessor : IGridPortOrderDataProcessor
    {
        private CrudRepositoryBase repo;
        wave_pick_task_customer_split gridPort;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        public GridPortOrderDataProcessor(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.repo = repo;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }
        private wave_pick_task_customer_split GridPort
        {
            get
            {
                return gridPort;
            }
        }
        private void Init(string guId)
        {
            gridPort = Get(guId);
        }
        /// <summary>
        /// 订单明细拣货完成
        /// </summary>
        /// <param name="guId"></param>
        public void Completed(string guId)
        {
            // Init must come before CheckExtist, because CheckExtist tests the loaded field and
            // does not query again.
            Init(guId);
            CheckExtist(guId);
            // Only a record with no status or with status New may be completed. Any other status
            // throws before anything is written.
            CheckStautsIsNew();
            GridPort.STATUS = GridPortOrderDataStatus.Complete;
            unitOfWorkWrap.Update(GridPort);
            unitOfWorkWrap.Commit();

        }
        /// <summary>
        /// 订单明细关闭完成
        /// </summary>
        /// <param name="guId"></param>
        public void Closed(string guId)
        {
            Init(guId);
            CheckExtist(guId);
            // Closing skips the status check, so a record in any status, including Complete, is
            // moved to Close.
            GridPort.STATUS = GridPortOrderDataStatus.Close;
            unitOfWorkWrap.Update(GridPort);
            unitOfWorkWrap.Commit();
        }
        private void CheckStautsIsNew()
        {
            // A null STATUS is treated like New and passes the check.
            if (GridPort.STATUS.HasValue)
            {
                if (GridPort.STATUS.Value != GridPortOrderDataStatus.New)
                {
                    // The message uses the loaded record's GUID, whereas the not-found message
                    // below has to fall back to the guId argument.
                    throw new BusinessException(string.Format(C.R("[{0}],非开放状态不允许进行操作"), GridPort.GUID));
                }
            }
        }
        private void CheckExtist(string guId)
        {
            if (GridPort == null)
            {
                // GridPort is null here, so the id in the message comes from the caller's guId.
                throw new BusinessException(string.Format(C.R("[{0}],数据不存在或已删除"), guId));
            }
        }
        wave_pick_task_customer_split Get(string guid)
        {
            return repo.GetByID<wave_pick_task_customer_split>(guid);
        }
    }
}
