/*
 * Keeps serial-level stock count rows (inv_count_serial) for a first count (FST) and for every
 * other count type, which is handled as a recount. AssignTask seeds the rows for a task and
 * commits. For a first count it copies the stock serials at the task's locations and SKUs; for a
 * recount it reopens rows still flagged as different. Execute checks one scan, matches each
 * scanned serial to a row or stages a new added row, and marks the rows counted, without calling
 * Commit itself. CloseTask marks the rows still New as different and counted, deletes added rows
 * still New, and commits.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.AlreLia;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.Serial;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    /// <summary>
    /// 序列号盘点
    /// </summary>
    public class InvCountSerialProcess
    {
        IWmsWorkContext unity;
        CacheOwnerInfo ownerInfo;
        /// <summary>
        /// Used for reads and queries, while unitOfWork holds the inserts, deletes and batch
        /// updates that AssignTask and CloseTask commit.
        /// </summary>
        CrudRepositoryBase repo;
        UnitOfWorkWrap<scmwmsContext> unitOfWork;
        NextNumGenService nextNumGenService;
        /// <summary>
        /// 是否是多盘的标识符
        /// </summary>
        readonly string withoutOverageFlag = "Y";
        /// <summary>
        /// 序列号盘点类型
        /// </summary>
        enum SerialCountType
        {
            /// <summary>
            /// Compared with the int in InvCountExecSerialDTO.SerialCountType, so a DTO must send
            /// 10 or 20.
            /// </summary>
            SerialNo = 10,//序列号
            CartonNumber = 20//箱码
        }

        public InvCountSerialProcess(IWmsWorkContext unity, CacheOwnerInfo ownerInfo, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, NextNumGenService nextNumGenService, SerialServiceNew serialService)
        {
            this.unity = unity;
            this.ownerInfo = ownerInfo;
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.nextNumGenService = nextNumGenService;

            this.serialService = serialService;
        }
        /// <summary>
        /// InvSerials reads serialNos, which only this method assigns, so Init must run before the
        /// property is used.
        /// </summary>
        private void Init(InvCountExecSerialDTO dto)
        {
            this.serialNos = dto.SerialNos;
        }

        /// <summary>
        /// 序列号
        /// </summary>
        List<string> serialNos;
        List<inv_serial> invSerials;
        SerialServiceNew serialService;
        /// <summary>
        /// Loads the inv_serial rows for serialNos once and caches them in invSerials. When
        /// serialNos is empty it returns a fresh empty list and caches nothing.
        /// </summary>
        public List<inv_serial> InvSerials
        {
            get
            {
                if (serialNos.IsEmpty())
                {
                    return new List<inv_serial>();
                }
                if (invSerials != null)
                {
                    return invSerials;
                }
                invSerials = repo.GetByQuery<inv_serial>(w => serialNos.Contains(w.SERIAL_NO), true);
                return invSerials;
            }
        }

        /// <summary>
        /// 指派盘点任务
        /// </summary>
        /// <param name="taskId"></param>
        public void AssignTask(string taskId, string invCountDetailType)
        {
            if (invCountDetailType == InvCountType.FST)
            {
                CreateInvSerial(taskId, invCountDetailType);
            }
            else
            {
                UpdateInvSerial(taskId, invCountDetailType);
            }

            unitOfWork.Commit();
        }

        /// <summary>
        /// 移动库存中初盘
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="invCountDetailType"></param>
        void CreateInvSerial(string taskId, string invCountDetailType)
        {
            // Returns without inserting when the task has no count details, and AssignTask still
            // commits.
            var invCountDetails = repo.GetByQuery<inv_count_detail>(n => n.INVCOUNT_TASK_ID == taskId);
            if (invCountDetails.Count == 0)
            {
                return;
            }

            var qury = BuildLocSkuConditions(invCountDetails);
            //根据盘点明细的库位，商品查询库存
            var invSerialQuery = repo.GetQueryableByQuery<inv_serial>().Where(qury, "");
            var invSerials = invSerialQuery.ToList();
            // Each stock serial row found at the detail locations and SKUs becomes one count row.
            var invCountSerials = AutoMapperTool.Map<List<inv_serial>, List<inv_count_serial>>(invSerials);

            var autoMapper = new BaseService();
            // All ids are fetched in one batch sized to the row count, and idIndex walks through
            // them in step with the loop.
            var invCountSerialIds = GenerateIds(invCountSerials.Count);
            var idIndex = 0;
            var tmpCountDetail = invCountDetails.First();
            foreach (var invCountSerial in invCountSerials)
            {
                // Every new row takes the INVCOUNT_ID of the first detail of the task.
                invCountSerial.INVCOUNT_ID = tmpCountDetail.INVCOUNT_ID;
                invCountSerial.INVCOUNT_SERIAL_ID = invCountSerialIds[idIndex++];
                invCountSerial.FST_TASK_ID = taskId;
                invCountSerial.INVCOUNT_STATUS_SC = InvCountStatus.New;
                invCountSerial.INVCOUNT_DETAIL_TYPE = invCountDetailType;
                invCountSerial.IS_ADD = "N";
                invCountSerial.IS_DIFF = "N";
                invCountSerial.IS_WITHOUT_OVERAGE = "N";
                autoMapper.AutoFillModelData(invCountSerial);
            }
            unitOfWork.Insert(invCountSerials);
        }

        /// <summary>
        /// 生成ids
        /// </summary>
        /// <param name="idQty"></param>
        /// <returns></returns>
        private List<string> GenerateIds(int idQty)
        {
            // Numbers come from the INV_COUNT_SERIAL sequence, scoped to the warehouse from
            // CommonMethod.GetWh, so counts for a whole batch come in one call.
            return nextNumGenService.GenNextNumStr("INV_COUNT_SERIAL", idQty, unity, CommonMethod.GetWh(unity));
        }
        /// <summary>
        /// 生成id
        /// </summary>
        /// <returns></returns>
        private string GenerateId()
        {
            // Returns null if the generator gives back no number.
            return this.GenerateIds(1).FirstOrDefault();
        }

        /// <summary>
        /// 构建sku和库位的条件
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        private QueryModel BuildLocSkuConditions(List<inv_count_detail> details)
        {
            // The owner filter covers all distinct owners of the details. Each location then gets
            // its own OrGroup key shared by its LOC and SKU_ID items. Example: details (A,s1),
            // (A,s2), (B,s3) give group "Loc,A" with SKU_ID in [s1,s2] and group "Loc,B" with
            // SKU_ID in [s3]. SKU ids are not deduplicated within a group.
            var grped = details.GroupBy(n => n.LOC);
            var where = new QueryModel();
            string[] ownerIds = details.Select(n => n.OWNER_ID).Distinct().ToArray();
            where.Items.Add(new ConditionItem { Field = "OWNER_ID", Method = QueryMethod.In, Value = ownerIds });
            foreach (var item in grped)
            {
                string[] skuIds = item.Select(n => n.SKU_ID).ToArray();
                var orGrp = $"Loc,{item.Key}";
                where.Items.Add(new ConditionItem { Field = "LOC", Value = item.Key, OrGroup = orGrp });
                where.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.In, Value = skuIds, OrGroup = orGrp });
            }

            return where;
        }

        /// <summary>
        /// 更新序列号盘点
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="invCountDetailType"></param>
        void UpdateInvSerial(string taskId, string invCountDetailType)
        {
            // Like CreateInvSerial, it returns without changes when the task has no details.
            var invCountDetails = repo.GetByQuery<inv_count_detail>(n => n.INVCOUNT_TASK_ID == taskId);
            if (invCountDetails.Count == 0)
            {
                return;
            }
            var qury = BuildLocSkuConditions(invCountDetails);
            var tmpCountDetail = invCountDetails.First();
            //查询盘点单明细序列号
            BuildeInvCountSerailConditions(tmpCountDetail.INVCOUNT_ID, qury);

            var invCountSerials = repo.GetQueryableByQuery<inv_count_serial>().Where(qury, "").ToList();

            var autoMapper = new BaseService();
            foreach (var invCountSerial in invCountSerials)
            {
                // Rows created during scanning keep IS_DIFF = "Y", and all other reopened rows are
                // reset to "N" until the recount finds them again.
                if (invCountSerial.IS_WITHOUT_OVERAGE != withoutOverageFlag)
                {
                    invCountSerial.IS_DIFF = "N";
                }
                // The rows are changed in place. They are not passed to an Insert or Delete call,
                // and AssignTask commits afterwards.
                invCountSerial.REC_TASK_ID = taskId;
                invCountSerial.INVCOUNT_STATUS_SC = InvCountStatus.New;
                invCountSerial.INVCOUNT_DETAIL_TYPE = invCountDetailType;
                autoMapper.AutoFillModelData(invCountSerial);
            }
        }

        /// <summary>
        /// 构造盘点单条件
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="where"></param>
        private void BuildeInvCountSerailConditions(string invCountId, QueryModel where)
        {
            where.Items.Add(new ConditionItem { Field = "INVCOUNT_ID", Value = invCountId });
            where.Items.Add(new ConditionItem { Field = "IS_DIFF", Value = "Y" });
        }

        /// <summary>
        /// 关闭盘点候删除序列号快照
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="taskId"></param>
        /// <param name="invCountDetailType"></param>
        public void CloseTask(string invCountId, string taskId, string invCountDetailType)
        {
            // The base filter limits the update to rows of this count and type that are still New,
            // so rows already counted by Execute are left alone.
            var where = new QueryModel();
            // Throws before any change when no count detail matches this count, task and type.
            this.CheckTaskExists(invCountId, taskId, invCountDetailType);
            where.Items.Add(new ConditionItem { Field = "INVCOUNT_ID", Value = invCountId });
            where.Items.Add(new ConditionItem { Field = "INVCOUNT_DETAIL_TYPE", Value = invCountDetailType });
            where.Items.Add(new ConditionItem { Field = "INVCOUNT_STATUS_SC", Value = InvCountStatus.New });
            // Null when no user is logged in, and then the counted-by and updated-by fields are
            // written as null.
            var loginUserId = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser()?.UserID;
            if (invCountDetailType == InvCountType.FST)
            {
                where.Items.Add(new ConditionItem { Field = "FST_TASK_ID", Value = taskId });
                // Serials never scanned during the first count are still New here, so they are
                // closed as Counted with IS_DIFF = "Y".
                this.unitOfWork.BatchUpdate<inv_count_serial>(where, n => new inv_count_serial
                {
                    IS_DIFF = "Y",
                    INVCOUNT_STATUS_SC = InvCountStatus.Counted,
                    INVCOUNT_DETAIL_TYPE = invCountDetailType,
                    COUNTED_FST_BY = loginUserId,
                    COUNTED_FST_DATE = DateTime.Now,
                    UPDATED_BY = loginUserId,
                    UPDATED_DATE = DateTime.Now
                });
            }
            else
            {
                where.Items.Add(new ConditionItem { Field = "REC_TASK_ID", Value = taskId });
                // Same as the first-count branch, but the rows are filtered by REC_TASK_ID and get
                // the Recounted status and recount user and date.
                this.unitOfWork.BatchUpdate<inv_count_serial>(where, n => new inv_count_serial
                {
                    IS_DIFF = "Y",
                    INVCOUNT_STATUS_SC = InvCountStatus.Recounted,
                    INVCOUNT_DETAIL_TYPE = invCountDetailType,
                    COUNTED_REC_BY = loginUserId,
                    COUNTED_REC_DATE = DateTime.Now,
                    UPDATED_BY = loginUserId,
                    UPDATED_DATE = DateTime.Now
                });
            }
            where.Items.Add(new ConditionItem { Field = "IS_ADD", Value = "Y" });
            where.Items.Add(new ConditionItem { Field = "IS_WITHOUT_OVERAGE", Value = withoutOverageFlag });
            // The delete reuses the same where, so besides IS_ADD = "Y" and IS_WITHOUT_OVERAGE =
            // "Y" it still requires status New, this type and this task id.
            var serialDetails = repo.GetQueryableByQuery<inv_count_serial>().Where(where, "").ToList();
            unitOfWork.Delete(serialDetails);
            // The batch update and the delete are committed together.
            unitOfWork.Commit();
        }

        /// <summary>
        /// 检查盘点任务是否存在
        /// </summary>
        void CheckTaskExists(string invCountId, string taskId, string invCountDetailType)
        {
            // The check matches on count id, task id and detail type together. A task id that
            // exists under another type still fails.
            if (!repo.GetQueryableByQuery<inv_count_detail>().Any(n => n.INVCOUNT_ID == invCountId && n.INVCOUNT_TASK_ID == taskId && n.INVCOUNT_DETAIL_TYPE == invCountDetailType))
            {
                throw new BusinessException(string.Format(C.R("盘点单[{0}]{1}任务[{2}]不存在或已删除"), invCountId, invCountDetailType == InvCountType.FST ? "初盘" : "复盘", taskId));
            }
        }

        /// <summary>
        /// The checks run in a fixed order before any row is touched. MatchSerialDetails may
        /// already stage inserts before CheckSerialDetailCounted throws. Rows staged that way have
        /// status New, so they never trigger that check themselves.
        /// </summary>
        public void Execute(InvCountExecSerialDTO dto)
        {
            this.CheckOwnerMatch(dto);

            // SetSerialsProcessData gets the scan's owner and SKU before the existence and
            // quantity checks run.
            serialService.SetSerialsProcessData(dto.SerialNos, dto.ScanData.OWNER_ID, dto.ScanData.SKU_ID);
            //检查序列号是否存在，检查序列号数量是否匹配输入数量
            serialService.CheckInvSerialExists(dto.SerialNos);
            serialService.CheckQtyMatch(dto.CountQty, dto.SerialNos, C.R("盘点"), true);

            // The type is checked only after the serial service checks. GetSerialDetails relies on
            // it, since it treats any value other than 10 as a carton count.
            this.CheckSerialCountTypeExists(dto.SerialCountType);
            //箱码盘点时必须输入箱码
            this.CheckSerialCartonNumberRequired(dto);
            //箱码盘点类型时序列号批次信息必须完全一致，否则认为是盘点差异
            var serialDetails = this.GetSerialDetails(dto);
            this.CheckSerialCartonNumberMatch(dto, serialDetails);

            // The lot fields decide which ScanData values a stored row must share with the scan to
            // be matched.
            var lotAttrFileds = this.GetLotAttrFieldsByRule(dto);
            serialDetails = this.MatchSerialDetails(dto, serialDetails, lotAttrFileds);

            this.CheckSerialDetailCounted(dto, serialDetails, lotAttrFileds);

            this.UpdateSerialDetail(dto, serialDetails);
        }

        /// <summary>
        /// 根据盘点单规则获取批次管理字段得到
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        private List<string> GetLotAttrFieldsByRule(InvCountExecSerialDTO dto)
        {
            // The fields come from the rule of the count header, so the header must exist.
            var invCount = this.repo.GetByID<inv_count>(dto.InvCountId);
            // These identifiers are left out, because SKU is matched by its own condition and LPN
            // and case ids are not counted as lot attributes.
            string[] notLotAttrFields = new string[] { "SKU_ID", "LPN_ID", "CASE_ID" };
            //不包含商品和条码
            var trackingFields = repo.GetQueryableByQuery<inv_count_rule_detail>(n => n.INVCOUNT_RULE_ID == invCount.INVCOUNT_RULE_ID && !notLotAttrFields.Contains(n.FIELD_ID));
            // The FST type uses the first-count tracking flag, and every other type uses the
            // recount flag.
            if (dto.InvCountDetailType == InvCountType.FST)
            {
                trackingFields = trackingFields.Where(n => n.IS_FST_COUNT_TRACKING == "Y");
            }
            else
            {
                trackingFields = trackingFields.Where(n => n.IS_REC_COUNT_TRACKING == "Y");
            }
            return trackingFields.Select(n => n.FIELD_ID).ToList();
        }

        /// <summary>
        /// 匹配序列号明细
        /// </summary>
        List<inv_count_serial> MatchSerialDetails(InvCountExecSerialDTO dto, List<inv_count_serial> serialDetails, List<string> lotAttrFields)
        {
            var beIterated = new List<inv_count_serial>();
            QueryModel lotAttrQuery = null;
            if (lotAttrFields.Count > 0)
            {
                // With no tracked fields, only the owner, SKU, location and carton conditions
                // below apply.
                lotAttrQuery = CommonMethod.BuildConditionItems(dto.ScanData, null, true, lotAttrFields.ToArray());
            }
            else
            {
                lotAttrQuery = new QueryModel();
            }
            lotAttrQuery.Items.Add(new ConditionItem() { Field = nameof(inv_count_serial.OWNER_ID), Value = dto.ScanData.OWNER_ID });
            lotAttrQuery.Items.Add(new ConditionItem() { Field = nameof(inv_count_serial.SKU_ID), Value = dto.ScanData.SKU_ID });
            lotAttrQuery.Items.Add(new ConditionItem() { Field = nameof(inv_count_serial.LOC), Value = dto.Loc });
            // The carton condition is added only when a carton number was entered. A serial-number
            // count without a carton then ignores CARTON_NUMBER.
            if (!string.IsNullOrEmpty(dto.CartonNumber))
            {
                lotAttrQuery.Items.Add(new ConditionItem() { Field = nameof(inv_count_serial.CARTON_NUMBER), Value = dto.CartonNumber });
            }
            // The result follows the order of dto.SerialNos and holds one row per scanned serial,
            // whether matched or new.
            foreach (var serialNo in dto.SerialNos)
            {
                var condition = new QueryModel();
                // Each serial gets its own QueryModel, so its SERIAL_NO condition does not pile up
                // across serials.
                condition.Items.AddRange(lotAttrQuery.Items);

                condition.Items.Add(new ConditionItem() { Field = nameof(inv_count_serial.SERIAL_NO), Value = serialNo });
                // The search runs in memory over the rows already loaded by GetSerialDetails, not
                // against the database.
                var target = serialDetails.AsQueryable().Where(condition, "").FirstOrDefault();
                if (target == null)
                {
                    //序列不存在明细报表中则新增
                    var sku = ownerInfo.GetSku(dto.ScanData.OWNER_ID, dto.ScanData.SKU_ID);
                    // A serial is treated as new when no loaded row meets every shared condition
                    // with its SERIAL_NO. This includes a serial that has a row whose other fields
                    // differ from the scan.
                    target = new inv_count_serial();
                    target.INVCOUNT_ID = dto.InvCountId;
                    target.INVCOUNT_SERIAL_ID = this.GenerateId();
                    target.SERIAL_NO = serialNo;
                    target.CARTON_NUMBER = dto.CartonNumber;
                    target.INVCOUNT_DETAIL_TYPE = dto.InvCountDetailType;
                    target.LOC = dto.Loc;
                    // Copies the scanned owner, SKU and lot values onto the new row after the
                    // fields set above.
                    SCM.WMS7.DTO.AutoMapper.Extend(target, dto.ScanData, string.Empty, false, null);

                    // Left null when the owner cache returns no SKU.
                    target.SKU_NAME = sku?.SKU_NAME;

                    if (dto.InvCountDetailType == InvCountType.FST)
                    {
                        target.FST_TASK_ID = dto.InvCountTaskId;
                    }
                    else
                    {
                        target.REC_TASK_ID = dto.InvCountTaskId;
                    }
                    //为了段查询
                    if (target.LPN_ID == null)
                    {
                        // Only null values are replaced. Values copied from ScanData are kept as
                        // they are.
                        target.LPN_ID = string.Empty;
                    }
                    if (target.CASE_ID == null)
                    {
                        target.CASE_ID = string.Empty;
                    }
                    if (target.LOT == null)
                    {
                        target.LOT = string.Empty;
                    }
                    // The row starts as New so that UpdateSerialDetail can mark it counted in the
                    // same call. IS_ADD and IS_DIFF record that stock did not list this serial.
                    target.INVCOUNT_STATUS_SC = InvCountStatus.New;
                    target.IS_ADD = "Y";
                    target.IS_DIFF = "Y";
                    target.IS_WITHOUT_OVERAGE = withoutOverageFlag;
                    // Only staged here. Execute calls no Commit, unlike AssignTask and CloseTask.
                    unitOfWork.Insert(target);
                }

                beIterated.Add(target);
            }

            return beIterated;
        }

        /// <summary>
        /// 更新序列号明细
        /// </summary>
        void UpdateSerialDetail(InvCountExecSerialDTO dto, List<inv_count_serial> serialDetails)
        {
            var autoMapper = new BaseService();
            var loginUserId = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser()?.UserID;
            // Every matched or added row gets the status and counted-by fields of the current
            // count type. No other field is changed.
            foreach (var item in serialDetails)
            {
                if (dto.InvCountDetailType == InvCountType.FST)
                {
                    item.INVCOUNT_STATUS_SC = InvCountStatus.Counted;
                    item.COUNTED_FST_BY = loginUserId;
                    item.COUNTED_FST_DATE = DateTime.Now;
                }
                else
                {
                    item.INVCOUNT_STATUS_SC = InvCountStatus.Recounted;
                    item.COUNTED_REC_BY = loginUserId;
                    item.COUNTED_REC_DATE = DateTime.Now;
                }
                autoMapper.AutoFillModelData(item);
            }
        }

        /// <summary>
        /// 获取序列点清单
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        List<inv_count_serial> GetSerialDetails(InvCountExecSerialDTO dto)
        {
            //箱码盘点时,序列号集合需要确保是整箱的
            var qur = repo.GetQueryableByQuery<inv_count_serial>(n => n.INVCOUNT_ID == dto.InvCountId && n.INVCOUNT_DETAIL_TYPE == dto.InvCountDetailType);
            // Only rows assigned to this task for this count and type are loaded.
            if (dto.InvCountDetailType == InvCountType.FST)
            {
                qur = qur.Where(n => n.FST_TASK_ID == dto.InvCountTaskId);
            }
            else
            {
                qur = qur.Where(n => n.REC_TASK_ID == dto.InvCountTaskId);
            }
            // A serial-number count loads only the scanned serials. A carton count loads the whole
            // carton, so CheckSerialCartonNumberMatch can compare it with the scan.
            if (dto.SerialCountType == (int)SerialCountType.SerialNo)
            {
                //如果是序列号盘点，则只查询输入的
                qur = qur.Where(n => dto.SerialNos.Contains(n.SERIAL_NO));
            }
            else
            {
                //箱码盘点， 查询整箱的
                qur = qur.Where(n => n.CARTON_NUMBER == dto.CartonNumber);
            }

            return qur.ToList();
        }

        /// <summary>
        /// 检查货主是否匹配
        /// </summary>
        void CheckOwnerMatch(InvCountExecSerialDTO dto)
        {
            var invCount = this.repo.GetByID<inv_count>(dto.InvCountId);
            // A count header without an owner (null or empty) accepts any scanned owner.
            if (!string.IsNullOrEmpty(invCount.OWNER_ID) && dto.ScanData.OWNER_ID != invCount.OWNER_ID)
            {
                throw new BusinessException(string.Format(C.R("盘点单[{0}]货主[{1}]和序列号货主[{2}]不一致"), dto.InvCountId, invCount.OWNER_ID, dto.ScanData.OWNER_ID));
            }
        }


        /// <summary>
        /// 检查序列号盘点类型是否存在
        /// </summary>
        void CheckSerialCountTypeExists(int serialCountType)
        {
            // Any int other than 10 or 20 falls to default and throws.
            switch ((SerialCountType)serialCountType)
            {
                case SerialCountType.SerialNo:
                case SerialCountType.CartonNumber:
                    return;
                default:
                    throw new BusinessException(string.Format(C.R("序列号盘点类型[{0}]不存在"), serialCountType));
            }
        }

        /// <summary>
        /// 检查箱码是否输入
        /// </summary>
        void CheckSerialCartonNumberRequired(InvCountExecSerialDTO dto)
        {
            // Only a carton count needs a carton number. A serial-number count may leave it empty.
            if (dto.SerialCountType == (int)SerialCountType.CartonNumber && string.IsNullOrEmpty(dto.CartonNumber))
            {
                throw new BusinessException(string.Format(C.R("箱码盘点时箱码不能为空")));
            }
        }

        /// <summary>
        /// 检查序列号与箱码的匹配情况
        /// </summary>
        /// <param name="serialDetails"></param>
        void CheckSerialCartonNumberMatch(InvCountExecSerialDTO dto, List<inv_count_serial> serialDetails)
        {
            // Only carton counts are checked here.
            if (dto.SerialCountType != (int)SerialCountType.CartonNumber)
            {
                return;
            }
            // The number of rows in the carton must equal the number of scanned serials. Example:
            // a carton with 5 rows and 4 scans throws.
            if (serialDetails.Count != dto.SerialNos.Count)
            {
                throw new BusinessException(string.Format(C.R("箱码[{0}]序列号和库存箱码序列号部分匹配请检查!"), dto.CartonNumber));
            }
            // Despite its name, the list holds the scanned serials that do appear among the carton
            // rows.
            var missingSerialNos = dto.SerialNos.Intersect(serialDetails.Select(n => n.SERIAL_NO)).ToList();
            // It throws when only some scanned serials are in the carton. Example: 3 scans, 3
            // carton rows, 2 shared throws, while 3 shared passes. With no shared serials the
            // check passes, and MatchSerialDetails then stages new rows for all of them.
            if (missingSerialNos.Count > 0 && missingSerialNos.Count != dto.SerialNos.Count)
            {
                throw new BusinessException(string.Format(C.R("箱码[{0}]序列号和库存箱码序列号部分匹配请检查!"), dto.CartonNumber));
            }
        }

        /// <summary>
        /// 检查序列号是否已经盘点
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="serialDetails"></param>
        void CheckSerialDetailCounted(InvCountExecSerialDTO dto, List<inv_count_serial> serialDetails, List<string> lotAttrFields)
        {
            // Any row whose status is no longer New counts as already counted in this task.
            var countedSerialDetails = serialDetails.Where(n => n.INVCOUNT_STATUS_SC != InvCountStatus.New).ToList();
            if (countedSerialDetails.Count > 0)
            {
                // The message lists every counted serial, but it takes the location, count type
                // and lot key from the first one only, with the lot key built from the tracked
                // fields.
                var firstSerial = countedSerialDetails.First();
                var lotAttrValue = firstSerial.GenerateUniqueKey(lotAttrFields.ToArray());
                throw new BusinessException(string.Format(C.R("盘点单[{0}]{1}任务号[{2}]货位[{3}]序列号[{4}]批次信息[{5}]已盘点"), firstSerial.INVCOUNT_ID, firstSerial.INVCOUNT_DETAIL_TYPE == InvCountType.FST ? "初盘" : "复盘", dto.InvCountTaskId, firstSerial.LOC, countedSerialDetails.Select(n => n.SERIAL_NO).Plain(","), lotAttrValue));
            }
        }
    }
}
