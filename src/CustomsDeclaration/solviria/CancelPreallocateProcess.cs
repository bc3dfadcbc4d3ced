/*
 * Cancels preallocation for a waybill's orders. Init must run first: it loads the orders, details,
 * transports and udfs into the related-data cache, and reads the wave details and process rows.
 * Execute quietly does nothing when the orders have no preallocate detail or no wave detail.
 * Execute throws a BusinessException when any preallocate detail already has a generated task, or
 * when the wave holds other orders of the same customers. Both checks run before anything is
 * changed. Otherwise it resets the order, transport, udf, detail and process values, then
 * batch-deletes the preallocate and wave details.
 */
using Quantum.FrameWorkCore.JsonEx;
using Quantum.Applications;
using Quantum.CloudInfrastructure.EF;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.WMS7.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    /// <summary>
    /// 取消预分配流程处理
    /// </summary>
    public class CancelPreallocateProcess
    {
        /// <summary>
        /// 公共仓储
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;

        /// <summary>
        /// 当前登录用户信息
        /// </summary>
        private IWmsWorkContext unity;

        /// <summary>
        /// 事务处理
        /// </summary>
        private UnitOfWork<scmwmsContext> unitOfWork;

        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>
        /// 拆预分配订单集合
        /// </summary>
        private List<shipping_order> orders;

        /// <summary>
        /// 相关信息
        /// </summary>
        private CacheShippingOrderRelatedData relatedData;


        /// <summary>
        /// The repository, units of work and related-data cache all come from the supplied context.
        /// </summary>
        public CancelPreallocateProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            this.unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            this.unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
        }

        /// <summary>
        /// Sets the waybill and its orders and loads what the cancel works on: the orders with their
        /// details, transports and udfs (order cache), their wave details, processes and process steps.
        /// </summary>
        public void Init(string waybillNo, List<string> orderIds)
        {
            this.waybillNo = waybillNo;
            this.orderIds = orderIds;
            // Every later step filters on orderIds or reads relatedData, so Init fixes the set of
            // orders that Execute works on.
            relatedData.Fill(orderIds, orders: new List<shipping_order>(), details: new List<shipping_order_detail>(),
                transports: new List<shipping_transport>(), udfs: new List<shipping_udf>());
            orders = relatedData.Orders;
            // Execute uses these wave details to decide whether there is anything to cancel and
            // which wave to check.
            waveDetails = repo.GetByQuery<wave_detail>(c => orderIds.Contains(c.SHIPPING_ORDER_ID), true);
            process = repo.GetByQuery<shipping_process>(c => orderIds.Contains(c.ORDER_ID), true);
            processList = repo.GetByQuery<shipping_process_list>(c => orderIds.Contains(c.ORDER_ID), true);
        }
        /// <summary>
        /// 波次明细
        /// </summary>
        private List<wave_detail> waveDetails;

        /// <summary>
        /// 订单流程集合
        /// </summary>
        private List<shipping_process> process;

        /// <summary>
        /// 订单流程明细集合
        /// </summary>
        private List<shipping_process_list> processList;

        /// <summary>
        /// 订单Id集合
        /// </summary>
        private List<string> orderIds;

        /// <summary>
        /// 运单号
        /// </summary>
        private string waybillNo;

        private string waveId;
        /// <summary>
        /// 执行取消预分配
        /// </summary>
        public void Execute()
        {

            //1.判断运单是否存在预分配
            if (!IsPreallocateExist())
            {
                // When there is no preallocation, nothing is checked or changed and no error is
                // raised.
                return;
            }

            //2.判断运单是否存在波次
            if (waveDetails.IsEmpty())
            {
                // When there is a preallocation but no wave detail, Execute also returns before
                // making any change.
                return;
            }

            //3.获取波次ID

            waveId=waveDetails.FirstOrDefault()?.WAVE_ID;
            //4.校验是否生成拣货任务
            CheckIsGeneratedWavePickTask();

            //5.判断同一客户是否存在其他是否存在其他波次明细
            CheckExistOtherWaveDetailByCustomer();


            //6.处理订单
            UpdateShippingOrder();

            //7.处理订单商品
            UpdateShippingOrderDetail();

            //8.处理订单流程和任务
            UpdateShippingOrderFlow();

            //9.删除预分配
            DeletePreallcateDetail();

            //10.删除波次
            DeleteWaveDetail();
        }

    
        /// <summary>
        /// 更新订单
        /// </summary>
        private void UpdateShippingOrder()
        {
            // Clearing the wave fields takes the orders out of their wave.
            relatedData.Orders.ForEach(c =>
            {

                c.REQUEST_SHIP_DATE = null;
                c.IS_WAVE = "N";
                c.WAVE_ID = string.Empty;
            });

            // Each loaded transport row loses its trailer number and driver name.
            relatedData.Transports.ForEach(c =>
            {
                c.TRAILER_NUMBER = null;
                c.DRIVER_NAME = null; 
               
            });

            // Each udf row gets a fixed value in SO_UDF5.
            relatedData.Udfs.ForEach(c => {
                c.SO_UDF5 = "qxyfp"; 

            });

               
                }

        /// <summary>
        /// 订单流程和任务
        /// </summary>
        private void UpdateShippingOrderFlow()
        {
            //更新订单流程
            process.ForEach(c =>
            {
                // Each process's flow is stored as JSON. It is read, the steps equal to
                // OrderStatus.Wave are set back to New, and other steps keep their status.
                var flows = JsonConvert.DeserializeObject<List<FlowJsonDTO>>(c.ORDER_OPERATION_FLOW);
                var flow = flows.Where(b => b.STEP == OrderStatus.Wave).ToList();
                flow.ForEach(d =>
                {
                    d.STATUS = CommonStatus.New;
                });
                // The whole flow list is written back, not just the Wave steps.
                c.ORDER_OPERATION_FLOW = JsonConvert.JsonSerializer(flows, false);
               
            });

            //更新订单任务表
            processList.Where(c => c.EXECUTE_OPSTEP_SC == OrderStatus.Wave).ToList().ForEach(c =>
            {
                // Only task rows for the Wave step get status code 10 and cleared begin and end
                // times.
                c.PROCESS_STATUS = 10;
                c.EXECUTE_B_DATE = null;
                c.EXECUTE_E_DATE = null;
                

            });
        }

        /// <summary>
        /// 更新订单明细
        /// </summary>
        private void UpdateShippingOrderDetail()
        {
            relatedData.GetAllShippingDetails().ForEach(c =>
            {
                // Every detail held by relatedData goes back to zero preallocated quantity and New
                // status.
                c.PREALLOCATED_QTY = 0;
                c.PREALLOCATED_STATUS_SC = PreallocateStatus.New;
                
            });
        }

       
        /// <summary>
        /// 删除预分配
        /// </summary>
        private void DeletePreallcateDetail()
        {
            // This delete runs only after both checks have passed, so a rejected cancel leaves
            // these rows in place.
            repo.BatchDelete<shipping_preallocate_detail>(c => orderIds.Contains(c.SHIPPING_ORDER_ID));
        }

        /// <summary>
        /// 删除波次明细
        /// </summary>
        public void DeleteWaveDetail()
        {
            // This method is public, so it can delete the wave details without the checks Execute
            // makes.
            repo.BatchDelete<wave_detail>(c => orderIds.Contains(c.SHIPPING_ORDER_ID));
        }
        /// <summary>
        /// 判断预分配是否存在
        /// </summary>
        /// <returns></returns>
        private bool IsPreallocateExist()
        {
            var list = repo.GetQueryableByQuery<shipping_preallocate_detail>(c => orderIds.Contains(c.SHIPPING_ORDER_ID),false);  
            
            // Any preallocate detail for any of the orders counts, even one.
            return list.Any();
        }

        /// <summary>
        /// 校验是否存在生成拣货任务
        /// </summary>
        private void CheckIsGeneratedWavePickTask()
        {
            // A single detail with IS_GENERATED_TASK "Y" rejects the whole cancel.
            if (repo.GetQueryableByQuery<shipping_preallocate_detail>(c => orderIds.Contains(c.SHIPPING_ORDER_ID) && c.IS_GENERATED_TASK == "Y", false).Any())
            {
                throw new BusinessException("取消预分配失败，订单已作业");
            }
        }

        /// <summary>
        /// 判断是否存在其他客户
        /// </summary>
        private void CheckExistOtherWaveDetailByCustomer()
        {
            // The wave checked is the one on the first loaded wave detail, and all of that wave's
            // order ids are read.
            var shippingIdsW = repo.GetQueryableByQuery<wave_detail>(c => waveId == c.WAVE_ID,false).Select(c => c.SHIPPING_ORDER_ID).ToList();

            var customerIds = relatedData.Parters.Select(c => c.CUSTOMER_ID).Distinct().ToList();
            var shippingIds = shippingIdsW.Except(orderIds);

            // Example: wave W holds orders A, B and C, and orderIds is {A, B}, so shippingIds is
            // {C}. The cancel throws if order C's customer is among the partners' customers held
            // by relatedData.
            if(relatedData.VOrders.Any(c => customerIds.Contains(c.CUSTOMER_ID) && shippingIds.Contains(c.SHIPPING_ORDER_ID)))
            {
                throw new BusinessException("运单号" + waybillNo + "对应订单客户在波次中存在其他订单");
            }
        }
    }
}
