/*
 * Manages an SKU outbound analysis order through the states Open, Reviewed, Executing and Closed.
 * Init registers the order id with relatedData, from which Order and the step-status rows are
 * read, so Init comes before any operation on an existing order. Each operation first checks that
 * the order exists and then checks the required current status. It changes the order and stamps or
 * clears the matching row in the step-status list. Create, Edit, Delete and the status operations
 * only stage changes in the unit of work. Execute alone commits, after replacing the order's
 * detail lines with those the AnalysisProcessor computes.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.AnalysisOptimize;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;


namespace SCM.WMS7.Service.AnalysisOptimize.SkuOutboundAnalysis
{
    public class SkuOutboundAnalysisService : ISkuOutboundAnalysisService
    {
        #region dependencies
        private Quantum.Framework.IWmsWorkContext unity;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private ISkuOutboundAnalysisRelatedData relatedData;
        private Quantum.FrameWorkCore.BaseClass.Service.BaseService baseService;
        #endregion


        public SkuOutboundAnalysisService(Quantum.Framework.IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo,
            UnitOfWorkWrap<scmwmsContext> unitOfWork, ISkuOutboundAnalysisRelatedData relatedData,
            Quantum.FrameWorkCore.BaseClass.Service.BaseService baseService)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.relatedData = relatedData;
            this.baseService = baseService;
        }

        /// <summary>
        /// Read through relatedData on every access, using the id that Init registered.
        /// </summary>
        private sku_outbound_analysis Order => relatedData.GetOrder();

        /// <summary>
        /// 初始化关联数据
        /// </summary>
        /// <param name="id"></param>
        public void Init(string id)
        {
            relatedData.Register(id);
        }

        #region searcher
        public List<sku_outbound_analysis> Search(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            return repo.GetByPage<sku_outbound_analysis>(searchParameters).ToList();
        }

        public List<sku_outbound_analysis_detail> SearchDetails(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            return repo.GetByPage<sku_outbound_analysis_detail>(searchParameters).ToList();
        }

        public sku_outbound_analysis Get(string id)
        {
            return repo.GetByID<sku_outbound_analysis>(id);
        }
        #endregion

        #region actions

        /// <summary>
        /// A new Open analysis with its process steps; the caller commits.
        /// </summary>
        public string Create(SkuOutboundAnalysisEditDTO editDTO)
        {
            CheckRequired(editDTO);
            SetDefault(editDTO);
            var order = WmsAutoMapper.Mapper.Map<SkuOutboundAnalysisEditDTO, sku_outbound_analysis>(editDTO);
            // The order number comes from the number generator keyed by this order type and the
            // current warehouse, and overwrites any id mapped from the DTO.
            order.SKU_OUTBOUND_ANALYSIS_ID = NextNumGenService.GetInstance().GenNextNumStr("SKU_OUTBOUND_ANALYSIS", CommonMethod.GetWh(unity));
            baseService.AutoFillModelData(order);
            unitOfWork.Insert(order);
            // The step rows carry the new id, so it must be assigned before this call.
            CreateStatus(order.SKU_OUTBOUND_ANALYSIS_ID);
            return order.SKU_OUTBOUND_ANALYSIS_ID;
        }

        /// <summary>
        /// Runs the analysis of an Executing order (in the background task that Executing starts):
        /// its lines replace the earlier ones, the Executing step is stamped, and it commits.
        /// </summary>
        public void Execute()
        {
            CheckExists();
            // Only Executing orders run; Executing() moves a Reviewed order into that state.
            if (Order.STATUS != SkuOutboundAnalysisStatus.Executing)
            {
                throw new BusinessException(string.Format(C.R("订单:[{0}],非执行中状态不允许操作"), relatedData.OrderId));
            }

            var processor = unity.Resolve<AnalysisProcessor>();
            processor.Init(Order);
            var details = processor.Execute();

            var orderId = Order.SKU_OUTBOUND_ANALYSIS_ID;
            // The order's existing detail lines are deleted before the new ones are inserted, so a
            // rerun replaces the result instead of adding to it.
            unitOfWork.Delete(repo.GetByQuery<sku_outbound_analysis_detail>(x => x.SKU_OUTBOUND_ANALYSIS_ID == orderId));
            unitOfWork.Insert(details);
            UpdateOrderProcess(SkuOutboundAnalysisStatus.Executing);
            unitOfWork.Commit();
        }


        /// <summary>
        /// 自动创建步骤
        /// </summary>
        /// <param name="id"></param>
        private void CreateStatus(string id)
        {
            var processStepManager = new ProcessStepManager(ProcessStepManager.SkuOutboundAnalysis, unity);
            var steps = processStepManager.GetProcessSteps(ProcessStepManager.SkuOutboundAnalysis);
            var statusList = new List<sku_outbound_analysis_status>();

            // Steps are sorted ascending, and each value serves as both SEQ_NO and STATUS, so
            // UpdateOrderProcess can find a row by status value.
            foreach (var item in steps.OrderBy(x => x))
            {
                var stepName = processStepManager.GetSysCodeStepName(item);
                var status = new sku_outbound_analysis_status
                {
                    GUID = CommonMethod.GenerateGUID(),
                    SEQ_NO=item,
                    STATUS = item,
                    STATUS_NAME = stepName,
                    SKU_OUTBOUND_ANALYSIS_ID=id
                };
                //第一步骤
                if (item == SkuPieceLocOptimizeAdjStep.Open)
                {
                    status.EXECUTE_B_DATE = DateTime.Now;
                    status.EXECUTE_E_DATE = DateTime.Now;
                    status.EXECUTE_BY = unity.Identity.UserId;
                }

                baseService.AutoFillModelData(status);
                statusList.Add(status);
            }

            if (statusList.Any())
            {
                unitOfWork.Insert(statusList);
            }
        }
        #endregion

        #region Crud

        public void Delete()
        {
            CheckExists();
            CheckStausIsOpened();

            // Requires Open status; removes the order together with its step-status rows.
            unitOfWork.Delete(Order);
            unitOfWork.Delete(relatedData.GetStatus());
        }

        public void Edit(SkuOutboundAnalysisEditDTO editDTO)
        {
            // Required fields are checked before the order is loaded, so an invalid DTO fails
            // without a lookup.
            CheckRequired(editDTO);
            // Loads the order named by the DTO, replacing whatever id Init registered earlier.
            Init(editDTO.SKU_OUTBOUND_ANALYSIS_ID);
            CheckExists();
            CheckStausIsOpened();
           
            // Copies the DTO's fields onto the loaded order before the audit fields are refilled
            // and the update is staged.
            Mapper.Map(editDTO, Order);
            baseService.AutoFillModelData(Order);
            unitOfWork.Update(Order);
        }
        #endregion

        #region operations

        public void Review()
        {
            CheckExists();
            CheckStausIsOpened();

            Order.STATUS = SkuOutboundAnalysisStatus.Reviewed;            
            Order.REVIEWED_BY = unity.Identity.UserId;
            Order.REVIEWED_DATE = DateTime.Now;

            UpdateOrderProcess(Order.STATUS);
        }

        public void CancelReview()
        {
            CheckExists();
            CheckStausIsReviewed();

            Order.STATUS = SkuOutboundAnalysisStatus.Open;

            // Rolling back clears the begin and end dates of the Reviewed step but leaves
            // EXECUTE_BY as it was.
            UpdateOrderProcess(SkuOutboundAnalysisStatus.Reviewed, false);
        }

        public void Executing()
        {
            CheckExists();
            CheckStausIsReviewed();

            Order.STATUS = SkuOutboundAnalysisStatus.Executing;
            // Only the order's status and EXECUTE_TIME change here; Execute stamps the Executing
            // step row later, when it saves the results.
            Order.EXECUTE_TIME = DateTime.Now;
        }

        public void Close()
        {
            // There is no status check, so an existing order can be closed from any state.
            CheckExists();

            Order.STATUS = SkuOutboundAnalysisStatus.Closed;


            UpdateOrderProcess(Order.STATUS);
        }

        #endregion


        /// <summary>
        /// 设置默认值
        /// </summary>
        /// <param name="editDTO"></param>
        private void SetDefault(SkuOutboundAnalysisEditDTO editDTO)
        {
            // A status left at its type's default counts as not chosen and becomes Open.
            if(editDTO.STATUS==default)
            {
                editDTO.STATUS=SkuOutboundAnalysisStatus.Open;
            }
        }

        /// <summary>
        /// 更新订单状态
        /// </summary>
        /// <param name="step"></param>
        /// <param name="isForward"></param>
        private void UpdateOrderProcess(int step, bool isForward = true)
        {
            // Expects a row for step among the order's status rows, such as CreateStatus inserts
            // for each configured step; the first row with a matching STATUS is used.
            var process = relatedData.GetStatus().FirstOrDefault(x => x.STATUS == step);

            // Moving forward stamps the user and the time; moving back clears only the two dates.
            if (isForward)
            {
                process.EXECUTE_BY = unity.Identity.UserId;
                process.EXECUTE_B_DATE = DateTime.Now;
                process.EXECUTE_E_DATE = DateTime.Now;
            }
            else
            {
                process.EXECUTE_B_DATE = null;
                process.EXECUTE_E_DATE = null;
            }
        }

        #region check

        private void CheckRequired(SkuOutboundAnalysisEditDTO editDTO)
        {
            if (string.IsNullOrEmpty(editDTO.INBOUND_TIME_RANGE))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("INBOUND_TIME_RANGE")));
            }

            if(string.IsNullOrEmpty(editDTO.PICK_TIME_RANGE))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("PICK_TIME_RANGE")));
            }
        }

        private void CheckExists()
        {
            // Runs before every status check, because those checks read Order.STATUS and need a
            // non-null order.
            if (Order == null)
            {
                throw new BusinessException(string.Format(C.R("订单:[{0}],不存在或已删除"), relatedData.OrderId));
            }
        }

        private void CheckStausIsOpened()
        {
            if(Order.STATUS != SkuOutboundAnalysisStatus.Open)
            {
                throw new BusinessException(string.Format(C.R("订单:[{0}],非开放状态不允许操作"), relatedData.OrderId));
            }
        }

        private void CheckStausIsReviewed()
        {
            if (Order.STATUS != SkuOutboundAnalysisStatus.Reviewed)
            {
                throw new BusinessException(string.Format(C.R("订单:[{0}],非审核状态不允许操作"), relatedData.OrderId));
            }
        }
        #endregion

    }
}
