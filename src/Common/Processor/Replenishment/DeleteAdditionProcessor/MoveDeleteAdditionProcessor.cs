/*
 * When a replenishment is deleted, Init records its id and Exceute reads that replenishment and,
 * if it is linked to a move through MOVE_ID, has the inventory move service release that move's
 * allocation.
 */
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.Common.Processor.Replenishment.DeleteAdditionProcessor
{
    /// <summary>
    /// 补货单删除时，追加的补货单删除逻辑
    /// 移位删除
    /// </summary>
    public class MoveDeleteAdditionProcessor : IMutilOrderCommandProcessor
    {
        string replenishmentId;
        CrudRepositoryBase repo;
        InvMoveServiceNew service;//释放移库数据
        public MoveDeleteAdditionProcessor(CrudRepositoryBase repo, InvMoveServiceNew service)
        {
            this.repo = repo;
            this.service = service;
        }

        public void Init(string orderId)
        {
            replenishmentId = orderId;
        }
        public void Exceute()
        {
            var curReplenishment = repo.GetByID<replenishment>(replenishmentId);
            var moveId = curReplenishment?.MOVE_ID;
            // A replenishment that cannot be found, or one with no linked move, needs nothing
            // released.
            if (string.IsNullOrEmpty(moveId)) return;
            //释放以下移库记录到标准移库单模块
            service.DeleteFromAllocate(moveId);


        }


    }
}
