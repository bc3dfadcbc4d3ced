/*
 * Holds one assembly order's header, status rows and detail lists for the order id passed to
 * Register. Each set is loaded from the repository on first request, and the stored copy is
 * returned after that. Registering a new id, or calling Reset, drops every stored set so the next
 * getters query again. Once EnableCache is called, the order, status and BOM getters also consult
 * the unit of work. The order and status come from it first, and its BOM lines are appended to the
 * repository rows. SetData lets a caller seed or extend the stored sets without a query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using System.Data;
using System.Reflection;
using Quantum.FrameWork;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public class AssemblyOrderRelatedData : IAssemblyOrderRelatedData
    {

        private CrudRepositoryBase repo;
        private string orderId;
        private assembly_order order;
        private List<assembly_bom_detail> bomDetails;
        private List<assembly_detail> details;
        private List<assembly_pick_detail> picks;
        private List<production_stockup_detail> stockups;
        private List<assembly_putaway_detail> putawayDetails;
        private List<assembly_serial_detail> serialDetails;
        private List<assembly_status> status;
        /// <summary>
        /// Optional extra predicate for the BOM query in GetBomDetails(). Only
        /// GetBomDetails(lindIds) sets it, and that method or Reset clears it.
        /// </summary>
        private Expression<Func<assembly_bom_detail, bool>> bomDetailFilter;
        /// <summary>
        /// False until EnableCache runs. Reset does not touch it, so it carries across
        /// registrations.
        /// </summary>
        private bool isEnableCache = false;

        private UnitOfWorkWrap<scmwmsContext> unitOfWork;

        public AssemblyOrderRelatedData(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
        }

        /// <summary>
        /// 新版本
        /// </summary>
        public bool IsNewVersion { get; set; }

        public string OrderId
        {
            get { return orderId; }
        }

        /// <summary>
        /// 注册该实例 对应任务号(重置相关数据)
        /// </summary>
        /// <param name="orderId"></param>
        public void Register(string orderId)
        {
            // Re-registering the same non-empty id keeps the loaded data, while a different id or
            // a null or empty one clears it. An empty id leaves the instance unregistered, so the
            // getters return empty lists or null.
            if (this.orderId != orderId || string.IsNullOrEmpty(orderId))
            {
                this.orderId = orderId;
                Reset();//重置数据
            }
        }

        public void Reset()
        {
            order = null;
            bomDetails = null;
            details = null;
            picks = null;
            putawayDetails = null;
            serialDetails = null;
            status = null;
            bomDetailFilter = null;
            stockups = null;
        }

        /// <summary>
        /// 是否注册
        /// </summary>
        public bool IsRegistered
        {
            get
            {
                return !string.IsNullOrEmpty(orderId);
            }
        }

        /// <summary>
        /// 注册过该任务
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public bool IsRegisteredOrder(string orderId)
        {
            return IsRegistered && this.orderId == orderId;
        }
        /// <summary>
        /// 获取单据
        /// </summary>
        /// <returns></returns>
        public assembly_order GetOrder()
        {
            if (!IsRegistered)
            {
                return null;
            }

            if (order != null)
            {
                return order;
            }


            // With the cache on, the unit of work is checked first. If it has no matching order,
            // the repository lookup below runs.
            if (isEnableCache)
            {
                order = unitOfWork.GetByQuery<assembly_order>(n => n.ASSEMBLY_ID == orderId).FirstOrDefault();
            }

            if (order == null)
            {
                order = repo.Get<assembly_order>(n => n.ASSEMBLY_ID == orderId, false);

            }

            return order;
        }


        public List<assembly_status> GetStatus()
        {
            if (!IsRegistered)
            {
                return new List<assembly_status>();
            }

            if (status != null)
            {
                return status;
            }

            if (isEnableCache)
            {
                status = unitOfWork.GetByQuery<assembly_status>(n => n.ORDER_ID == orderId);// 缓存中获取
                // An empty result from the unit of work counts as a miss, so the database query
                // below still runs.
                if (status.Count == 0)
                {
                    status = null;
                }
            }

            if (status == null)
            {
                status = repo.GetByQuery<assembly_status>(n => n.ORDER_ID == orderId, true, false); // 数据库中获取
            }


            return status;
        }

        public assembly_status GetStatus(int step)
        {
            return GetStatus()?
                .FirstOrDefault(n => n.STATUS == step);
        }

        /// <summary>
        /// 获取所有单据明细，会和缓存中的数据进行合并
        /// </summary>
        /// <returns></returns>
        public List<assembly_bom_detail> GetBomDetails()
        {

            if (!IsRegistered)
            {
                return new List<assembly_bom_detail>();
            }

            if (bomDetails != null)
            {
                return bomDetails;
            }
            var q = repo.GetQueryableByQuery<assembly_bom_detail>(n => n.ASSEMBLY_ID == orderId, false);
            if (bomDetailFilter != null)
            {
                q = q.Where(bomDetailFilter);
            }
            // The loaded list becomes the stored copy. When a filter is set, it holds only the
            // matching lines.
            bomDetails = q.ToList();

            if (isEnableCache)
            {
                // Unit-of-work rows are appended as they are, with no duplicate check against the
                // repository rows.
                bomDetails.AddRange(unitOfWork.GetByQuery<assembly_bom_detail>(n => n.ASSEMBLY_ID == orderId));
            }

            return bomDetails;
        }


        /// <summary>
        /// 获取所明细单据
        /// </summary>
        /// <param name="lindIds">本次处理的数据lindId</param>
        /// <param name="syncAllDetails">是否同步位数处理的明细</param>
        /// <returns></returns>
        public List<assembly_bom_detail> GetBomDetails(ICollection<decimal> lindIds, bool syncAllDetails = true)
        {
            List<assembly_bom_detail> res = null;

            if (bomDetails != null || IsNewVersion)
            {
                res = GetBomDetails().Where(n => lindIds.Contains(n.LINE_ID)).ToList();
            }
            else//没有获取全部的明细，数据库获取较高效
            {
                // The filter is stored for the load below and, when the partial list is kept,
                // stays set until Reset.
                bomDetailFilter = n => lindIds.Contains(n.LINE_ID);
                res = GetBomDetails();
                // With syncAllDetails false, the partial list is dropped from storage. The next
                // parameterless call then loads every line of the order, while res still holds the
                // partial result.
                if (!syncAllDetails)
                {
                    bomDetails = null;
                    bomDetailFilter = null;
                }
            }


            return res;
        }

        /// <summary>
        /// 获取备料明细
        /// </summary>
        /// <returns></returns>
        public List<production_stockup_detail> GetStockups()
        {
            if (!IsRegistered)
            {
                return new List<production_stockup_detail>();
            }

            if (stockups == null)
            {
                // The query matches both this order id and the assembly production type code.
                var type = ProductionType.Assembly.Code();
                stockups = repo.GetByQuery<production_stockup_detail>(n => n.PRODUCTION_ORDER_ID == orderId && n.PRODUCTION_TYPE == type, true, false); // 数据库中获取
            }

            return stockups;
        }




        public List<production_stockup_detail> GetStockups(IList<string> guids)
        {
            return GetStockups().Where(n => guids.Contains(n.GUID)).ToList();
        }

        /// <summary>
        /// 获取拣货明细
        /// </summary>
        /// <returns></returns>
        public List<assembly_pick_detail> GetPickDetails()
        {
            if (!IsRegistered)
            {
                return new List<assembly_pick_detail>();
            }
            if (picks == null)
            {
                picks = repo.GetByQuery<assembly_pick_detail>(n => n.ASSEMBLY_ID == orderId, true, false);
            }
            return picks;
        }

        /// <summary>
        /// The order's putaway lines, loaded once per registration.
        /// </summary>
        public List<assembly_putaway_detail> GetPutawayDetails()
        {
            if (!IsRegistered)
            {
                return new List<assembly_putaway_detail>();
            }
            if (putawayDetails == null)
            {
                putawayDetails = repo.GetByQuery<assembly_putaway_detail>(n => n.ASSEMBLY_ID == orderId, true, false);
            }
            return putawayDetails;
        }

        public List<assembly_detail> GetDetails()
        {
            if (!IsRegistered)
            {
                return new List<assembly_detail>();
            }
            if (details == null)
            {
                // While the details field is unset, each call runs a fresh query.
                return repo.GetByQuery<assembly_detail>(n => n.ASSEMBLY_ID == orderId, true, false);
            }

            return details;
        }

        /// <summary>
        /// 获取最大的明细行号
        /// </summary>
        /// <returns></returns>
        public decimal GetMaxDetailLineId()
        {
            if (!IsRegistered)
            {
                return 0;
            }

            return repo.GetQueryableByQuery<assembly_detail>(n => n.ASSEMBLY_ID == orderId, false)
                .OrderByDescending(n => n.LINE_ID)
                .Select(n => n.LINE_ID)
                .FirstOrDefault();
        }

        public List<assembly_serial_detail> GetSerialDetails(Expression<Func<assembly_serial_detail, bool>> exp = null)
        {
            if (!IsRegistered)
            {
                return new List<assembly_serial_detail>();
            }

            // exp only shapes the first load. While the list is stored, later calls get it
            // whatever filter they pass, until Reset.
            if (serialDetails == null)
            {
                var q = repo.GetQueryableByQuery<assembly_serial_detail>(n => n.ASSEMBLY_ID == orderId, false);
                if (exp != null)
                {
                    q = q.Where(exp);
                }
                serialDetails = q.ToList();
            }

            return serialDetails;
        }

        /// <summary>
        /// Non-null arguments seed the stored sets: order and status replace what is held. BOM and
        /// pick lists are appended to a loaded list, or otherwise become the stored list, so the
        /// caller's list object is what later getters return and extend. Null arguments leave that
        /// set unchanged, and nothing checks that the data belongs to the registered order.
        /// </summary>
        public void SetData(assembly_order order, List<assembly_bom_detail> bomDetails, List<assembly_pick_detail> picks, List<assembly_status> status)
        {
            if (order != null)
            {
                this.order = order;
            }

            if (bomDetails != null)
            {
                if (this.bomDetails != null)
                {
                    this.bomDetails.AddRange(bomDetails);
                }
                else
                {
                    this.bomDetails = bomDetails;
                }
            }

            if (picks != null)
            {
                if (this.picks != null)
                {
                    this.picks.AddRange(picks);
                }
                else
                {
                    this.picks = picks;
                }
            }

            if (status != null)
            {
                this.status = status;
            }

        }

        public assembly_serial_detail GetSerialDetail(string serialNo)
        {
            if (!IsRegistered)
            {
                return null;
            }
            if (serialDetails == null)
            {
                // This loads with no filter. If a filtered load already happened, the search only
                // covers those rows.
                GetSerialDetails();
            }

            return serialDetails.FirstOrDefault(f => f.SERIAL_NO == serialNo);
        }

        /// <summary>
        /// This only affects later loads; sets already stored are not reloaded.
        /// </summary>
        public void EnableCache()
        {
            isEnableCache = true;
        }
    }
}
