/*
 * Handles the load-and-ship stage for load orders: marking seal failures, importing transfer
 * lines, building print data, saving headers, cancelling loads and running the delivery flows.
 * Most methods look up a load_order by LOAD_ID, store it in the shared _loadOrder field and pass
 * it to helper methods such as SaveOrder, SaveDetail, AllotTask and ChangeDock, which read that
 * field. So _loadOrder has to be loaded before those helpers are called. Status checks parse the
 * string STATUS column and compare it with LoadOrderStatus values. Results come back as PPResult
 * objects whose MSGCODE is "OK", "S", "E", "Error" or "AddError" depending on the method.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionExd;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.LebelCodeExd;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.SC;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Query;
using SCM.WMS7.Service.Common.CommonTool;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using WMS7.Service.WMS7.Contract.BaseDataSend;
using WMS7.Service.WMS7.Contract.Interface.QM;
using WMS7.Service.WMS7.Service.Common.Json;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 装车发货
    /// </summary>
    public partial class LoadOrderService : BaseService, ILoadOrderService, IUdfEntity
    {
        /// <summary>
        /// 密封车，打封签失败处理
        /// </summary>
        public void SaveSealFail(string loadId, string userssid, string reson)
        {

            // Only one seal is handled, the one GetEntity returns for this load. If no seal is
            // linked to the load, the method does nothing and gives no feedback.
            seal d = _repo.GetEntity<seal>(q => q.LOAD_ID == loadId);
            if (d != null)
            {
                // Status 30 marks the seal as failed. The person, date, load and container links
                // are then cleared, so the seal no longer belongs to any load or vehicle and a
                // later query by LOAD_ID will not find it.
                d.STATUS = 30;
                d.SEAL_PEOPLE = "";
                d.SEAL_DATE = null;
                d.LOAD_ID = "";
                d.FAILURE_REASON = reson;
                d.CAR_CONTAINER_NUMBER = "";
                d.LD_CONTAINER = "";
                // The failure reason passed in is the only new information kept on the seal. All
                // other changed fields are set to empty values.
                _repo.Update<seal>(d);
            }
        }

        /// <summary>
        /// 集子表，打印标签失败处理
        /// </summary>
        public  void SaveReceiptLabelFail()
        {

        }

        /// <summary>
        /// 导入装车转移单明细
        /// </summary>
        /// <param name="details"></param>
        /// <param name="loadId"></param>
        /// <returns></returns>
        public  PPResult<List<SyncResult>> ImportLoadTransferDetail(List<LoadTransferDetailDTO> details, string loadId)
        {
            // Errors are collected here across every validation phase. Each entry keeps the
            // offending input record in DATA, so the caller can match each message to its row.
            var syncResult = new List<SyncResult>();
            // This local repository hides the service's _repo field, so every read and write in
            // this method goes through this separate instance.
            var _repo = new CrudRepositoryBase();
            // Empty keys are dropped and duplicates removed before the key lists are used in
            // Contains filters. For example, customers C1, C1 and "" become just [C1].
            var locIdList = details.Select(x => x.LOC_ID).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            var customerIdList = details.Select(x => x.CUSTOMER_ID).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            var convergeIdList = details.Select(x => x.LOC_CONVERGE).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            var customerList = _repo.GetList<customer>(k => customerIdList.Contains(k.CUSTOMER_ID));
            var locationList = _repo.GetList<location_converge>(k => convergeIdList.Contains(k.LOC_CONVERGE));
            // Containers, existing transfer details and transfer headers are all scoped to the
            // target load. Validation and enrichment below only compare against data already
            // attached to this load.
            var containerList = _repo.GetList<shipping_container>(k => k.LOAD_ID == loadId);
            var detailSum = _repo.GetList<load_transfer_detail>(k => k.LOAD_ID == loadId);
            var transferList = _repo.GetList<load_transfer>(k => k.LOAD_ID == loadId);
            string transferId = "";
            // Phase one runs two separate passes. All missing-customer errors come first, then all
            // missing-container errors. A record missing both values produces two entries.
            details.ForEach(s =>
            {
                if (string.IsNullOrEmpty(s.CUSTOMER_ID))
                {
                    syncResult.Add(new SyncResult { IS_OK = "N", DATA = s, ERROR_MSG = C.R("Outbound_000052") });
                }
            });
            details.ForEach(s =>
            {
                if (string.IsNullOrEmpty(s.SHIPPING_CONTAINER_ID))
                {
                    syncResult.Add(new SyncResult { IS_OK = "N", DATA = s, ERROR_MSG = C.R("Outbound_000055") });
                }
            });
            // If any record lacks a customer or a container id, the method stops before any lookup
            // checks or writes are done.
            if (syncResult.Count > 0)
            {
                return syncResult.ToPPResult();
            }
            // Phase two checks each record against the preloaded lists. A single record can
            // collect several errors here: unknown container, missing location, unknown customer
            // and unknown converge location.
            foreach (var item in details)
            {
                // A container counts as valid only if it is already attached to this load. A
                // container that exists but sits on a different load is reported as invalid.
                var container = containerList.Where(x => x.SHIPPING_CONTAINER_ID == item.SHIPPING_CONTAINER_ID).FirstOrDefault();
                if (container == null)
                {
                    syncResult.Add(new SyncResult { IS_OK = "N", DATA = item, ERROR_MSG = $"集货序列号{item.SHIPPING_CONTAINER_ID}无效" });
                }
                // LOC_ID is required, and a blank value is reported with the load id in the
                // message.
                if (!string.IsNullOrEmpty(item.LOC_ID))
                {
                    if (!locIdList.Contains(item.LOC_ID))
                    {
                        syncResult.Add(new SyncResult { IS_OK = "N", DATA = item, ERROR_MSG = C.R(string.Format(C.R("Outbound_000050"), loadId)) });
                    }
                }
                else
                {
                    syncResult.Add(new SyncResult { IS_OK = "N", DATA = item, ERROR_MSG = string.Format(C.R("Outbound_000051"), loadId) });
                }
                var customer = customerList.Where(q => q.CUSTOMER_ID == item.CUSTOMER_ID).ToList();
                if (customer == null || customer.Count < 1)
                {
                    syncResult.Add(new SyncResult { IS_OK = "N", DATA = item, ERROR_MSG = string.Format(C.R("Outbound_000053"), item.CUSTOMER_ID) });
                }
                // LOC_CONVERGE is optional. It is checked against location_converge only when it
                // is supplied.
                if (!string.IsNullOrEmpty(item.LOC_CONVERGE))
                {
                    var loc = locationList.Where(q => q.LOC_CONVERGE == item.LOC_CONVERGE).ToList();
                    if (loc == null || loc.Count < 1)
                    {
                        syncResult.Add(new SyncResult { IS_OK = "N", DATA = item, ERROR_MSG = string.Format(C.R("Outbound_000054"), item.LOC_CONVERGE) });
                    }
                }
            }
            // Nothing has been written to the database up to this point. The writes start only if
            // every record passes phase two.
            if (syncResult.Count > 0)
            {
                return syncResult.ToPPResult();
            }
            // Phase three fills in each record from existing data and makes sure a load_transfer
            // header exists for it. The transferId variable is shared across iterations, so a
            // header id created for one record can be reused by later ones.
            details.ForEach(s =>
            {
                // Existing transfer lines on this load with the same customer and converge
                // location are the source of the default destination owner and site.
                var detailall = detailSum.Where(x => x.CUSTOMER_ID == s.CUSTOMER_ID && x.LOC_CONVERGE == s.LOC_CONVERGE).ToList();
                var customerObj = customerList.Find(x => x.CUSTOMER_ID.Equals(s.CUSTOMER_ID));
                if (customerObj != null) { s.CUSTOMER_NAME = customerObj.CUSTOMER_NAME; }
                var locationObj = locationList.Find(x => x.LOC_CONVERGE.Equals(s.LOC_CONVERGE));
                if (locationObj != null) { s.LOC_CONVERGE = locationObj.LOC_CONVERGE; }
                var attrDetail = detailall.Where(x => x.LINE_ID == detailall.Max(xx => xx.LINE_ID)).FirstOrDefault();
                if (attrDetail != null)
                {
                    if (!string.IsNullOrEmpty(attrDetail.TO_OWNER_ID)) { s.TO_OWNER_ID = attrDetail.TO_OWNER_ID; }
                    if (!string.IsNullOrEmpty(attrDetail.TO_SITE_ID)) { s.TO_SITE_ID = attrDetail.TO_SITE_ID; }
                }
                // The first record without an ID creates a new header from its own fields. Its id
                // is remembered in transferId for the records that follow.
                if (string.IsNullOrEmpty(s.ID) && string.IsNullOrEmpty(transferId))
                {
                    transferId = CommonUtils.CreateStringCode("load_transfer", "");
                    var transferItem = new load_transfer();
                    transferItem.ID = transferId;
                    transferItem.LOAD_ID = s.LOAD_ID;
                    transferItem.CUSTOMER_ID = s.CUSTOMER_ID;
                    transferItem.CUSTOMER_NAME = s.CUSTOMER_NAME;
                    transferItem.SITE_ID = s.SITE_ID;
                    transferItem.OWNER_ID = s.OWNER_ID;
                    transferItem.LOC_CONVERGE = s.LOC_CONVERGE;
                    transferItem.TO_OWNER_ID = s.TO_OWNER_ID;
                    transferItem.TO_SITE_ID = s.TO_SITE_ID;
                    _repo.Create(transferItem);
                    s.ID = transferId;
                }
                // Later records without an ID are given the header id that was already created,
                // instead of creating another header.
                if (string.IsNullOrEmpty(s.ID) && !string.IsNullOrEmpty(transferId))
                {
                    s.ID = transferId;
                }
                // A header is matched on customer, site, owner and converge location together. If
                // no existing header on this load matches that combination, a new header is
                // created with transferId.
                var loadOrder = transferList.Find(x => x.CUSTOMER_ID == s.CUSTOMER_ID && x.SITE_ID == s.SITE_ID && x.OWNER_ID == s.OWNER_ID && x.LOC_CONVERGE == s.LOC_CONVERGE);
                if (loadOrder == null)
                {
                    if (string.IsNullOrEmpty(transferId)) { transferId = CommonUtils.CreateStringCode("load_transfer_detail", ""); }
                    var transferItem = new load_transfer();
                    transferItem.ID = transferId;
                    transferItem.LOAD_ID = s.LOAD_ID;
                    transferItem.CUSTOMER_ID = s.CUSTOMER_ID;
                    transferItem.CUSTOMER_NAME = s.CUSTOMER_NAME;
                    transferItem.SITE_ID = s.SITE_ID;
                    transferItem.OWNER_ID = s.OWNER_ID;
                    transferItem.LOC_CONVERGE = s.LOC_CONVERGE;
                    transferItem.TO_OWNER_ID = s.TO_OWNER_ID;
                    transferItem.TO_SITE_ID = s.TO_SITE_ID;
                    _repo.Create(transferItem);
                    s.ID = transferId;
                }
            });
            detailSum.ForEach(s =>
            {
                _repo.Delete<load_transfer_detail>(s);
            });
            details.ForEach(s =>
            {
                detailSum.ForEach(sl =>
                {
                    sl.QTY = sl.QTY - s.QTY;
                    if (sl.QTY > 0)
                    {
                        _repo.Update(sl);
                    }
                    else
                    {
                        _repo.Delete<load_transfer_detail>(sl);
                    }
                });
            });
            // Phase four writes the new detail rows. A record whose pack or SKU differs from its
            // container is skipped with an error, while the other records are still created.
            foreach (var detail in details)
            {
                // MapperTo copies the DTO fields into a new load_transfer_detail entity, which is
                // then enriched from the container before it is saved.
                var load_transfer_detail_model = (load_transfer_detail)detail.MapperTo(typeof(load_transfer_detail));
                var container = containerList.Where(x => x.SHIPPING_CONTAINER_ID == load_transfer_detail_model.SHIPPING_CONTAINER_ID).FirstOrDefault();
                // Both PACK_ID and SKU_ID must equal the container's current values. A change in
                // either one means the user must pick the container again.
                if (!load_transfer_detail_model.PACK_ID.Equals(container.PACK_ID) || !(load_transfer_detail_model.SKU_ID.Equals(container.SKU_ID)))
                {
                    syncResult.Add(new SyncResult { IS_OK = "N", DATA = load_transfer_detail_model, ERROR_MSG = $"{container.SHIPPING_CONTAINER_ID}的包装编码或商品编码与装车单中的集货发生变化，请重新选择正确的集货序列号" });
                    continue;
                }
                // Weight, volume and quantity come from the container, not from the imported
                // record. QTY and TOTAL_CASE are both set to the container's ACTUAL_QTY.
                load_transfer_detail_model.WEIGHT = container.WEIGHT;
                load_transfer_detail_model.VOLUME = container.VOLUME;
                load_transfer_detail_model.TOTAL_CASE = container.ACTUAL_QTY;
                load_transfer_detail_model.QTY = container.ACTUAL_QTY;
                _repo.Create(load_transfer_detail_model);
            }
            // Errors from phase four are returned even though earlier records in the same batch
            // have already been created.
            if (syncResult.Count > 0)
            {
                return syncResult.ToPPResult();
            }
            // Success returns "OK" with no content. The caller can only tell success from failure
            // by the MSGCODE and the empty CONTENT.
            return new PPResult<List<SyncResult>> { MSGCODE = "OK", CONTENT = null };
        }

        /// <summary>
        /// 获取打印内容
        /// </summary>
        /// <returns></returns>
        public PPResult<object> GetPringData(string loadId, string shippingId)
        {
            // The print payload is built from the load header, its transfer headers and one
            // shipping order.
            var pringCls = new PringDataCls();
            var load = _repo.GetEntity<load_order>(x => x.LOAD_ID == loadId);
            // A missing load and a missing shipping order both return the same Load_000000 message
            // with empty content.
            if (load == null) { return new PPResult<object>() { CONTENT = "", MSGCODE = C.R("Load_000000") }; }
            // The whole load header is passed through as the print head data, and the dock id is
            // used as the source name.
            pringCls.HeadDatas = load.MapperTo<object>();
            pringCls.SourceName = load.DOCK_ID;
            pringCls.SumDatas = _repo.GetList<load_transfer>(x => x.LOAD_ID == loadId);
            // The summary text is formatted from the number of transfer headers and the total
            // weight, volume and case count.
            pringCls.CalcSum = string.Format(C.R("Load_000001"), pringCls.SumDatas.Count, pringCls.SumDatas.Sum(x => x.WEIGHT), pringCls.SumDatas.Sum(x => x.VOLUME), pringCls.SumDatas.Sum(x => x.TOTAL_CASE));
            pringCls.CalcSum = "";
            // The shipping order is looked up separately by shippingId and is not checked against
            // the load.
            var shipping = _repo.GetEntity<shipping_order>(x => x.SHIPPING_ORDER_ID == shippingId);
            if (shipping == null) { return new PPResult<object>() { CONTENT = "", MSGCODE = C.R("Load_000000") }; }
            // Receiver fields are taken from the shipping order: ADDRESS1 as address, BILL_NAME as
            // contact, LETTER_TIME as deadline, CUSTOMER_ID as receiver name, BILL_PHONE as phone
            // and ADD_WHO as remark.
            pringCls.ReciveAddr = shipping.ADDRESS1;
            pringCls.ReciveContact = shipping.BILL_NAME;
            pringCls.ReciveDeadDate = shipping.LETTER_TIME;
            pringCls.ReciverName = shipping.CUSTOMER_ID;
            pringCls.ReciverTel = shipping.BILL_PHONE;
            pringCls.ReciveRemark = shipping.ADD_WHO;
            return new PPResult<object> { MSGCODE = "OK", CONTENT = pringCls };
        }

        public override PPResult Save(object entityOrDto, string userssid, string systemID)
        {
            var loadOrder = (LoadOrderEditDTO)entityOrDto;
            // An empty LOAD_ID means a new load. It gets a generated "load" head code and starts
            // in the Open status before the base save runs.
            if (string.IsNullOrEmpty(loadOrder.LOAD_ID))
            {
                loadOrder.LOAD_ID = CreateCodeService.CreateHeadCode("load");
                loadOrder.STATUS = (int)LoadOrderStatus.Open;
                return base.Save(loadOrder, userssid, systemID);
            }
            else
            {
                // 能修改的只能开始装车之前
                var load = _repo.GetEntity<load_order>(s => s.LOAD_ID == loadOrder.LOAD_ID);
                // Existing loads can be edited only while their parsed STATUS is Open or lower.
                // For example, a load in Send status gets AddError with the Outbound_000057
                // message.
                if (load == null || int.Parse(load.STATUS) > (int)LoadOrderStatus.Open)
                {
                    return new PPResult() { MSGCODE = "AddError", CONTENT = C.R("Outbound_000057") };

                }
                return base.Save(loadOrder, userssid, systemID);
            }

        }

        #region 取消装车相关

        /// <summary>
        /// 执行取消装车的动作
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="userssid"></param>
        /// <returns></returns>
        public PPResult DoLoadCancel(string loadId, string userssid)
        {
            // The result is kept outside the try block so that the event logging and the commit
            // further down can return it.
            PPResult result = new PPResult();
            try
            {
                // Every cancellation step below runs inside one repository transaction. The catch
                // block rolls it back if any step throws.
                _repo.BeginTransaction();
                // 获取装车单头信息
                this._loadOrder = _repo.GetEntity<load_order>(s => s.LOAD_ID == loadId);
                // Only loads in Open, Finish or Send status can be cancelled. Any other status
                // rolls back and returns an error.
                if (int.Parse(this._loadOrder.STATUS) != (int)LoadOrderStatus.Open && int.Parse(this._loadOrder.STATUS) != (int)LoadOrderStatus.Finish && int.Parse(this._loadOrder.STATUS) != (int)LoadOrderStatus.Send)
                {
                    _repo.RollbackTransaction();
                    return new PPResult { MSGCODE = "Error", CONTENT = "装车单不存在或者已经装车的装车单不允许取消" };
                }
                // The line ids are read first, then used to reload the same detail rows. They are
                // also needed later to cancel the dock operations line by line.
                List<decimal> lineIds = _repo.GetList<load_order_detail>(hh => hh.LOAD_ID == loadId).Select(s => s.LINE_ID).ToList();
                // 获取装车单行信息
                var details = _repo.GetList<load_order_detail>(s => s.LOAD_ID == this._loadOrder.LOAD_ID && lineIds.Contains(s.LINE_ID));
                // The header and details are cancelled before locations, seals, stock and dock
                // state are reversed. These helpers read the _loadOrder set above.
                this.CancelLoadOrder();
                this.CancelDetail(details);
                // For each detail, the start location is turned back into a location record so
                // that its STOP_STATUS can be set to "1".
                details.ForEach(x =>
                {
                    // 不一样的地方 需要给出一个状态
                    string loc = x.START_LOC;
                    // START_LOC is read as path-row-column-level. For example, "A-01-02-03"
                    // matches PATH A, ROW 01, COLUMN 02 and LEVEL 03. Values that do not split
                    // into exactly four parts are skipped.
                    if (loc.Split('-').Length == 4)
                    {
                        string p = loc.Split('-')[0];
                        string r = loc.Split('-')[1];
                        string c = loc.Split('-')[2];
                        string z = loc.Split('-')[3];
                        location cc = _repo.GetEntity<location>(d => d.PATH == p && d.ROW == r && d.COLUMN == c && d.LEVEL == z);
                        if (cc != null)
                        {
                            cc.STOP_STATUS = "1";
                            _repo.Update(cc);
                        }
                    }
                });
                // 获取到密封车 信息
                var seals = _repo.GetList<seal>(s => s.LOAD_ID == loadId);
                this.CancelSeal(seals);
                // A one-element array with Contains works like an equality filter on LOAD_ID
                // inside the query predicate.
                var locConverges = _repo.GetList<location_converge>(s => new string[] { loadId }.Contains(s.LOAD_ID));
                this.CancelOrderZJH(loadId, locConverges);

                // Each converge location that held this load is reset to empty for its owner.
                foreach (var lc in locConverges)
                {
                    this.SetEmptyLocConverge(lc.LOC_CONVERGE, lc.OWNER_ID);
                }
                var detailLineIds = details.Select(x => x.LINE_ID).ToList();
                // Stock is allocated again for every load serial on this load. A failure sets
                // result to Error, and the check below returns it.
                var serials = _repo.GetList<load_serial>(jj => new string[] { this._loadOrder.LOAD_ID }.Contains(jj.LOAD_ID));
                serials.ForEach(x =>
                {
                    PPResult structResult = this.AllotLoadStock(x);
                    if (structResult.MSGCODE != "OK")
                    {
                        _repo.RollbackTransaction();
                        result = new PPResult { MSGCODE = "Error", CONTENT = "装车失败,做库存的时候报错" };
                        return;
                    }
                });
                // The lambda inside ForEach cannot return from DoLoadCancel, so a failed stock
                // step is passed out through result.
                if (result.MSGCODE == "Error")
                {
                    return result;
                }

                // Each shipping order's stock is moved from status C_ZC to N_YF using the current
                // user, site and owner.
                foreach (var dd in details)
                {
                    // 库存转移
                    SCM.MOB7.Service.Common.Utils.StockMovements(dd.SHIPPING_ID, "C_ZC", "N_YF", _user.USER_ID, _user.LOGIN_NAME, _site, _owner);
                }
                // 取消车辆信息
                this.CancelSendCar(this._loadOrder.CAR_ID);
                // 取消封签信息
                this.CancelSeal(this._loadOrder.LOAD_ID);
                // Tasks, dock assignment and per-line dock operations are reversed last, after the
                // stock and status changes.
                this.AllotTask(detailLineIds);
                this.ChangeDock();
                foreach (var id in lineIds)
                {
                    DockUtility.CancelDockOperationAtOutBound(id);
                }
                result = new PPResult { MSGCODE = "OK", CONTENT = "取消装车成功" };
            }
            catch (Exception ex)
            {
                // Any exception rolls back the whole cancellation, and its message is returned as
                // the error content.
                _repo.RollbackTransaction();
                return new PPResult { MSGCODE = "Error", CONTENT = ex.Message };
            }

            // The event log is written before the commit. A failure while logging is only written
            // to NLog and does not stop the commit.
            try
            {
                var messageDto = new LoadOrderEditDTO()
                {
                    LOAD_ID = loadId
                };
                this.Do(taskUnity =>
                {
                    MessageTool.SaveEventLog("WMS", C.R("取消装车"), JsonConvert.JsonSerializer(messageDto),
                        _user, userssid, null, null, _loadOrder.LOAD_ID, _loadOrder.LOAD_ID, this.whModel);
                });
            }
            catch (Exception ex)
            {
                LogHelperNLog.Error("装车取消保存日志失败：" + ex.Message);
            }
            // The commit happens after the cancellation and the logging attempt. Until this line,
            // none of the cancellation changes are committed.
            _repo.CommitTransaction();
            return result;
        }


        #endregion
        /// <summary>
        /// Sets a load order to Finish status and stamps who edited it and when. The local variable
        /// is named seal but holds the load_order row.
        /// </summary>
        public PPResult UpdateLoadStatus(string loadId, string userId)
        {
            var seal = _repo.GetEntity<load_order>(x => x.LOAD_ID == loadId);
            if (seal == null) { return new PPResult { MSGCODE = "Error", CONTENT = C.R("Common_000000") }; }
            // STATUS is stored as a string, so the enum value is converted to text, in the same
            // form the other methods parse back with int.Parse.
            seal.STATUS = ((int)LoadOrderStatus.Finish).ToString();
            seal.ED_WHO = userId;
            seal.ED_WHEN = DateTime.Now;
            _repo.Update(seal);
            return new PPResult() { MSGCODE = "OK" };
        }

        #region 发运拣货单相关

        /// <summary>
        /// 获取未拣货的发运拣货单
        /// </summary>
        public PPResult<List<SimpleShippingOrder>> GetNotPick(List<string> loadId)
        {
            // Returns the shipping orders of the loads' waves whose status is in the 40 to 95
            // range, and only while every load is still in Open status or lower.
            var loadModel = _repo.GetList<load_order>(s => loadId.Contains(s.LOAD_ID));
            // If none of the given load ids exist, the result is an empty list with "OK" rather
            // than an error.
            if (loadModel.Count == 0)
            {
                return new PPResult<List<SimpleShippingOrder>>() { CONTENT = new List<SimpleShippingOrder>(), MSGCODE = "OK" };
            }
            else
            {
                // A single load past Open status is enough to reject the whole request with
                // Outbound_000056.
                if (loadModel.Any(s => int.Parse(s.STATUS) > (int)LoadOrderStatus.Open)) { return new PPResult<List<SimpleShippingOrder>>() { CONTENT = new List<SimpleShippingOrder>(), MSGCODE = "Error", ERROR_MSG = C.R("Outbound_000056") }; }
            }
            // Single quotes in the wave ids are doubled, then the ids are joined with "','" so
            // that they fit inside the ('{0}') list. For example, waves W1 and W2 become
            // 'W1','W2'. A null WAVE_ID is joined as an empty string.
            string waveIds = string.Join("','", loadModel.Select(s => s.WAVE_ID?.Replace("'", "''")).ToList());
            // The status range is compared as text, so it works as expected only for status codes
            // of the same width. The code table joins supply readable status names.
            var res = _repo.ExecuteDataTable(@"select so.SHIPPING_ORDER_ID,s.SITE_NAME as sites,
                                                                    so.CUSTOMER_ID,cu.CUSTOMER_NAME,
                                                                    so.WAVE_ID,w.WAVE_SETUP_DESCR,
                                                                    so.STATUS,c.code_cname as ORDER_STATUS_NAME,
                                                                    so.ROUTE_ID,route.DESCR as ROUTE_NAME,
                                                                    so.CARIER_ID, carrier.CARRIER_CODE, carrier.CARRIER_NAME
                                                                    from shipping_order so
                                                                    left join wave_setup w on so.WAVE_ID = w.WAVE_SETUP_CODE
                                                                    left join sites s on so.SITE_ID = s.SITE_ID
                                                                    left join [owner] o on so.OWNER_ID = o.OWNER_ID
                                                                    left join customer cu on so.CUSTOMER_ID = cu.CUSTOMER_ID
                                                                    left join route route ON so.ROUTE_ID = route.ROUTE_ID
                                                                    left join carrier carrier ON so.CARIER_ID = carrier.CARIER_ID
                                                                    left join code c on c.code_type='SHIPPING_ORDER_STATUS' and so.STATUS =  c.code_value
                                                                    where so.WAVE_ID in ('{0}') and (so.status>='40' and so.status<='95') ", waveIds);
            return new PPResult<List<SimpleShippingOrder>>() { CONTENT = res.ToListModel<SimpleShippingOrder>(), MSGCODE = "OK" };
        }


        /// <summary>
        /// 获取有理货 已经配货的发运拣货单
        /// </summary>
        public PPResult<List<SimpleShippingOrder>> GetTrally(List<string> loadId)
        {
            // Same load checks as GetNotPick: no loads found gives an empty "OK" result, and any
            // load past Open status gives an error.
            var loadModel = _repo.GetList<load_order>(s => loadId.Contains(s.LOAD_ID));
            if (loadModel.Count == 0)
            {
                return new PPResult<List<SimpleShippingOrder>>() { CONTENT = new List<SimpleShippingOrder>(), MSGCODE = "OK" };
            }
            else
            {
                if (loadModel.Any(s => int.Parse(s.STATUS) > (int)LoadOrderStatus.Open)) { return new PPResult<List<SimpleShippingOrder>>() { CONTENT = new List<SimpleShippingOrder>(), MSGCODE = "Error", ERROR_MSG = C.R("Outbound_000056") }; }
            }
            // Wave ids are escaped and joined the same way as in GetNotPick for the IN list below.
            string waveIds = string.Join("','", loadModel.Select(s => s.WAVE_ID?.Replace("'", "''")).ToList());
            // Pick detail rows and their SC status names are added to the query, and only shipping
            // orders with status 95 or higher are kept.
            var res = _repo.ExecuteDataTable(@"select so.SHIPPING_ORDER_ID,s.SITE_NAME as sites,
                                                                    so.CUSTOMER_ID,cu.CUSTOMER_NAME,
                                                                    so.WAVE_ID,w.WAVE_SETUP_DESCR,
                                                                    so.STATUS,c.code_cname as ORDER_STATUS_NAME,
                                                                    sd.ORDER_STATUS_SC,c1.code_cname as ORDER_DETAIL_STATUS_NAME,
                                                                    so.ROUTE_ID,route.DESCR as ROUTE_NAME,
                                                                    so.CARIER_ID, carrier.CARRIER_CODE, carrier.CARRIER_NAME
                                                                    from shipping_order so
                                                                    left join shipping_pick_detail sd on sd.SHIPPING_ORDER_ID=so.SHIPPING_ORDER_ID
                                                                    left join wave_setup w on so.WAVE_ID = w.WAVE_SETUP_CODE
                                                                    left join sites s on so.SITE_ID = s.SITE_ID
                                                                    left join [owner] o on so.OWNER_ID = o.OWNER_ID
                                                                    left join customer cu on so.CUSTOMER_ID = cu.CUSTOMER_ID
                                                                    left join route route ON so.ROUTE_ID = route.ROUTE_ID
                                                                    left join carrier carrier ON so.CARIER_ID = carrier.CARIER_ID
                                                                    left join code c on c.code_type='SHIPPING_ORDER_STATUS' and so.STATUS =  c.code_value
                                                                    left join code c1 on c1.code_type='SHIPPING_PICK_DETAIL_STATUS_SC' and sd.ORDER_STATUS_SC =  c1.code_value
                                where so.WAVE_ID in ('{0}') and (so.status>='95') and 
(so.SHIPPING_ORDER_ID,sd.ORDER_STATUS_SC) in 
(select top 1 so.SHIPPING_ORDER_ID,sd.ORDER_STATUS_SC
                                                                    from shipping_order so
left join shipping_pick_detail sd on sd.SHIPPING_ORDER_ID=so.SHIPPING_ORDER_ID) ", waveIds);
            return new PPResult<List<SimpleShippingOrder>>() { CONTENT = res.ToListModel<SimpleShippingOrder>(), MSGCODE = "OK" };
        }

        #endregion

        #region 取消装车

        public PPResult DoCancel(string loadId, List<decimal> lineIds, List<string> shippingOrderIds, string userssid)
        {
            // Removes only the chosen lines of a load. The header is deleted only when no detail
            // rows remain afterwards.
            var load = _repo.GetEntity<load_order>(s => s.LOAD_ID == loadId);
            if (load == null)
            {
                return new PPResult() { MSGCODE = "E", CONTENT = C.R("Outbound_000058") };
            }

            // The load id and shipping order ids have their single quotes doubled before they are
            // placed inside SQL string literals. The line ids are decimals and are joined
            // directly.
            string safeLoadId = loadId?.Replace("'", "''");
            // The order of the statements below matters. The container and container-status
            // deletes find their rows through load_order_detail, so those rows must still exist
            // and are deleted last.
            string safeOrderIds = string.Join("','", shippingOrderIds.Select(x => x?.Replace("'", "''")));

            // 取消发运单的锁定  update shipping_order set LOCK_STATUS='N'  where SHIPPING_ORDER_ID in (装车单下的发运单)
            _repo.ExecuteNonQuery($"update shipping_order set LOCK_STATUS='N' where SHIPPING_ORDER_ID in ('{safeOrderIds}')");
            //删除集合单
            _repo.ExecuteNonQuery($"delete from shipping_container where SHIPPING_CONTAINER_ID in (select SHIPPING_CONTAINER_ID from load_order_detail where LOAD_ID='{safeLoadId}' and LINE_ID in ('{string.Join("','", lineIds)}')) ");
            //删除集合单状态表
            _repo.ExecuteNonQuery($"delete from shipping_container_status where SHIPPING_CONTAINER_ID in (select SHIPPING_CONTAINER_ID from load_order_detail where LOAD_ID='{safeLoadId}' and LINE_ID in ('{string.Join("','", lineIds)}'))");
            //删除装车单
            _repo.ExecuteNonQuery($"delete from load_order_detail where LOAD_ID='{safeLoadId}' and LINE_ID in ('{string.Join("','", lineIds)}')");
            // 判断是否删除空的装车单
            var checkDetails = _repo.GetList<load_order_detail>(s => s.LOAD_ID == loadId);
            // The remaining details are counted after the delete. If none are left, the load
            // header is removed as well.
            if (checkDetails.Count() == 0)
            {
                _repo.Delete(load);
            }

            // Writing the event log is best effort. A failure is only logged with NLog, and the
            // cancel still returns "OK".
            try
            {
                var messageDto = new LoadOrderEditDTO()
                {
                    LOAD_ID = loadId
                };
                this.Do(taskUnity =>
                {
                    MessageTool.SaveEventLog("WMS", C.R("取消装车"), JsonConvert.JsonSerializer(messageDto),
                        _user, userssid, null, null, load.LOAD_ID, load.LOAD_ID, this.whModel);
                });
            }
            catch (Exception ex)
            {
                LogHelperNLog.Error("装车取消保存日志失败：" + ex.Message);
            }
            return new PPResult() { MSGCODE = "OK" };
        }
        #endregion


        #region 扫描发运单集合发货
        public PPResult ScanDelivery(string loadId, string actualqty, string loadtowerno, List<string> loadlicense, string ID, string userssid)
        {
            // This first transaction only wraps the read that decides whether the load is in the
            // reject path.
            _repo.BeginTransaction();
            // Only the first detail row GetEntity returns is checked. Its STATUS of "45" sends the
            // whole load to SaveRejectOut.
            var loadDetailOne = _repo.GetEntity<load_order_detail>(s => s.LOAD_ID == loadId);
            //驳回
            if (loadDetailOne.STATUS == "45")
            {
                _repo.CommitTransaction();
                return SaveRejectOut(loadId, actualqty, loadtowerno, loadlicense, ID, userssid);
            }

            PPResult result = new PPResult();
            try
            {
                // The main delivery transaction starts here. Each early return calls
                // CloseTransaction before it leaves.
                _repo.BeginTransaction();

                this._loadOrder = _repo.GetEntity<load_order>(s => s.LOAD_ID == loadId);
                // Scan delivery needs the load to be exactly in Open status.
                if (int.Parse(this._loadOrder.STATUS) != (int)LoadOrderStatus.Open)
                {
                    this.CloseTransaction();
                    return new PPResult { MSGCODE = "Error", CONTENT = C.R("Outbound_000045") };
                }

                // A load with no detail lines cannot be shipped. IsLoaded then checks whether
                // these lines were already loaded.
                List<decimal> lineIds = _repo.GetList<load_order_detail>(hh => hh.LOAD_ID == loadId).Select(s => s.LINE_ID).ToList();
                if (lineIds.Count() == 0)
                {
                    this.CloseTransaction();
                    return new PPResult { MSGCODE = "Error", CONTENT = C.R("Outbound_000059") };
                }

                // 判断装车单是否重复装车
                if (this.IsLoaded(lineIds))
                {
                    this.CloseTransaction();
                    return new PPResult { MSGCODE = "Error", CONTENT = C.R("Outbound_000060") };
                }

                // orderStatus is the Send load status. It is used both as the pick-detail SC
                // status that must be reached and as the target status for the order updates.
                int orderStatus = (int)SCM.WMS7.DTO.Enum.LoadOrderStatus.Send;
                string shipStatus = ((int)ORDER_STATUS_SC.DELIVERY).ToString(); //发货状态40
                var order = _repo.GetEntity<load_order>(s => s.LOAD_ID == loadId);
                // An AUDIT_STATUS of "N" blocks scan delivery with Outbound_000061.
                if (order.AUDIT_STATUS == "N")
                {
                    this.CloseTransaction();
                    return new PPResult { MSGCODE = "Error", CONTENT = C.R("Outbound_000061") };
                }

                // Seal print information is saved before the remaining checks. Those checks end
                // the transaction with CloseTransaction if they fail.
                this.SaveSealInfo(loadId, ID, this._loadOrder.DOCK_ID, this.GetLoadSealStatus()); //保存序列号打印信息

                // 获取装车单行信息 decimal
                var details = _repo.GetList<load_order_detail>(s => s.LOAD_ID == this._loadOrder.LOAD_ID);
                //强制发运
                details.ForEach(s => s.IS_FORCE_OUT = "Y");

                // The shipping order ids come from every detail on the load. Any locked shipping
                // order blocks the delivery.
                List<string> shippingOrderIds = details.Select(s => s.SHIPPING_ID).ToList();
                List<shipping_order> orders = _repo.GetList<shipping_order>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID));
                if (orders.Any(s => s.LOCK_STATUS == "Y"))
                {
                    this.CloseTransaction();
                    return new PPResult { MSGCODE = "Error", CONTENT = C.R("Outbound_000063") };
                }

                //强制发运 需要判断所有拣货单状态是否到达拣货出库工位 No.329
                string outbound_workstation_mo_id = MoModule.GetMoModuleCH("outbound_workstation");
                // The predicate selects pick details of these shipping orders that are at the
                // outbound workstation, using the module id looked up for "outbound_workstation".
                var predicPickDetail = PredicateBuilder.New<shipping_pick_detail>();
                predicPickDetail = predicPickDetail.And(w => w.STATUS == outbound_workstation_mo_id);
                predicPickDetail = predicPickDetail.And(w => shippingOrderIds.Contains(w.SHIPPING_ORDER_ID));
                var pickDetail = _repo.GetList<shipping_pick_detail>(predicPickDetail);
                // Every such pick detail must already have ORDER_STATUS_SC equal to Send. Even one
                // that does not stops the delivery with Outbound_000064.
                if (pickDetail.Any(n => n.ORDER_STATUS_SC != orderStatus))
                {
                    this.CloseTransaction();
                    return new PPResult { MSGCODE = "Error", CONTENT = C.R("Outbound_000064") };
                }

                try
                {
                    // Transfer runs first, and the details are read again afterwards so that the
                    // status updates below work on the rows as they are after the transfer.
                    this.Transfer();

                    details = _repo.GetList<load_order_detail>(s => s.LOAD_ID == this._loadOrder.LOAD_ID);
                    // Only details with a container id take part in the container and
                    // container-status updates.
                    List<string> containerIds = (from t in details where !string.IsNullOrEmpty(t.SHIPPING_CONTAINER_ID)
                                                 select t.SHIPPING_CONTAINER_ID).ToList();
                    // 更改 装车状态（装车单 拣货单  拣货明细、集货单 包含拆板单(shipping_order null) 、集货单状态、）
                    if (shipStatus == ((int)ORDER_STATUS_SC.DELIVERY).ToString())
                    {
                        // The header's actual quantity is the sum of ACTUAL_QTY over all detail
                        // rows.
                        this._loadOrder.ACTUAL_QTY = details.Sum(n => n.ACTUAL_QTY);

                        // The tower number and license files change only when values are supplied.
                        // The license file names are joined with commas.
                        if (!string.IsNullOrEmpty(loadtowerno))
                            this._loadOrder.LOAD_TOWER_NO = loadtowerno;
                        if (loadlicense.Count > 0)
                            this._loadOrder.LOAD_LICENSE_FILES = string.Join(",", loadlicense.Select(n => n));

                        // 装车单头表
                        this.SaveOrder(SCM.WMS7.DTO.Enum.LoadOrderStatus.Send);
                        // 装车单详情表
                        this.SaveDetail(SCM.WMS7.DTO.Enum.LoadOrderStatus.Send, details);
                        // 拣货单
                        this.SaveShippingOrder(shippingOrderIds, orderStatus, SCM.WMS7.DTO.Enum.LoadOrderStatus.Send);
                        // 拣货单明细
                        this.SaveShippingPickDetail(shippingOrderIds, loadId, orderStatus, SCM.WMS7.DTO.Enum.LoadOrderStatus.Send);
                        // 集货单
                        this.SaveShippingRealContainer(containerIds, orderStatus, SCM.WMS7.DTO.Enum.LoadOrderStatus.Send);
                        // 集货单状态 也是要变化的
                        // 集货单状态 需要发送新增一条数据 之前的装车 只是单向修改了 集货单的数量
                        // 这里需要推送装车的状态
                        this.SaveShippingRealContainerStatus(containerIds, SCM.WMS7.DTO.Enum.LoadOrderStatus.Send);

                        // 2、 执行生成任务
                        // 3、 回到空库位
                        _repo.CommitTransaction();
                        // Task allocation, dock change, AcceptOut and dock log removal run after
                        // the commit, so a failure in them does not undo the saved statuses.
                        this.AllotTask(lineIds);
                        this.ChangeDock();
                        this.AcceptOut();
                        foreach (var id in lineIds)
                        {
                            DockUtility.RemoveDockOperateLogByHeadId(id, DockTool.LocTypeOut);
                        }
                    }


                }
                catch (Exception ex)
                {
                    // An error inside the delivery block closes the transaction and returns the
                    // exception message.
                    this.CloseTransaction();
                    return new PPResult { MSGCODE = "Error", CONTENT = ex.Message };
                }

                // 计算状态与满塑状态
                LoadStatusHelper.NoticOverLoad(loadId);
                // The overload status is computed before the outer commit below.
                result = new PPResult { MSGCODE = "OK", CONTENT = "" };
            }
            catch (Exception ex)
            {
                // Errors from the validation phase roll back the transaction and return the
                // exception message.
                _repo.RollbackTransaction();
                return new PPResult { MSGCODE = "Error", CONTENT = ex.Message };
            }

            // The final commit is reached only on the success path.
            _repo.CommitTransaction();
            return result;
        }

        #endregion



        #region 点击发运复核

        /// <summary>
        /// 点击发运
        /// </summary>
        public PPResult ClickDelivery(string loadId, decimal actualQty, string userssid)
        {
            // Like ScanDelivery, a first detail with STATUS "45" is sent to the reject handler,
            // here JustReject.
            _repo.BeginTransaction();
            var loadDetailOne = _repo.GetEntity<load_order_detail>(s => s.LOAD_ID == loadId);
            //驳回
            if (loadDetailOne.STATUS == "45")
            {
                _repo.CommitTransaction();
                return JustReject(loadId, userssid);
            }

            // The short transaction is committed, so the checks and the rf_task creation below run
            // outside any transaction.
            _repo.CommitTransaction();
            // A load without detail rows returns "E" with Outbound_000057.
            var loadDetail = _repo.GetEntity<load_order_detail>(s => s.LOAD_ID == loadId);
            if (loadDetail == null) return new PPResult() { MSGCODE = "E", CONTENT = C.R("Outbound_000057") };

            // Click delivery also needs the load to be exactly in Open status.
            this._loadOrder = _repo.GetEntity<load_order>(s => s.LOAD_ID == loadId);
            //未开始装车
            if (int.Parse(this._loadOrder.STATUS) != (int)LoadOrderStatus.Open)
            {
                return new PPResult { MSGCODE = "E", CONTENT = C.R("Outbound_000065") };
            }

            int orderStatus = (int)SCM.WMS7.DTO.Enum.LoadOrderStatus.Send;
            string shipStatus = ((int)ORDER_STATUS_SC.DELIVERY).ToString(); //发货状态40
            var order = _repo.GetEntity<load_order>(s => s.LOAD_ID == loadId);
            // Here an AUDIT_STATUS of "D" is what blocks delivery with Outbound_000061.
            if (order.AUDIT_STATUS == "D")
            {
                return new PPResult { MSGCODE = "E", CONTENT = C.R("Outbound_000061") };
            }

            // 获取装车单明细
            List<load_order_detail> details = _repo.GetList<load_order_detail>(s => s.LOAD_ID == this._loadOrder.LOAD_ID);
            // In the reject case only details with STATUS "45" are processed. Otherwise every
            // detail on the load is processed.
            if (loadDetail.STATUS == "45")
            {
                details = _repo.GetList<load_order_detail>(s => s.LOAD_ID == this._loadOrder.LOAD_ID && s.STATUS == "45");
            }

            //强制发运
            details.ForEach(s => s.IS_FORCE_OUT = "Y");

            // The shipping order ids and line ids come from the chosen details. They drive the
            // lock check, the dock operations and the status updates.
            List<string> shippingOrderIds = details.Select(s => s.SHIPPING_ID).ToList();
            List<decimal> lineIds = details.Select(s => s.LINE_ID).ToList();
            List<shipping_order> orders = _repo.GetList<shipping_order>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID));
            if (orders.Any(s => s.LOCK_STATUS == "Y"))
            {
                return new PPResult { MSGCODE = "E", CONTENT = C.R("Outbound_000063") };
            }

            //强制发运 需要判断所有拣货单状态是否到达拣货出库工位 No.329
            PPResult result = new PPResult();
            // The outbound-workstation pick details are queried here the same way as in
            // ScanDelivery.
            string outbound_workstation_mo_id = MoModule.GetMoModuleCH("outbound_workstation");
            var predicPickDetail = PredicateBuilder.New<shipping_pick_detail>();
            predicPickDetail = predicPickDetail.And(w => w.STATUS == outbound_workstation_mo_id);
            predicPickDetail = predicPickDetail.And(w => shippingOrderIds.Contains(w.SHIPPING_ORDER_ID));
            var pickDetail = _repo.GetList<shipping_pick_detail>(predicPickDetail);

            // A delivery quantity of zero or less is rejected before any rf_task or dock operation
            // is created.
            if (actualQty <= 0)
            {
                return new PPResult() { MSGCODE = "E", CONTENT = C.R("Outbound_000067") };
            }
            //查询最大的任务号
            var rftask = _repo.GetList<rf_task>(s => s.RF_TASK_ID.Contains("rftask"));
            // The next task id is the highest existing "rftask" id plus one, padded to eight
            // digits. With no such tasks, it starts at rftask00000000.
            string rf_task_id;
            if (rftask != null && rftask.Count == 0)
            {
                rf_task_id = "rftask00000000";
            }
            else
            {
                // String Max works here because the ids have a fixed width. For example, the
                // highest id rftask00000012 gives Substring(7) "0000012", which becomes 12 + 1 =
                // 13 and then rftask00000013.
                string rfId = rftask.Max(y => y.RF_TASK_ID);
                string rfNumber = rfId.Substring(7);
                //编号传入1到为null时会报错,所以判断.
                if (string.IsNullOrEmpty(rfNumber) || ("0").Equals(rfNumber))
                {
                    rf_task_id = "rftask00000000";
                }
                else
                {
                    // PadLeft keeps the number eight digits wide, so later Max comparisons between
                    // ids stay in order.
                    rf_task_id = "rftask" + (Convert.ToInt32(rfNumber) + 1).ToString().PadLeft(8, '0');
                }
            }
            // The task records the delivered quantity as text in CONTAINER and starts as not
            // finished with type 装车.
            var rf_task = new rf_task
            {
                RF_TASK_ID = rf_task_id,
                CONTAINER = actualQty.ToString(),
                LOAD_ID = loadId,
                IS_OVER = "没完成",
                TYPE = "装车"
            };
            // The rf_task and the per-line dock operations are created before the status
            // transaction starts, so an error later on does not undo them.
            _repo.Create(rf_task);

            foreach (var id in lineIds)
            {
                DockUtility.CreateDockOperationAtOutBound(id);
            }

            // 执行保存
            try
            {
                var taskModel = new rf_task();
                List<string> containerIds = (from t in details
                                             where !string.IsNullOrEmpty(t.SHIPPING_CONTAINER_ID)
                                             select t.SHIPPING_CONTAINER_ID).ToList();

                // 更改 装车状态（装车单 拣货单  拣货明细、集货单 包含拆板单(shipping_order null) 、集货单状态、）
                if (shipStatus == ((int)ORDER_STATUS_SC.DELIVERY).ToString())
                {
                    // The header quantity is the sum of ACTUAL_QTY over the chosen details.
                    this._loadOrder.ACTUAL_QTY = details.Sum(n => n.ACTUAL_QTY);

                    // Stock allocation, the status saves and the serial updates happen inside this
                    // transaction.
                    _repo.BeginTransaction();
                    var detailses = _repo.GetList<load_order_detail>(s => s.LOAD_ID == this._loadOrder.LOAD_ID);
                    hasdone = true;
                    // Stock is either allocated for the whole load through LoadStockBalance when
                    // that option is on, or one detail row at a time with AllotLoadStock.
                    if (LoadStockBalance.CheckIfUseAllotLoad())
                    {
                        LoadStockBalance lo = new LoadStockBalance(this._loadOrder.LOAD_ID);
                        lo.LoadNStockAllot();
                    }

                    else
                    {
                        for (int i = 0; i < detailses.Count; i++)
                        {
                            load_order_detail item = detailses[i];
                            PPResult structResult = this.AllotLoadStock(item);

                            // The first detail whose allocation fails ends the method with
                            // Outbound_000068.
                            if (structResult.MSGCODE != "OK")
                            {
                                return new PPResult { MSGCODE = "E", CONTENT = C.R("Outbound_000068") };
                            }
                        }
                    }

                    if (taskModel == null || taskModel.STATUS == "2")
                    {
                        // The load id has its single quotes doubled before it is placed into the
                        // two serial update statements below.
                        string safeLoadId = loadId?.Replace("'", "''");
                        // 装车单头表
                        this.SaveOrder(SCM.WMS7.DTO.Enum.LoadOrderStatus.Send);
                        // 装车单详情表
                        this.SaveDetail(SCM.WMS7.DTO.Enum.LoadOrderStatus.Send, detailses);
                        // 拣货单
                        this.SaveShippingOrder(shippingOrderIds, orderStatus, SCM.WMS7.DTO.Enum.LoadOrderStatus.Send);
                        // 拣货单明细
                        this.SaveShippingPickDetail(shippingOrderIds, loadId, orderStatus, SCM.WMS7.DTO.Enum.LoadOrderStatus.Send);
                        // 集货单
                        this.SaveShippingRealContainer(containerIds, orderStatus, SCM.WMS7.DTO.Enum.LoadOrderStatus.Send);
                        // 集货单状态 也是要变化的
                        // 集货单状态 需要发送新增一条数据 之前的装车 只是单向修改了 集货单的数量
                        // 这里需要推送装车的状态
                        this.SaveShippingRealContainerStatus(containerIds, SCM.WMS7.DTO.Enum.LoadOrderStatus.Send);
                        // Shipping and load serials whose pack belongs to a container of this load
                        // with CONTAINER_STATUS 90 are stamped with the load id.
                        _repo.ExecuteNonQuery($"update shipping_serial w set w.LOAD_ID='{safeLoadId}' where w.pack_id in (select shipping_pack_id from shipping_real_container where LOAD_ID = '{safeLoadId}' and CONTAINER_STATUS = 90)");
                        _repo.ExecuteNonQuery($"update load_serial w set w.LOAD_ID='{safeLoadId}' where w.load_PACK_CODE in (select shipping_pack_id from shipping_real_container where LOAD_ID = '{safeLoadId}' and CONTAINER_STATUS = 90)");
                    }
                    else
                    {
                        return new PPResult { MSGCODE = "E", CONTENT = C.R("Outbound_000068") };
                    }

                    // Committing here finishes the status changes. The overload status is then
                    // computed outside the transaction.
                    _repo.CommitTransaction();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are returned as "E" with their message. No rollback is called here.
                return new PPResult { MSGCODE = "E", CONTENT = ex.Message };
            }

            // 计算状态与满塑状态
            LoadStatusHelper.NoticOverLoad(loadId);

            // Success is reported with MSGCODE "S", not "OK".
            return new PPResult() { MSGCODE = "S", CONTENT = C.R("Outbound_000087") };
        }


        /// <summary>
        /// 保存集合发运信息
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="Qty"></param>
        /// <param name="loadtowerno"></param>
        /// <param name="loadlicense"></param>
        /// <param name="ID"></param>
        public PPResult SaveOver(string loadId, decimal Qty, string loadtowerno, List<string> loadlicense, string ID)
        {
            // The load must have at least one detail row and must be in Open status. Both failures
            // return Outbound_000045.
            var loadDetail = _repo.GetEntity<load_order_detail>(s => s.LOAD_ID == loadId);
            if (loadDetail == null) return new PPResult() { MSGCODE = "E", CONTENT = C.R("Outbound_000045") };

            this._loadOrder = _repo.GetEntity<load_order>(s => s.LOAD_ID == loadId);
            if (int.Parse(this._loadOrder.STATUS) != (int)LoadOrderStatus.Open)
            {
                return new PPResult() { MSGCODE = "E", CONTENT = C.R("Outbound_000045") };
            }

            // The tower number and license files are updated only when values are supplied. The
            // license file names are joined with commas.
            if (!string.IsNullOrEmpty(loadtowerno))
                this._loadOrder.LOAD_TOWER_NO = loadtowerno;
            if (loadlicense.Count > 0)
                this._loadOrder.LOAD_LICENSE_FILES = string.Join(",", loadlicense.Select(n => n));

            // The actual quantity is taken from the caller here, not summed from the details.
            this._loadOrder.ACTUAL_QTY = Qty;
            // The seal info is saved with the load's current STATUS. SaveOrder then moves the
            // header to Send.
            this.SaveSealInfo(loadId, ID, this._loadOrder.DOCK_ID, this._loadOrder.STATUS);
            this.SaveOrder(SCM.WMS7.DTO.Enum.LoadOrderStatus.Send);
            // The header is read again after saving, so the comparison uses the stored planned
            // QTY.
            var loadorder = _repo.GetEntity<load_order>(s => s.LOAD_ID == loadId);
            // The details are moved to Send only when the entered quantity equals the planned
            // quantity. For example, with QTY 20, entering 20 updates the details, while entering
            // 15 updates only the header.
            if (Qty == loadorder.QTY)
            {
                this.SaveDetail(SCM.WMS7.DTO.Enum.LoadOrderStatus.Send, null);
            }

            return new PPResult() { MSGCODE = "S", CONTENT = C.R("Outbound_000069") };
        }
        /// <summary>
        /// 保存信息
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="qty"></param>
        /// <param name="id"></param>
        public PPResult SaveSaveInfo(string loadId, decimal qty, string id)
        {
            // The limit is the TOTAL_QTY of the first detail row GetEntity returns for the load.
            var total = _repo.GetEntity<load_order_detail>(s => s.LOAD_ID == loadId).TOTAL_QTY;
            // A quantity larger than that total is rejected. For example, with a total of 10,
            // entering 12 returns Outbound_000070.
            if (qty > total)
            {
                return new PPResult() { MSGCODE = "E", CONTENT = C.R("Outbound_000070") };
            }
            // Unlike SaveOver, the load status is not checked here before the actual quantity is
            // set.
            this._loadOrder = _repo.GetEntity<load_order>(s => s.LOAD_ID == loadId);
            this._loadOrder.ACTUAL_QTY = qty;
            // The seal info is saved with the current STATUS, and then the header is moved to
            // Send.
            this.SaveSealInfo(loadId, id, this._loadOrder.DOCK_ID, this._loadOrder.STATUS);
            this.SaveOrder(SCM.WMS7.DTO.Enum.LoadOrderStatus.Send);
            // As in SaveOver, the details are moved to Send only when the quantity equals the
            // stored planned QTY.
            var loadorder = _repo.GetEntity<load_order>(s => s.LOAD_ID == loadId);
            if (qty == loadorder.QTY)
            {
                this.SaveDetail(SCM.WMS7.DTO.Enum.LoadOrderStatus.Send, null);
            }
            return new PPResult() { MSGCODE = "S", CONTENT = C.R("Outbound_000069") };
        }

        #endregion

    }
}
