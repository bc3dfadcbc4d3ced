/*
 * Runs or cancels a goods ABC adjustment order by handing it to a set of order processors inside
 * one unit of work. Init registers the order id with relatedData, which supplies Order, Details
 * and the id shown in error messages, so Init comes before Execute or Cancel. Execute checks that
 * the order and its details exist and that its status is Adj. It then blocks automatic commit and
 * passes the replenishment/inventory list and groupCount to each processor in turn. Finally it
 * commits with a follow-up that starts the outbound analysis for the order id. Cancel takes the
 * same path with fewer checks and no follow-up.
 */
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.RoleManage.ServiceResult;
using SCM.Contract.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.OptimizeExecute.OrderProcessor;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.OptimizeExecute
{
    public partial class OptimizeExecuteProcessor : AppServiceBase
    {
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        private ISkuPieceLocOptimizeAdjRelatedData relatedData;


        /// <summary>
        /// Keeps its value across Init calls that pass no groupCount; on a fresh instance it is 0.
        /// </summary>
        private int groupCount;
        private SCM.WMS7.Model.Models.sku_piece_loc_optimize_adj Order => relatedData.GetOrder();
        private List<sku_piece_loc_optimize_adj_det> Details => relatedData.GetDetails();

        /// <summary>
        /// 商品+商品批次余量在库中的记录
        /// </summary>
        private  List<SkuRepInvDTO> skuRepInvs;
        /// <summary>
        /// Built on the first read and then reused, so every processor in one Execute receives the
        /// same list; a null result from BuildSkuRepInvs is built again on the next read.
        /// </summary>
        private List<SkuRepInvDTO> SkuRepInvs
        {
            get 
            {
                if(skuRepInvs==null)
                {
                    skuRepInvs = BuildSkuRepInvs();
                }

                return skuRepInvs;
            }
        }

        #region Public

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="groupCount"></param>
        public void Init(string orderId, int? groupCount = null)
        {
            relatedData.Register(orderId);

            // A null argument leaves the earlier value in place, e.g. Init("A", 5) then Init("B")
            // still runs with 5.
            if(groupCount!=null)
            {
                this.groupCount = groupCount.Value;
            }
        }

        /// <summary>
        /// 执行ABC调整
        /// </summary>
        public void Execute()
        {
            Validate();

            //拦截保存,禁止自动提交事务
            UnitOfWorkWrap.ProhibitCommit();
            var orderProcessors = GetOrderProcessors();

            foreach (var item in orderProcessors)
            {
                item.Process(SkuRepInvs,groupCount);
            }

           

            // The callback reads the order id from relatedData, which Init set.
            this.Commit(()=> 
            {
                var orderId = relatedData.OrderId;
                SkuOutboundAnalysisExecuteAsync(orderId);
            });
        }

        /// <summary>
        /// 取消调整
        /// </summary>
        public void Cancel()
        {
            // Unlike Execute there is no status check, so an order in any status can be cancelled
            // as long as it and its details exist.
            CancelValidate();

            //拦截保存,禁止自动提交事务
            UnitOfWorkWrap.ProhibitCommit();
            var orderProcessors = GetOrderProcessors();

            foreach (var item in orderProcessors)
            {
                item.Cancel();
            }


            this.Commit();
        }
        #endregion


        #region Check
        /// <summary>
        /// CheckStatusIsAdj reads Order.EXECUTE_STATUS, which needs a non-null order, so
        /// CheckOrderExist has to run first.
        /// </summary>
        private void Validate()
        {
            CheckOrderExist();
            CheckDetailExist();
            CheckStatusIsAdj();
        }

        private void CancelValidate()
        {
            CheckOrderExist();
            CheckDetailExist();
        }

        private void CheckOrderExist()
        {
            if (Order == null)
            {
                throw new BusinessException(C.R("调整单" + relatedData.OrderId + "不存在或已删除"));
            }
        }

        private void CheckDetailExist()
        {
            if (!Details.Any())
            {
                throw new BusinessException(C.R("调整单" + relatedData.OrderId + "明细不存在或已删除"));
            }
        }

        private void CheckStatusIsAdj()
        {
            if(Order.EXECUTE_STATUS!= SkuPieceLocOptimizeAdjStatus.Adj)
            {
                throw new BusinessException(C.R("调整单" + relatedData.OrderId + "非【货品ABC调整】状态，不允许执行"));
            }
        }

        private void CheckStatusIsComplate()
        {
            // Passes only for the three partial statuses (part putaway move, part slotting, part
            // put-down move); any other status, Adj included, is rejected.
            if (Order.EXECUTE_STATUS.IsNotIn(new int[]
            {
                SkuPieceLocOptimizeAdjStatus.PartPutawayMove,
                SkuPieceLocOptimizeAdjStatus.PartSlotting,
                SkuPieceLocOptimizeAdjStatus.PartPutDownMove,
            }))
            {
                throw new BusinessException(C.R("调整单" + relatedData.OrderId + "非【部分下架,部分上架,部分Slotting】状态，不允许执行"));
            }
        }

        private void CheckSkuReplenishmentExist()
        {
            if(!SkuRepInvs.Any())
            {
                throw new BusinessException(C.R("补货设置没有维护或补货设置货位代码为空"));
            }
        }
        #endregion
    }
}
