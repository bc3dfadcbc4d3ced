/*
 * Keeps one shipping container (its header, status rows and detail lines) in instance fields and
 * carries out creation, adding and removing detail lines taken from pick details, the pick, review
 * and ship steps and their cancellations, converge-location binding, UDF changes and deletion. A
 * container is loaded first with Init or Create, and most operations then call CheckExist and
 * check the header STATUS against the codes they allow. Each step operation sets the private
 * status field to the step it acts on, so CurrentProcess resolves the matching status row. It then
 * updates that row and the header, and commits the shared unit of work. Detail additions and
 * removals keep the header totals and the SOWING_QTY of the pick details in step with the
 * container lines. Lazily loaded details, status rows and the current row are dropped by Reset
 * whenever a different container is loaded.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.API.ReceivingTask;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ExceptionEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 发货容器服务
    /// </summary>
    public partial class ShippingContainerServiceNew : IShippingContainerServiceNew
    {
        /// <summary>
        /// Work context handed to code settings, auto-fill and service resolution; it also supplies
        /// the warehouse id written with operation logs.
        /// </summary>
        IWmsWorkContext unity;
        /// <summary>
        /// Collects the inserts, updates and deletes of every operation; the public step methods
        /// commit it themselves, while DeleteOrder, DeleteAll and DeleteDetails leave the commit to
        /// the caller.
        /// </summary>
        UnitOfWorkWrap<scmwmsContext> unitOfWork;
        CrudRepositoryBase repo;
        /// <summary>
        /// Shipping-order cache: each use calls Register with an order id before reading GetOrder,
        /// GetParter or GetOrderProcess.
        /// </summary>
        CacheShippingOrderRelatedData relatedData;
        SysCodeSetting StatusSetting
        {
            get
            {
                // Built once and kept for the life of the instance, because Reset does not clear
                // setting; GetPartStatus reads it.
                if (setting == null)
                {
                    setting = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS, unity);
                }
                return setting;
            }
        }

        /// <summary>
        /// Only stores the collaborators; no container is loaded until Init or Create runs.
        /// </summary>
        public ShippingContainerServiceNew(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork
            , CacheShippingOrderRelatedData relatedData)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.relatedData = relatedData;
        }
        /// <summary>
        /// 发货容器
        /// </summary>
        string shippingContainerId;
        /// <summary>
        /// Returns the id recorded by Init, which Reset clears; Create sets Order but does not
        /// change this value.
        /// </summary>
        public string OrderId
        {
            get
            {
                return shippingContainerId;
            }
        }

        /// <summary>
        /// 是否新增容器主表
        /// </summary>
        bool isNewOrder = false;

        /// <summary>
        /// 发货容器头
        /// </summary>
        public shipping_container Order
        {
            // Assigned only by Init, Create and Reset, so the header always comes from a lookup or
            // from the mapped DTO of Create.
            get;
            private set;
        }

        /// <summary>
        /// 发货容器明细
        /// </summary>
        public List<shipping_container_detail> Details
        {
            get
            {
                // Loaded on first read through GetDetails, so detailFilter applies. SetProcessData
                // or DeleteDetails replace it (after DeleteDetails it holds just the lines passed
                // in), and Reset clears it.
                if (detail == null)
                {
                    detail = GetDetails();
                }
                return detail;
            }
        }

        /// <summary>
        /// 容器当前状态
        /// </summary>
        int status = 0;

        /// <summary>
        /// 发货容器明细的最大lineId
        /// </summary>
        decimal? maxLineId = null;

        /// <summary>
        /// 发货容器明细
        /// </summary>
        List<shipping_container_detail> detail;

        /// <summary>
        /// 发货容器是否已经复核
        /// </summary>
        public bool IsReviewed
        {
            get
            {
                // Compares the header STATUS with Review only, so a container that has moved on to
                // a later status reports false.
                return Order?.STATUS == ShippingContainerStatus.Review;
            }
        }

        /// <summary>
        /// 发货容器复核后，是否已被拣货
        /// </summary>
        public bool IsPicked
        {
            get
            {
                return this.Order?.STATUS == ShippingContainerStatus.Pick;
            }
        }

        /// <summary>
        /// 发货容器在拣货后是否已出库
        /// </summary>
        public bool IsShipped
        {
            get
            {
                return this.Order?.STATUS == ShippingContainerStatus.Shipped;
            }
        }

        /// <summary>
        /// 是否已绑定集货位
        /// </summary>
        public bool IsLocConvergeBinded
        {
            get
            {
                // A non-empty LOC_CONVERGE counts as bound; BindLocConverge refuses to bind a
                // second location while one is set.
                return this.Order != null && !string.IsNullOrEmpty(this.Order.LOC_CONVERGE);
            }
        }

        /// <summary>
        /// 当前状态数据
        /// </summary>
        shipping_container_status currentProcess;

        /// <summary>
        /// 发货容器各状态
        /// </summary>
        List<shipping_container_status> allProcess;

        /// <summary>
        /// 发货容器当前状态
        /// </summary>
        shipping_container_status CurrentProcess
        {
            get
            {
                // The row is looked up again whenever status has changed since the last read. It
                // is null when no status row carries that code, for example a part status that
                // GenerateStatus skipped, and CheckProcessUncompleted turns that into an error.
                if (currentProcess == null || currentProcess.STATUS != status)
                {
                    currentProcess = AllProcess.FirstOrDefault(n => n.STATUS == status);
                }
                return currentProcess;
            }
        }

        /// <summary>
        /// 发货容器所有的状态
        /// </summary>
        List<shipping_container_status> AllProcess
        {
            get
            {
                if (allProcess == null)
                {
                    // Read once per container and sorted by SEQ_NO. GetPreExecutedProcess depends
                    // on that order when it takes the last earlier row. Order must be set. Create
                    // fills this cache directly with the rows it generates.
                    allProcess = repo.GetQueryableByQuery<shipping_container_status>(n => n.ORDER_ID == this.Order.SHIPPING_CONTAINER_ID, false)
                        .OrderBy(n => n.SEQ_NO).ToList();
                }
                return allProcess;
            }
        }

        ShippingContainerOptions options = null;
        ShippingContainerOptions Options
        {
            get
            {
                // Defaults to a new options object until SetOptions supplies one; Reset leaves it
                // in place. IsSetOrderId decides whether Generate and CopyGenerate copy an order
                // id onto the DTO.
                if (options == null)
                {
                    options = new ShippingContainerOptions();
                }
                return options;
            }
        }

        public void SetOptions(ShippingContainerOptions options)
        {
            this.options = options;
        }

        /// <summary>
        /// 状态来源
        /// </summary>
        SysCodeSetting setting = null;

        /// <summary>
        /// 上一状态
        /// </summary>
        int? preStatus = null;
        /// <summary>
        /// 发货容器明细Udf设置,包含配置为公式的Udf
        /// </summary>
        UDFSettingDTO detailUdf;

        /// <summary>
        /// 每次保存的详情db实体
        /// </summary>
        List<shipping_container_detail> createdDetails;
        /// <summary>
        /// When set, GetDetails narrows its query with it, so Details holds only the matching
        /// lines.
        /// </summary>
        Expression<Func<shipping_container_detail, bool>> detailFilter;

        public void Init(string shippingContainerId)
        {
            // An empty id unloads the current container, leaving Order null so any later
            // CheckExist fails.
            if (string.IsNullOrEmpty(shippingContainerId))
            {
                Reset();
                return;
            }
            this.shippingContainerId = shippingContainerId;
            // A missing container arrives here as null, and the overload then resets to an empty
            // state.
            Init(repo.Get<shipping_container>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId, false));
        }

        public void Init(shipping_container order)
        {
            //相同则不初始化
            if (this.Order != null && order != null && this.Order.SHIPPING_CONTAINER_ID == order.SHIPPING_CONTAINER_ID)
            {
                // Loading the same container again keeps the cached details, status rows,
                // preStatus and the isNewOrder flag.
                return;
            }

            // A different or null container discards all cached state before the new header is
            // stored.
            Reset();
            this.Order = order;
            this.shippingContainerId = this.Order?.SHIPPING_CONTAINER_ID;//兼容为null的情形
        }

        public List<shipping_container_detail> GetDetails(string shippingContainerId, List<string> pickIds)
        {
            // Lines of the given container that belong to the given picks. AddOrUpdateDetails uses
            // this to find quantities already sown, and unlike the parameterless overload it
            // ignores detailFilter.
            return repo.GetByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId && pickIds.Contains(n.PICK_ID), true, false);
        }

        public List<shipping_container_detail> GetDetails()
        {
            // Needs a loaded Order, since the query reads its id.
            IQueryable<shipping_container_detail> q = repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == this.Order.SHIPPING_CONTAINER_ID, false);
            if (detailFilter != null)
            {
                q = q.Where(detailFilter);
            }
            return q.ToList();
        }

        /// <summary>
        /// 重置数据，
        /// </summary>
        void Reset()
        {
            // Clears per-container state only; options, the status setting, detailUdf and
            // createdDetails survive a reset.
            ResetCurrentProcess();
            allProcess = null;
            maxLineId = null;
            preStatus = null;
            isNewOrder = false;
            this.status = 0;
            shippingContainerId = null;
            this.Order = null;
            detail = null;
        }

        /// <summary>
        /// 创建容器
        /// </summary>
        /// <param name="dto"></param>
        public string Create(ShippingContainerEditDTO dto)
        {
            // Set before validation, so it stays set even if a check below throws. While it is
            // set, DeleteDetails returns at once and AddDetails skips the status and customer
            // checks; AddDetails clears it after its commit.
            this.isNewOrder = true;
            CheckRequired(dto);

            var order = WmsAutoMapper.Mapper.Map<ShippingContainerEditDTO, shipping_container>(dto);
            // With no id given, a number comes from the shipping-container sequence; a supplied id
            // is accepted only when no container with that id exists.
            if (string.IsNullOrEmpty(order.SHIPPING_CONTAINER_ID))
            {
                order.SHIPPING_CONTAINER_ID = GenerateId();
            }//多容器情形下，传入容器ID
            else
            {
                CheckAleadyExist(order.SHIPPING_CONTAINER_ID);
            }
            // Every new container starts in status New with the Disperse converge status, whatever
            // STATUS the DTO carried; the DTO STATUS only decides which status rows start out
            // executed.
            SetDefaultFields(order);
            CommonMethod.AutoFillModelData(order, unity, true, true);

            // Order must be set before the status rows are generated and inserted, because later
            // steps (AddDetails, CurrentProcess) read it on this same instance.
            this.Order = order;
            //创建状态
            allProcess = GenerateStatus(dto, order);
            // The header, its status rows and the operation-log rows all go into one commit.
            unitOfWork.Insert(order);
            unitOfWork.Insert(allProcess);
            this.OperationLog(new List<string>() { order.SHIPPING_CONTAINER_ID}, "OutboundInfoService_000419", "SHIPPING_CONTAINER");
            unitOfWork.Commit();
            return order.SHIPPING_CONTAINER_ID;
        }

        List<shipping_container_status> GenerateStatus(ShippingContainerEditDTO dto, shipping_container order)
        {
            // Builds the status rows of a new container: one per active configured code, in SEQ_NO
            // order.
            SysCodeSetting processSetting = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS, unity);
            List<sys_code_detail> configs = processSetting.Details.ToList();

            List<shipping_container_status> list = new List<shipping_container_status>();
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            // Part statuses get no status row, which is why later operations map PartPick to the
            // Pick row.
            var skipStatus = new List<decimal>() { (decimal)ShippingContainerStatus.PartPick, (decimal)ShippingContainerStatus.PartReview, (decimal)ShippingContainerStatus.PartLoad };
            foreach (var item in configs.OrderBy(n => n.SEQ_NO))
            {
                if ("Y".Equals(item.IS_ACTIVE))
                {
                    // SYS_CODE must be numeric; Convert.ToInt32 throws for any other text.
                    int itemStatus = Convert.ToInt32(item.SYS_CODE);
                    if (skipStatus.Contains(itemStatus))
                    {
                        continue;
                    }
                    var model = new shipping_container_status()
                    {
                        GUID = CommonMethod.GenerateGUID(),
                        ORDER_ID = order.SHIPPING_CONTAINER_ID,
                        SEQ_NO = item.SEQ_NO,
                        STATUS = itemStatus,
                        STATUS_NAME = item.SYS_CODE_DESCR_CH
                    };
                    // The New row is always stamped as begun and finished by the current user at
                    // creation time.
                    if (model.STATUS == ShippingContainerStatus.New)
                    {
                        model.EXECUTE_B_DATE = DateTime.Now;
                        model.EXECUTE_E_DATE = DateTime.Now;
                        model.EXECUTE_BY = user.UserID;
                    }
                    // Rows are compared by status code, not by SEQ_NO. With hypothetical codes 10,
                    // 20 and 30 and a DTO STATUS of 20, the rows for 10 and 20 are stamped as
                    // executed and row 30 stays open.
                    if (dto.STATUS != null && dto.STATUS > 0 && model.STATUS <= dto.STATUS)
                    {
                        model.EXECUTE_B_DATE = DateTime.Now;
                        model.EXECUTE_E_DATE = DateTime.Now;
                        model.EXECUTE_BY = user.UserID;
                    }
                    CommonMethod.AutoFillModelData(model, unity, true, true);
                    list.Add(model);
                }
            }
            return list;
        }

        void CheckRequired(ShippingContainerEditDTO dto)
        {
            // Customer and creation mode are required; the customer becomes the rule CheckCustomer
            // enforces when lines are added.
            if (string.IsNullOrEmpty(dto.CUSTOMER_ID))
            {
                throw new BusinessException(C.R("Outbound_000313"));
            }
            if (string.IsNullOrEmpty(dto.CONTAINER_CREATION_MODE))
            {
                throw new BusinessException(C.R("Outbound_000314"));
            }
        }

        void CheckAleadyExist(string shippingContainerId)
        {
            // Only used for caller-supplied ids, so the insert cannot collide with a stored
            // container.
            var exist = repo.GetByID<shipping_container>(shippingContainerId);
            if (exist != null)
            {
                throw new BusinessException(C.R("Outbound_000312"));
            }
        }

        void SetDefaultFields(shipping_container order)
        {
            // LOC_CONVERGE_STATUS is stored as a decimal built from the enum value.
            order.STATUS = ShippingContainerStatus.New;
            order.LOC_CONVERGE_STATUS = (decimal)ShippngContainerLocConvergeStatus.Disperse.Ordinal();
        }

        int[] GetCanDeleteStatus()
        {
            // Deletion of the container or of its lines is allowed only in New, PartPick or Pick.
            return new int[] { ShippingContainerStatus.New, ShippingContainerStatus.PartPick, ShippingContainerStatus.Pick };
        }

        /// <summary>
        /// Whether the container goes through the review step: its process rows (shipping_container_status) include the
        /// Review status.
        /// </summary>
        public bool IsIncludeReviewProcess(string shippingContainerId)
        {
            return repo.GetQueryableByQuery<shipping_container_status>(n => n.ORDER_ID == shippingContainerId && n.STATUS == ShippingContainerStatus.Review, false).Any();
        }

        public bool HasDetail()
        {
            // With no container loaded, there are no lines.
            if (this.Order == null)
            {
                return false;
            }
            // Queries by OrderId, the id recorded by Init.
            IQueryable<shipping_container_detail> qData = repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == this.OrderId, false);
            if (this.detail != null)
            {
                var lineIds = this.detail.Select(n => n.LINE_ID).ToList();
                qData = qData.Where(n => !lineIds.Contains(n.LINE_ID));
            }
            return qData.Any();
        }

        public void DeleteOrder()
        {
            // Removes the header, its container-type rows and its status rows but leaves detail
            // lines alone. Nothing is committed here.
            CheckExist();
            CheckOrderStatus(GetCanDeleteStatus());

            //删除头信息
            unitOfWork.Delete(this.Order);
            //删除容器规格表
            var q = new QueryModel();
            // Container-type rows are matched on SHIPPING_CONTAINER_ID, while status rows are
            // matched on ORDER_ID below.
            q.Items.Add(new ConditionItem() { Field = "SHIPPING_CONTAINER_ID", Value = this.Order.SHIPPING_CONTAINER_ID });
            unitOfWork.BatchDelete<shipping_container_type>(q);
            var qDel = new QueryModel();
            qDel.Items.Add(new ConditionItem() { Field = "ORDER_ID", Value = this.Order.SHIPPING_CONTAINER_ID });
            unitOfWork.BatchDelete<shipping_container_status>(qDel);
        }

        public void DeleteAll()
        {
            // Removes the header, its detail lines, its container-type rows and its status rows,
            // all pending until the caller commits.
            CheckExist();
            CheckOrderStatus(GetCanDeleteStatus());

            //删除头信息
            unitOfWork.Delete(this.Order);
            //删除明细
            QueryModel q = new QueryModel();
            // The same condition serves both detail lines and container-type rows, since both
            // tables key on SHIPPING_CONTAINER_ID.
            q.Items.Add(new ConditionItem() { Field = "SHIPPING_CONTAINER_ID", Value = this.Order.SHIPPING_CONTAINER_ID });
            unitOfWork.BatchDelete<shipping_container_detail>(q);
            //删除容器规格表
            unitOfWork.BatchDelete<shipping_container_type>(q);
            //删除状态数据
            var qDel = new QueryModel();
            qDel.Items.Add(new ConditionItem() { Field = "ORDER_ID", Value = this.Order.SHIPPING_CONTAINER_ID });
            // Status rows are removed as the loaded entities from AllProcess, so Order must still
            // be set when the cache loads.
            unitOfWork.Delete(this.AllProcess);
        }

        /// <summary>
        /// 删除发货容器
        /// </summary>
        /// <param name="details"></param>
        /// <param name="picks"></param>
        public bool DeleteDetails(Dictionary<shipping_container_detail, decimal> details, List<shipping_pick_detail> picks = null)
        {
            // A container created in this same instance with no details added yet has no stored
            // details, so there is nothing to remove.
            if (isNewOrder)
            {
                return true;
            }
            // The container must exist and be in a deletable status before any quantity is
            // touched.
            CheckExist();
            CheckOrderStatus(GetCanDeleteStatus());
            // An empty dictionary changes nothing and counts as fully removed.
            if (details.Count == 0)
            {
                return true;
            }
            // The cached details become exactly the lines being removed, which HasDetail then
            // excludes.
            this.detail = details.Keys.ToList();

            //获取对应拣货明细，如未传入
            if (picks == null)
            {
                var pickIds = detail.Select(n => n.PICK_ID).ToList();
                // When picks are not supplied, every pick referenced by the lines is loaded;
                // DecreasePickDetails throws if a line's pick is missing.
                picks = repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID), true, false);
            }

            // The order matters: header totals and pick or line weights are reduced while
            // SCONTAINER_QTY still holds the old quantity, which both steps use as divisor;
            // RemoveDetails then lowers or deletes the lines.
            DecreaseOrderTotalQty(details);
            DecreasePickDetails(details, picks);
            // True only when every line was removed in full.
            bool hasRemoved = RemoveDetails(details);

            UpdateOrderInfoWhenDecrease();
            return hasRemoved;
        }

        /// <summary>
        /// 删除发货明细
        /// </summary>
        /// <param name="details"></param>
        /// <returns>true:所有数量删除 false:部分数量被删除</returns>
        bool RemoveDetails(Dictionary<shipping_container_detail, decimal> details)
        {
            // Each value is the quantity to take off its line. Example: line qty 10 and value 10
            // deletes the line; value 4 leaves qty 6 and makes the result false.
            bool hasRemoved = true;
            foreach (var item in details)
            {
                if (item.Key.SCONTAINER_QTY == item.Value)
                {
                    unitOfWork.Delete(item.Key);
                }
                else
                {
                    item.Key.SCONTAINER_QTY = item.Key.SCONTAINER_QTY - item.Value;
                    hasRemoved = false;
                }
            }

            return hasRemoved;
        }

        public void DeleteDetails(List<shipping_pick_detail> picks)
        {
            // A container created on this instance with no lines yet has nothing to remove.
            if (isNewOrder)
            {
                return;
            }
            var pickIds = picks.Select(n => n.PICK_ID).ToList();
            // Only this container's lines for the given picks are removed.
            var pickDetails = repo.GetByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == this.Order.SHIPPING_CONTAINER_ID && pickIds.Contains(n.PICK_ID), true, false);
            // Each line is removed in full, with a null quantity counted as 0, and the given picks
            // are passed on so their SOWING_QTY drops by the same amounts.
            DeleteDetails(pickDetails.ToDictionary(n => n, n => n.SCONTAINER_QTY.GetValueOrDefault()), picks);
        }

        /// <summary>
        /// 添加&更新发货容器明细
        /// </summary>
        /// <param name="sowingData"></param>
        public void AddOrUpdateDetails(Dictionary<shipping_pick_detail, decimal> sowingData)
        {
            // Replaces each pick's line with one carrying the old plus the new quantity. The
            // header must allow both deletion (New, PartPick, Pick) and addition (New, PartPick)
            // unless the container is new on this instance.
            CheckExist();
            var picks = sowingData.Keys.ToList();
            var pickIds = picks.Select(n => n.PICK_ID).ToList();
            var queryDetails = GetDetails(this.Order.SHIPPING_CONTAINER_ID, pickIds);
            // ToDictionary throws if one pick already has two lines in this container.
            var oldSowingQtyDict = queryDetails.ToDictionary(n => n.PICK_ID, n => n.SCONTAINER_QTY.GetValueOrDefault());
            //生成插入明细时排除之前已插入数据
            foreach (var pickDetail in picks)
            {
                if (oldSowingQtyDict.ContainsKey(pickDetail.PICK_ID))
                {
                    // Mutates the caller's dictionary. Example: pick P already has a line of 3 and
                    // is given 2, so the entry becomes 5; the old line is deleted (P's SOWING_QTY
                    // falls by 3) and a new line of 5 is added (SOWING_QTY rises by 5), a net
                    // change of 2.
                    sowingData[pickDetail] += oldSowingQtyDict[pickDetail.PICK_ID];
                }
            }

            //先删除，因删除依靠LineId而生成明细时又会从拣货明细生成LineId，所以本方法生成LineId会与待删除数据LineId冲突
            DeleteDetails(picks);
            //再添加，如有同pick记录的不同商品，先删除再新增
            AddDetails(sowingData);
        }

        /// <summary>
        /// 添加发货容器明细
        /// </summary>
        /// <param name="picks"></param>
        public void AddDetails(List<shipping_pick_detail> picks)
        {
            // Each pick contributes its full PICKED_QTY; a null PICKED_QTY throws.
            AddDetails(picks.ToDictionary(n => n, n => n.PICKED_QTY.Value));
        }

        /// <summary>
        /// 添加发货容器明细
        /// </summary>
        /// <param name="pickDetails"></param>
        public void AddDetails(Dictionary<shipping_pick_detail, decimal> pickDetails)
        {
            //统一处理状态
            if (this.Order.STATUS == ShippingContainerStatus.PartPick)
            {
                // PartPick has no status row of its own, so the Pick row stands in for it when
                // CurrentProcess is read.
                status = ShippingContainerStatus.Pick;
            }
            else
            {
                // Any other header status selects its own status row; a null STATUS throws here.
                status = this.Order.STATUS.Value;
            }

            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            // Distinct shipping orders of the incoming picks, for the customer check.
            var shippingOrderIds = pickDetails.Select(n => n.Key.SHIPPING_ORDER_ID).Distinct().ToList();
            //非新增状态验证
            if (!isNewOrder)
            {
                // An existing container takes lines only while New or PartPick, while its current
                // step is unfinished, and only for picks that were actually picked and belong to
                // the container's customer.
                CheckExist();
                //只有新建和部分拣货状态可以Add
                List<int> canAddStatus = new List<int>() { ShippingContainerStatus.New, ShippingContainerStatus.PartPick };
                CheckOrderStatus(canAddStatus.ToArray());
                CheckProcessUncompleted();//不存在未完成的流程
                CheckPickDetailStatus(pickDetails.Keys.ToList());
                CheckCustomer(shippingOrderIds);
            }
            else if (shippingOrderIds.Count > 1)//多个订单情况下
            {
                // A new container with picks from several orders still gets the customer check; a
                // single order is not checked.
                CheckCustomer(shippingOrderIds);
            }

            // Picks with a quantity of 0 or less get no line. The list is kept for
            // GetCreatedDetails.
            createdDetails = GenerateContainerDetails(pickDetails);
            // With nothing to insert, nothing is written and isNewOrder keeps its value.
            if (createdDetails.Count == 0)
            {
                return;
            }
            // A header with no binding type takes the one of the first line's shipping order, when
            // that order has one.
            if (string.IsNullOrEmpty(this.Order.CONTAINER_BINDING_TYPE))
            {
                relatedData.Register(createdDetails.First().SHIPPING_ORDER_ID, null);
                if (!string.IsNullOrEmpty(relatedData.GetOrder().CONTAINER_BINDING_TYPE))
                {
                    this.Order.CONTAINER_BINDING_TYPE = relatedData.GetOrder().CONTAINER_BINDING_TYPE;
                }
            }
            createdDetails.ForEach(n =>
            {
                // Lines added once the header status code is Review or higher are counted as
                // reviewed in full.
                n.REVIEW_QTY = this.Order.STATUS >= ShippingContainerStatus.Review ? n.SCONTAINER_QTY : n.REVIEW_QTY;
                n.CREATED_BY = user.UserID;
                n.CREATED_DATE = DateTime.Now;
                n.UPDATED_BY = user.UserID;
                n.UPDATED_DATE = DateTime.Now;
            });
            // Runs before the totals update because UpdateOrderInfo acts only while TOTAL_QTY is
            // still not positive, that is, on the container's first lines.
            unitOfWork.Insert(createdDetails);
            UpdateOrderInfo(createdDetails);//该方法可以放在后面
            UpdateOrderTotalQty(createdDetails);
            UpdatePickDetails(pickDetails);
            unitOfWork.Commit();
            // From here on, additions and deletions run the full checks of an existing container.
            isNewOrder = false;
        }

        void CheckCustomer(List<string> shippingOrderIds)
        {
            //现有容器关联的发货订单ID
            var customerIds1 = this.Details.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            // Only orders not already on the container's lines are checked; with none new the
            // check passes.
            var newOrderIds = shippingOrderIds.Except(customerIds1).ToList();
            //没有新增，不校验
            if (newOrderIds.Count == 0)
            {
                return;
            }

            //新增订单对应的所有CUSTOMER_ID,现有容器新增订单，将会是新客户，新增订单也有可能是多客户
            List<string> customerIds = null;
            // One new order is read by id from the trade-partner table; several are read in one
            // query and reduced to distinct customers.
            if (newOrderIds.Count == 1)
            {
                customerIds = new List<string> { repo.GetByID<shipping_trade_partner>(newOrderIds.First()).CUSTOMER_ID };
            }
            else
            {
                customerIds = repo
                    .GetQueryableByQuery<shipping_trade_partner>(n => newOrderIds.Contains(n.SHIPPING_ORDER_ID), false)
                    .Select(n => n.CUSTOMER_ID).Distinct().ToList();
            }

            //多客户或包含原有客户，则校验不通过
            if (customerIds.Count > 1 || customerIds.First() != this.Order.CUSTOMER_ID)
            {
                // Fails when the new orders span more than one customer or their customer differs
                // from the header. Example: header A and new orders of A and B give [A, B], and
                // the message lists B.
                customerIds.Remove(this.Order.CUSTOMER_ID);
                throw new BusinessException(string.Format(C.R("{0}[{1}]和[{2}]不一致"),C.R("CUSTOMER_ID"), this.Order.CUSTOMER_ID,customerIds.Plain()));
            }
        }

        /// <summary>
        /// 容器明细: one line per pick with the quantity given for it, numbered on from the
        /// container's largest stored LINE_ID, carrying the detail UDFs of SetDetailUdf.
        /// </summary>
        private List<shipping_container_detail> GenerateContainerDetails(Dictionary<shipping_pick_detail, decimal> pickDetails)
        {
            // Lines are numbered in pick order, continuing from the largest stored LINE_ID.
            var containerId = this.Order.SHIPPING_CONTAINER_ID;
            var lineId = repo.GetQueryableByQuery<shipping_container_detail>(d => d.SHIPPING_CONTAINER_ID == containerId, true).Max(d => d.LINE_ID) ?? 0;
            // The quantity filter runs before numbering, so skipped picks use no line number.
            return pickDetails.Where(n => n.Value > 0).Select(n =>
            {
                var detail = new shipping_container_detail
                {
                    SHIPPING_CONTAINER_ID = containerId,
                    LINE_ID = ++lineId,
                    OWNER_ID = n.Key.OWNER_ID,
                    SKU_ID = n.Key.SKU_ID,
                    SKU_NAME = n.Key.SKU_NAME,
                    LOT = n.Key.LOT,
                    SHIPPING_ORDER_ID = n.Key.SHIPPING_ORDER_ID,
                    PICK_ID = n.Key.PICK_ID,
                    WAVE_ID = n.Key.WAVE_ID,
                    SCONTAINER_QTY = n.Value,
                    WH_ID = this.Order.WH_ID
                };
                // Detail UDFs come from the last SetDetailUdf call, which Reset does not clear.
                detail.Extend(detailUdf, "SCONTAINER_D");
                return detail;
            }).ToList();
        }

        /// <summary>
        /// 生成容器: the header UDFs (SCONTAINER_UDFn) are set on the container DTO that Create
        /// takes.
        /// </summary>
        private ShippingContainerEditDTO Generate(ShippingContainerEditDTO dto, UDFSettingDTO udf)
        {
            dto.Extend(udf, "SCONTAINER_");
            return dto;
        }

        /// <summary>
        /// 集货位必须存在
        /// </summary>
        void CheckLocConvergeVaild(string locConverge)
        {
            // The converge location must exist in location_converge.
            if (repo.GetByID<location_converge>(locConverge) == null)
            {
                throw new BusinessException(string.Format(C.R("集货位[{0}]不存在"), locConverge));
            }
        }

        /// <summary>
        /// 容器明细: one line of a container by its line id.
        /// </summary>
        public shipping_container_detail GetDetail(string shippingContainerId, decimal? lineId)
        {
            // Looked up by the composite key of container id and line id.
            return repo.GetByID<shipping_container_detail>(shippingContainerId, lineId);
        }

        /// <summary>
        /// 获取本次创建（新增&修改时）的明细
        /// </summary>
        /// <returns></returns>
        public List<shipping_container_detail> GetCreatedDetails()
        {
            // Lines from the latest AddDetails call that reached line generation; null before any
            // such call.
            return createdDetails;
        }

        /// <summary>
        /// 根据出库订单ID生成容器
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public ShippingContainerEditDTO Generate(string orderId, UDFSettingDTO udf, string creationMode = null)
        {
            // Builds a DTO for Create from the shipping order's partner; nothing is saved. With no
            // partner, the customer fields stay null and Create's required check rejects the DTO.
            relatedData.Register(orderId, null);
            var partner = relatedData.GetParter();
            var dto = new ShippingContainerEditDTO()
            {
                CUSTOMER_ID = partner?.CUSTOMER_ID,
                CUSTOMER_NAME = partner?.CUSTOMER_NAME,
                CONTAINER_CREATION_MODE = creationMode ?? ShippingContainerCreateMode.RFPick//可通过不同终端传入
            };
            // The order id goes on the DTO only when the options ask for it.
            if (Options.IsSetOrderId)
            {
                dto.SHIPPING_ORDER_ID = orderId;
            }
            return Generate(dto, udf);
        }

        /// <summary>
        /// 复制容器，会包括容器明细
        /// </summary>
        /// <returns></returns>
        public ShippingContainerEditDTO CopyGenerate(UDFSettingDTO udf)
        {
            // The new DTO takes customer, customer name and creation mode from the loaded header,
            // plus its order id when IsSetOrderId is set; header UDFs come from udf.
            CheckExist();
            var dto = new ShippingContainerEditDTO()
            {
                CUSTOMER_ID = Order.CUSTOMER_ID,
                CUSTOMER_NAME = Order.CUSTOMER_NAME,
                CONTAINER_CREATION_MODE = Order.CONTAINER_CREATION_MODE
            };
            if (Options.IsSetOrderId)
            {
                dto.SHIPPING_ORDER_ID = Order.SHIPPING_ORDER_ID;
            }
            return Generate(dto, udf);
        }

        /// <summary>
        /// 部分拣货容器
        /// </summary>
        public void PartPick()
        {
            // Acting on the Pick row, this marks picking as begun but unfinished and moves the
            // header back one code in sequence.
            ResetCurrentProcess();
            status = ShippingContainerStatus.Pick;//部分拣货针对的当前状态为拣货
            CheckExist();
            // A header already in PartPick is left unchanged and nothing is committed.
            if (this.Order.STATUS == ShippingContainerStatus.PartPick)
            {
                return;
            }
            // The Pick row must exist and must not be finished yet.
            CheckProcessUncompleted();

            // The Pick row keeps or gets its executor and begin date, loses its end date, and the
            // header takes the configured code just before Pick by SEQ_NO.
            UpdateOrderStatus(false);

            CommonMethod.AutoFillModelData(Order, unity, false, true);
            repo.Update(Order);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 重设当前状态数据
        /// </summary>
        void ResetCurrentProcess()
        {
            currentProcess = null;
        }

        /// <summary>
        /// 容器拣货
        /// </summary>
        public void Pick()
        {
            // Allowed only while the Pick row is unfinished. It stamps the row's end date and sets
            // the header to Pick.
            status = ShippingContainerStatus.Pick;
            CheckExist();
            CheckProcessUncompleted();

            // The executor and begin date are kept when already set, for example by PartPick.
            UpdateOrderStatus(true);

            CommonMethod.AutoFillModelData(Order, unity, false, true);
            repo.Update(Order);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 取消拣货
        /// </summary>
        public void CancelPick()
        {
            // The header must be in Pick.
            status = ShippingContainerStatus.Pick;
            CheckExist();
            CheckOrderStatus(ShippingContainerStatus.Pick);

            // Reopens the Pick row (end date cleared, executor and begin date kept) and moves the
            // header to the code before Pick in sequence.
            UpdateOrderStatus(false);

            CommonMethod.AutoFillModelData(Order, unity, false, true);
            repo.Update(Order);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 容器出库
        /// </summary>
        public void Shipping()
        {
            // Shipping is allowed from Review or Load and completes the Shipped row.
            status = ShippingContainerStatus.Shipped;
            CheckExist();
            CheckOrderStatus(ShippingContainerStatus.Review, ShippingContainerStatus.Load);

            UpdateOrderStatus(true);

            CommonMethod.AutoFillModelData(Order, unity, false, true);
            repo.Update(Order);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 取消出库
        /// </summary>
        public void CancelShipping()
        {
            status = ShippingContainerStatus.Shipped;
            CheckExist();
            //必须是出库状态
            CheckOrderStatus(ShippingContainerStatus.Shipped);
            // A status given through SetPrestatus takes precedence: the header jumps to it and
            // later rows are cleared. Otherwise the Shipped row is cleared and the header falls
            // back to the last step that was started.
            if (preStatus != null)
            {
                CancelOrderStatus();
            }
            else
            {
                UpdateOrderCancelStatus();
            }

            CommonMethod.AutoFillModelData(Order, unity, false, true);
            repo.Update(Order);
            unitOfWork.Commit();
        }

        public void SetPrestatus(int preStatus)
        {
            // Kept until Reset, so it also applies to later cancellations on the same container.
            this.preStatus = preStatus;
        }

        /// <summary>
        /// 设置容器明细
        /// </summary>
        /// <param name="details"></param>
        public void SetProcessData(List<shipping_container_detail> details)
        {
            // Replaces the cached lines that Details, CheckCustomer and HasDetail read.
            this.detail = details;
        }

        /// <summary>
        /// 容器复核: the Review step completes, as Pick completes the Pick step (CancelReview undoes it).
        /// </summary>
        public void Review()
        {
            // Allowed only while the Review row exists and is unfinished.
            status = ShippingContainerStatus.Review;
            CheckExist();
            CheckProcessUncompleted();

            UpdateOrderStatus(true);

            CommonMethod.AutoFillModelData(Order, unity, false, true);
            repo.Update(Order);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 取消复核
        /// </summary>
        public void CancelReview()
        {
            // Clears the Review row completely and moves the header back to the last step that was
            // started.
            CancelAllProcess(ShippingContainerStatus.Review);
        }

        void CancelAllProcess(int status)
        {
            // The argument picks the status row to clear, while the header itself must be in
            // Review.
            this.status = status;
            CheckExist();
            CheckOrderStatus(ShippingContainerStatus.Review);

            // Called with isCancelAll left at true: executor, begin and end are cleared on the
            // row.
            UpdateOrderCancelStatus();
            CommonMethod.AutoFillModelData(Order, unity, false, true);
            repo.Update(Order);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 更新箱数
        /// </summary>
        /// <param name="isMix"></param>
        /// <param name="caseQty"></param>
        private void IncreaseOrderCase(string isMix, int caseQty)
        {
            // A count of 0 or less is counted as one case. Example: caseQty 0 with isMix "N" adds
            // 1 to WHOLE_CASE_QTY and 1 to TOTAL_CASE_QTY.
            if (caseQty <= 0)
            {
                caseQty = 1;
            }
            this.Order.TOTAL_CASE_QTY = this.Order.TOTAL_CASE_QTY ?? 0;
            // Only "Y" counts as mixed; any other value, null included, counts as whole cases.
            // Null counters start at 0.
            if (isMix == "Y")//混装
            {
                this.Order.MIXED_CASE_QTY = this.Order.MIXED_CASE_QTY ?? 0;
                this.Order.MIXED_CASE_QTY += caseQty;
            }
            else//整装
            {
                this.Order.WHOLE_CASE_QTY = this.Order.WHOLE_CASE_QTY ?? 0;
                this.Order.WHOLE_CASE_QTY += caseQty;
            }
            this.Order.TOTAL_CASE_QTY += caseQty;
        }

        /// <summary>
        /// 绑定集货位
        /// </summary>
        /// <param name="locConverge"></param>
        public void BindLocConverge(string locConverge)
        {
            // Checks run in order: container exists, location given, none bound yet, location
            // exists. Then the header is updated and committed.
            CheckExist();
            CheckLocConvergeEmpty(locConverge);
            CheckHasBindLocConverge();
            CheckLocConvergeVaild(locConverge);
            this.Order.LOC_CONVERGE = locConverge;
            unitOfWork.Commit();
        }

        /// <summary>
        /// 更改发货容器Udf
        /// </summary>
        /// <param name="udf"></param>
        public void ChangeUdf(UDFSettingDTO udf)
        {
            // A null UDF setting is a no-op and does not even require a loaded container.
            if (udf == null)
            {
                return;
            }
            CheckExist();
            // Header UDF fields use the SCONTAINER_ prefix, as in Generate.
            SCM.WMS7.DTO.AutoMapper.Extend(Order, udf, "SCONTAINER_", false, null);

            repo.Update(Order);
            unitOfWork.Commit();
        }

        void CheckLocConvergeEmpty(string locConverge)
        {
            // An empty location id is rejected before any lookup.
            if (string.IsNullOrEmpty(locConverge))
            {
                throw new BusinessException(string.Format(C.R("集货位不能为空"), Order.SHIPPING_CONTAINER_ID, Order.LOC_CONVERGE));
            }
        }

        void CheckHasBindLocConverge()
        {
            // A container keeps its first converge location; binding another one throws.
            if (!string.IsNullOrEmpty(Order.LOC_CONVERGE))
            {
                throw new BusinessException(string.Format(C.R("容器[{0}]已绑定集货位[{1}]"), Order.SHIPPING_CONTAINER_ID, Order.LOC_CONVERGE));
            }
        }

        /// <summary>
        /// 校验发货容器存在
        /// </summary>
        public void CheckExist()
        {
            // The message carries the container id when one was recorded.
            if (Order == null)
            {
                string msg = C.R("容器") + C.R("Outbound_000006");
                // Init resets the recorded id when the lookup returns nothing, so the message then
                // has no id.
                if (!string.IsNullOrEmpty(shippingContainerId))
                {
                    msg += ":" + shippingContainerId;
                }
                throw new BusinessException(msg);
            }
        }

        public void CheckDetailExist()
        {
            // Reads Details, so it loads the lines (filtered by detailFilter) when they are not
            // cached yet.
            if (Details.IsEmpty())
            {
                string msg = C.R("容器明细") + C.R("Outbound_000006");
                if (!string.IsNullOrEmpty(shippingContainerId))
                {
                    msg += ":" + shippingContainerId;
                }
                throw new BusinessException(msg);
            }
        }

        /// <summary>
        /// 验证状态
        /// </summary>
        /// <param name="status"></param>
        void CheckOrderStatus(params int[] status)
        {
            // A null header STATUS counts as 0. The error names every allowed status by its
            // configured name.
            if (!status.Contains(this.Order.STATUS.GetValueOrDefault()))
            {
                var statusSetting = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS, unity);
                throw new BusinessException(string.Format(C.R("容器[{0}]不是[{1}]状态"), Order.SHIPPING_CONTAINER_ID, status.Select(n => statusSetting.GetDetailName(n.ToString())).ToList().Plain()));
            }
        }

        /// <summary>
        /// 校验不存在未完成的流程
        /// </summary>
        /// <returns></returns>
        void CheckProcessUncompleted()
        {
            // No row for the step set in status means that step is not part of this container's
            // flow.
            var current = CurrentProcess;
            if (current == null)
            {
                throw new BusinessException(C.R("Outbound_000233"));
            }

            // A step whose row already has an end date cannot be run again, except for a row with
            // STATUS 10.
            if (current.EXECUTE_E_DATE != null && current.STATUS != 10)
            {
                throw new BusinessException(C.R("Outbound_000322"));
            }
        }

        /// <summary>
        /// 验证拣货明细状态
        /// </summary>
        /// <param name="pickDetails"></param>
        void CheckPickDetailStatus(List<shipping_pick_detail> pickDetails)
        {
            // Lifted comparison is false for null, so a pick with a null PICKED_QTY passes this
            // check.
            if (pickDetails.Any(n => n.PICKED_QTY <= 0))
            {
                throw new BusinessException(C.R("拣货明细还未拣货"));
            }
        }

        /// <summary>
        /// 更新订单状态
        /// </summary>
        /// <param name="isComplete"></param>
        private void UpdateOrderStatus(bool isComplete)
        {
            // Shared by the step operations: status must already name the step, and its row must
            // exist.
            var current = CurrentProcess;
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            // The first executor and start time are kept when the step is run again.
            if (string.IsNullOrEmpty(current.EXECUTE_BY))
            {
                current.EXECUTE_BY = user.UserID;
            }
            if (current.EXECUTE_B_DATE == null)
            {
                current.EXECUTE_B_DATE = DateTime.Now;
            }
            // Completion stamps the end date and moves the header to this row's status code.
            if (isComplete)
            {
                current.EXECUTE_E_DATE = DateTime.Now;
                this.Order.STATUS = current.STATUS;
            }
            else
            {
                // Without completion, the row is reopened and the header gets the configured code
                // with the highest SEQ_NO below this row's. All configured codes count, including
                // those with no status row. Example: hypothetical SEQ 1, 2, 3 and a row at 3 give
                // the code at SEQ 2.
                current.EXECUTE_E_DATE = null;
                SysCodeSetting processSetting = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS, unity);

                var preStatus = processSetting.Details.ToList().OrderByDescending(n => n.SEQ_NO).FirstOrDefault(n => n.SEQ_NO < current.SEQ_NO);
                this.Order.STATUS = Convert.ToInt32(preStatus.SYS_CODE);//上一状态
            }
        }

        int GetPartStatus(shipping_container_status currentProcess)
        {
            // Same lookup as the incomplete branch of UpdateOrderStatus, but from the cached
            // setting and for any row.
            var preStatus = StatusSetting.Details.ToList().OrderByDescending(n => n.SEQ_NO).FirstOrDefault(n => n.SEQ_NO < currentProcess.SEQ_NO);
            return Convert.ToInt32(preStatus.SYS_CODE);//上一状态
        }

        shipping_container_status GetPreExecutedProcess(shipping_container_status preProcess)
        {
            var current = CurrentProcess;
            // The result depends on CurrentProcess, not on the argument: it is the last row before
            // the current one in SEQ_NO order that has a begin date.
            return AllProcess.LastOrDefault(n => n.SEQ_NO < current.SEQ_NO && n.EXECUTE_B_DATE != null);
        }

        void UpdateOrderCancelStatus(bool isCancelAll = true)
        {
            // Both callers use the default, so the current row loses its executor, begin and end.
            var current = CurrentProcess;
            // The current row must exist, or the first access below throws.
            if (isCancelAll)
            {
                current.EXECUTE_BY = null;
            }
            current.EXECUTE_E_DATE = null;
            if (isCancelAll)
            {
                current.EXECUTE_B_DATE = null;
            }

            if (!isCancelAll)
            {
                this.Order.STATUS = GetPartStatus(current);//回退为部分拣货
            }
            else
            {
                //原来是回退到上一状态，现在设计为，若有操作中的上一状态，则回退到其它状态
                var prePre = GetPreExecutedProcess(current);
                // The header falls back to the last started step. When that step is finished, the
                // header takes its code. Example: Review is cancelled and Pick is finished, so the
                // header becomes Pick. When that step is only begun, the header takes the code
                // before it in sequence.
                if (prePre.EXECUTE_E_DATE == null)
                {
                    this.Order.STATUS = GetPartStatus(prePre);
                }
                else
                {
                    this.Order.STATUS = prePre.STATUS;
                }
            }
            CommonMethod.AutoFillModelData(current, unity, true, false);
        }

        /// <summary>
        /// 回退状态
        /// </summary>
        void CancelOrderStatus()
        {
            // Only a positive preStatus is applied. Rows are matched by status code, not SEQ_NO:
            // every row whose code is above the new header status loses its begin and end dates,
            // while its executor is kept.
            if (preStatus != null && preStatus > 0)
            {
                this.Order.STATUS = preStatus;
                foreach (var item in AllProcess.Where(a => a.STATUS > this.Order.STATUS).ToList())
                {
                    item.EXECUTE_E_DATE = null;
                    item.EXECUTE_B_DATE = null;
                    CommonMethod.AutoFillModelData(item, unity, true, false);
                }
            }
        }

        /// <summary>
        /// 更新发货容器头
        /// </summary>
        /// <returns></returns>
        void UpdateOrderInfo(List<shipping_container_detail> newDetails)
        {
            // Runs only for a container with no quantity yet, so IS_ORDER_LOAD is taken from the
            // first shipping order that puts lines into it.
            if (newDetails == null || newDetails.Count == 0)
            {
                return;
            }//全部明细都存在时，不更改
            if (this.Order.TOTAL_QTY > 0)
            {
                return;
            }
            //获取发货订单相关信息，目前仅对于发货订单有自动装车流程
            var orderId = newDetails.First().SHIPPING_ORDER_ID;
            relatedData.Register(orderId, null);
            // A null loading flag on the order process counts as "N".
            this.Order.IS_ORDER_LOAD = relatedData.GetOrderProcess().IS_ORDER_LOADING ?? "N";
        }

        /// <summary>
        /// 更新发货容器头的数量统计
        /// </summary>
        void UpdateOrderTotalQty(List<shipping_container_detail> details)
        {
            // Header totals grow by the new lines. Null header values start at 0, and null line
            // values add nothing.
            this.Order.TOTAL_QTY = (this.Order.TOTAL_QTY ?? 0) + details.Sum(n => n.SCONTAINER_QTY);
            this.Order.TOTAL_NET_WGT = (this.Order.TOTAL_NET_WGT ?? 0) + details.Sum(n => n.TOTAL_NET_WGT);
            this.Order.TOTAL_GROSS_WGT = (this.Order.TOTAL_GROSS_WGT ?? 0) + details.Sum(n => n.TOTAL_GROSS_WGT);
            this.Order.TOTAL_VOLUME = (this.Order.TOTAL_VOLUME ?? 0) + details.Sum(n => n.TOTAL_VOLUME);
        }

        /// <summary>
        /// 更新拣货明细上容器装载信息
        /// </summary>
        /// <param name="pickDetails"></param>
        /// <returns></returns>
        void UpdatePickDetails(Dictionary<shipping_pick_detail, decimal> pickDetails)
        {
            // Each pick is marked loaded and bound, and its SOWING_QTY grows by the quantity just
            // placed in the container.
            foreach (var item in pickDetails)
            {
                item.Key.IS_LOAD = "Y";//是否已装载
                item.Key.IS_BIND_CONTAINER = "Y";//是否绑定容器
                item.Key.SOWING_QTY += item.Value;
                item.Key.SOWING_DATE = DateTime.Now;
                item.Key.SOWING_BY = Utility.GetLoginUser().UserID;
            }
        }

        /// <summary>
        /// 减少发货容器头的数量统计
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        void DecreaseOrderTotalQty(Dictionary<shipping_container_detail, decimal> details)
        {
            // The quantity always drops by the removed amounts. Weights and volume drop in
            // proportion only when the header value is positive. Example: a line of qty 10 with
            // net weight 50 and 4 removed takes 50 × 4 / 10 = 20 off the header.
            this.Order.TOTAL_QTY = this.Order.TOTAL_QTY.GetValueOrDefault() - details.Sum(n => n.Value);
            if (this.Order.TOTAL_NET_WGT > 0)
            {
                this.Order.TOTAL_NET_WGT = this.Order.TOTAL_NET_WGT - details.Sum(n => (n.Key.TOTAL_NET_WGT * n.Value) / n.Key.SCONTAINER_QTY);
            }
            if (this.Order.TOTAL_GROSS_WGT > 0)
            {
                this.Order.TOTAL_GROSS_WGT = this.Order.TOTAL_GROSS_WGT - details.Sum(n => (n.Key.TOTAL_GROSS_WGT * n.Value) / n.Key.SCONTAINER_QTY);
            }
            if (this.Order.TOTAL_VOLUME > 0)
            {
                this.Order.TOTAL_VOLUME = this.Order.TOTAL_VOLUME - details.Sum(n => (n.Key.TOTAL_VOLUME * n.Value) / n.Key.SCONTAINER_QTY);
            }
        }

        /// <summary>
        /// 减少拣货明细上容器装载信息
        /// </summary>
        /// <param name="details"></param>
        /// <param name="picks"></param>
        /// <returns></returns>
        void DecreasePickDetails(Dictionary<shipping_container_detail, decimal> details, List<shipping_pick_detail> picks)
        {
            foreach (var item in details)
            {
                var detail = item.Key;
                // Every removed line needs its pick in the list; First throws otherwise.
                var pick = picks.First(n => n.PICK_ID == detail.PICK_ID);
                pick.SOWING_QTY -= item.Value;
                // A pick whose sown quantity returns to exactly 0 is marked unloaded and unbound
                // again.
                if (pick.SOWING_QTY == 0)
                {
                    pick.IS_LOAD = "N";//是否已装载
                    pick.IS_BIND_CONTAINER = "N";//是否绑定容器
                }

                // Partial removals scale the line's weights down in proportion; full removals are
                // deleted by RemoveDetails, so nothing is recomputed. Example: qty 10 and weight
                // 50 with 4 removed leaves weight 30, and RemoveDetails then sets qty 6.
                if (detail.SCONTAINER_QTY != item.Value)
                {
                    detail.TOTAL_NET_WGT = detail.TOTAL_NET_WGT - (detail.TOTAL_NET_WGT * item.Value) / detail.SCONTAINER_QTY;
                    detail.TOTAL_GROSS_WGT = detail.TOTAL_GROSS_WGT - (detail.TOTAL_GROSS_WGT * item.Value) / detail.SCONTAINER_QTY;
                    detail.TOTAL_VOLUME = detail.TOTAL_VOLUME - (detail.TOTAL_VOLUME * item.Value) / detail.SCONTAINER_QTY;
                }
            }
        }

        /// <summary>
        ///  更新发货容器头
        /// </summary>
        void UpdateOrderInfoWhenDecrease()
        {
            // Once the container holds nothing, the loading flag returns to "N", so the next first
            // addition reads it again through UpdateOrderInfo.
            if (this.Order.TOTAL_QTY > 0)
            {
                return;
            }
            this.Order.IS_ORDER_LOAD = "N";
        }

        /// <summary>
        /// 根据订单获取容器
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="createdDate">与订单关联，包含此日期之前的</param>
        /// <returns></returns>
        public List<string> GetIds(string shippingOrderId, DateTime? createdDate = null)
        {
            // Containers that have at least one line for the order, each id once.
            List<string> ids = repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId, false).Select(n => n.SHIPPING_CONTAINER_ID).Distinct().ToList();
            if (createdDate != null)
            {
                // With a date, only containers whose header was created on or before it are kept.
                ids = repo.GetQueryableByQuery<shipping_container>(n => ids.Contains(n.SHIPPING_CONTAINER_ID) && n.CREATED_DATE <= createdDate, false).Select(n => n.SHIPPING_CONTAINER_ID).ToList();
            }

            return ids;
        }

        /// <summary>
        /// 条件查询
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<shipping_container> Search(SearchParameters seachParameters)
        {
            // Paging is skipped only when PageInfo is present and IsPaging is false; a missing
            // PageInfo goes through GetByPage.
            if (seachParameters.PageInfo != null && seachParameters.PageInfo.IsPaging == false)
            {
                return repo.GetQueryableByQuery<shipping_container>().Where(seachParameters.QueryModel).ToList();
            }
            else
            {
                return repo.GetByPage<shipping_container>(seachParameters).ToList();
            }
        }

        /// <summary>
        /// 设置明细Udf
        /// </summary>
        /// <param name="detailUdf"></param>
        public void SetDetailUdf(UDFSettingDTO detailUdf)
        {
            // Kept across Reset; GenerateContainerDetails applies it to every new line.
            this.detailUdf = detailUdf;
        }

        /// <summary>
        /// 生成装箱单号
        /// </summary>
        private string GenerateId()
        {
            // Each call draws the next number of the SHIPPING_CONTAINER sequence.
            return NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_CONTAINER");
        }

        /// <summary>
        /// 操作日志: one operation row per shipping container, saved with the container; a logging failure never fails the caller's operation.
        /// </summary>
        private void OperationLog(List<string> ids, string type, string operationType = "SHIPPING_CONTAINER")
        {
            try
            {
                // The operation service is resolved from the work context on each call.
                var service = unity.Resolve<SCM.WMS7.Service.IService.IShippingOperationService>();
                service.AddOperationInfoNew(ids, string.Empty, "Outbound_000488", string.Empty, type, operationType, unity.GetWhGid());
                // The rows join the container's unit of work and are saved by its commit (held back with the caller's).
                service.InsertOperation(unitOfWork);
            }
            catch (Exception ex)
            {
                // Only the exception message is written, at debug level.
                Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex.Message);
            }
        }
    }
}
