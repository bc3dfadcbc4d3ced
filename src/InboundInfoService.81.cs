/*
 * Saves and deletes the detail rows of an inbound receipt: equipment lines, serial-number lines
 * and appointment lines. Each save method resolves its repositories from the supplied work context
 * and loads the receipt header if none was passed. It then loads the receipt's stored detail rows
 * and, for each incoming DTO, either maps it onto a new entity to insert or overwrites a matching
 * stored row that is still in New status. Items whose stored row is no longer New are not saved;
 * they go into the returned list, each paired with a localized message. Only SaveAppointmentDetail
 * commits, and only when it was given no UnitOfWorkWrap; the other methods leave committing to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.EntityDTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
using Quantum.Applications.Models;
using SCM.WMS7.Service.Log;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.UserSession;
using Microsoft.AspNetCore.Http;
using Quantum;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using W7FormView.LoadData;
using SCM.Contract.TMS7.Models.Model;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.ConvertValue;
using SCM.Contract.WMS7.IService.WW;
using SCM.Contract.Configration.Models.Model;
using SCM.Contract.Configration.IService;
using Quantum.FrameWorkCore.CommonModels;
using SCM.Contract.Common;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 保存ASN表身
        /// </summary>
        /// <param name="receiptmodel"></param>
        /// <returns></returns>
        public List<object> SaveEquipmentDetail(string operation, List<object> objectList, receipt receiptmodel, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork)
        {
            var _receiptCrud = unity.Resolve<CrudRepository<receipt>>();
            var _receiptEquipmentDetailCrud = unity.Resolve<CrudRepository<receipt_equipment_detail>>();
            var _receiptEquipmentStatusCrud = unity.Resolve<CrudRepository<receipt_equipment_status>>();
            var _convertint = new ConvertCustStatusCode();
            var _ch = CacheManager.GetCache();
            var warehouseInfo = CommonHelper.GetWarehouseFromSession();
            var y = UserContext.GetLoginUser();
            List<object> ret = new List<object>();
            // Without a header the receipt id comes from the first item, so objectList must then
            // be non-empty and its first element a ReceiptEquipmentDetailEditDTO; otherwise the
            // `as` cast yields null and reading RECEIPT_ID throws.
            string receiptid = receiptmodel == null ? (objectList[0] as ReceiptEquipmentDetailEditDTO).RECEIPT_ID : receiptmodel.RECEIPT_ID;
            decimal maxLINE = 0;
            if (receiptmodel == null)
            {
                receiptmodel = _receiptCrud.GetByID(receiptid);
            }
            var currentEQList = _receiptEquipmentDetailCrud.GetByQuery(x => x.RECEIPT_ID == receiptid, true);
            maxLINE = (currentEQList == null || currentEQList.Count == 0) ? 0 : currentEQList.FirstOrDefault(x => x.LINE_ID == currentEQList.Max(xx => xx.LINE_ID)).LINE_ID;

            List<receipt_equipment_detail> ADDEQlist = new List<receipt_equipment_detail>();
            // The foreach casts every element to ReceiptEquipmentDetailEditDTO, so an element of
            // any other type throws InvalidCastException.
            foreach (ReceiptEquipmentDetailEditDTO item in objectList)
            {
                // Every item is stamped with the receipt's warehouse and New status before
                // mapping, so inserted and updated lines are both saved as New.
                item.WH_ID = receiptmodel.WH_ID;
                item.EQIPMENT_STATUS = ReceiptStatus.New.ToString();
                // Matching looks only at rows loaded before the loop, so two incoming items with
                // the same EQUIPMENT_NO that is not yet stored both become new lines.
                var currentEQ = currentEQList.FirstOrDefault(f => f.EQUIPMENT_NO == item.EQUIPMENT_NO);
                if (currentEQ == null)
                {
                    // The counter advances for every new item even when the item brings its own
                    // LINE_ID; with a stored maximum of 5, an item with LINE_ID 0 gets 6, and a
                    // following item with LINE_ID 9 keeps 9 while the counter moves to 7.
                    maxLINE = maxLINE + 1;
                    item.LINE_ID = item.LINE_ID == 0 ? maxLINE : item.LINE_ID;
                    currentEQ = new receipt_equipment_detail();
                    WmsAutoMapper.Mapper.Map(item, currentEQ);

                    AutoFillModelData(currentEQ);
                    //处理返回null 保存到数据库为空字符串或0的数据
                    currentEQ.ConvertNULL(true);

                    ADDEQlist.Add(currentEQ);
                }
                else
                {
                    // A stored line can be overwritten only while its status is still New;
                    // otherwise the item and message 000083 go into ret and the item is skipped.
                    if (Convert.ToString(currentEQ.EQIPMENT_STATUS) != ReceiptStatus.New.ToString())
                    {
                        ret.Add(new List<object> { item, Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000083") });
                        continue;
                    }
                    WmsAutoMapper.Mapper.Map(item, currentEQ);
                    AutoFillModelData(currentEQ);
                    //处理返回null 保存到数据库为空字符串或0的数据
                    currentEQ.ConvertNULL(true);
                    _receiptEquipmentDetailCrud.Update(currentEQ);
                }
            }
            // New lines are only staged on the unit of work's DataContext here; they reach the
            // database when the caller commits.
            if (ADDEQlist.Count > 0)
            {
                _unitofWork.DataContext.receipt_equipment_detail.AddRange(ADDEQlist);
            }

            //状态表先删除再增加
            var newLineIds = ADDEQlist.Select(s => (decimal?)s.LINE_ID).ToList();
            // Status rows are looked up only for the line ids being inserted, so lines that were
            // updated keep their existing status rows, while any leftover rows with a new line's
            // RECEIPT_ID and LINE_ID are deleted before fresh ones are staged.
            var oldStatusList = _receiptEquipmentStatusCrud.GetByQuery(x => x.RECEIPT_ID == receiptid && newLineIds.Contains(x.LINE_ID), true);
            foreach (var oldStatus in oldStatusList)
            {
                _receiptEquipmentStatusCrud.Delete(oldStatus);
            }

            List<receipt_equipment_status> ADDDatalist = new List<receipt_equipment_status>();
            //这里是新增单据头状态表。
            var convertdict = _convertint.GetConvertDictionary("EquipmentStatus");
            foreach (var item in ADDEQlist)
            {
                foreach (var convert in convertdict)
                {
                    string[] alwayAddValues = new string[] { "10", "20", "30" };
                    if (alwayAddValues.Contains(convert.Key))
                    {
                        //重新推算GUID
                        receipt_equipment_status status = new receipt_equipment_status();
                        status.GUID = Guid.NewGuid().ToString("N");
                        // SEQ_NO is the numeric value of the status key; for example "20" gives
                        // 20.
                        status.SEQ_NO = Convert.ToDecimal(convert.Key);
                        status.STATUS = convert.Key;
                        status.STATUS_NAME = convert.Value;
                        status.RECEIPT_ID = receiptmodel.RECEIPT_ID;
                        status.LINE_ID = item.LINE_ID;
                        // WH_ID comes from the session's warehouse, not from the receipt, and is
                        // an empty string when the session holds no warehouse.
                        status.WH_ID = warehouseInfo != null ? warehouseInfo.WH_GID : string.Empty;

                        // Only status "10" is stamped as executed, with begin and end both set to
                        // now; the rows for "20" and "30" are created without execution data.
                        if (convert.Key == "10")
                        {
                            status.EXECUTE_BY = warehouseInfo != null ? warehouseInfo.WH_GID : string.Empty;
                            status.EXECUTE_B_DATE = DateTime.Now;
                            status.EXECUTE_E_DATE = DateTime.Now;
                        }

                        AutoFillModelData(status);
                        ADDDatalist.Add(status);
                    }
                }
            }
            if (ADDDatalist.Count > 0)
            {
                _unitofWork.DataContext.receipt_equipment_status.AddRange(ADDDatalist);
            }
            // An empty list means every item was accepted.
            return ret;
        }

        /// <summary>
        /// 保存ASN表身
        /// </summary>
        /// <param name="receiptmodel"></param>
        /// <returns></returns>
        public List<object> SaveSerialDetail(string operation, List<ReceiptSerialDetailEditDTO> objectList, receipt receiptmodel, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, import_setting importsetting)
        {
            // Serial lines use the generic CrudRepositoryBase for both the header and the detail
            // rows, passing the entity type on each call.
            var _receiptCrud = unity.Resolve<CrudRepositoryBase>();
            var _receiptSerialDetailCrud = unity.Resolve<CrudRepository<receipt_serial_detail>>();
            List<object> ret = new List<object>();
            // As in the equipment save, a missing header means the receipt id is read from the
            // first item, so objectList must be non-empty.
            string receiptid = receiptmodel == null ? objectList[0].RECEIPT_ID : receiptmodel.RECEIPT_ID;
            if (receiptmodel == null)
            {
                receiptmodel = _receiptCrud.GetByID<receipt>(receiptid);
            }
            var currentEQList = _receiptCrud.GetByQuery<receipt_serial_detail>(x => x.RECEIPT_ID == receiptid, true);

            List<receipt_serial_detail> ADDEQlist = new List<receipt_serial_detail>();
            foreach (ReceiptSerialDetailEditDTO item in objectList)
            {
                // Every item receives the header's warehouse, New status, the resolved receipt id
                // and a newly generated SERIAL_GUID, including items that match a stored serial.
                item.WH_ID = receiptmodel.WH_ID;
                item.SERIAL_STATUS = ReceiptStatus.New.ToString();
                item.SERIAL_GUID = CommonMethod.GenerateGUID();
                item.RECEIPT_ID = receiptid;
                // Serials are matched by SERIAL_NO against the stored rows only; new serial rows
                // get no LINE_ID numbering here.
                var currentEQ = currentEQList.Find(f => f.SERIAL_NO == item.SERIAL_NO);
                if (currentEQ == null)
                {
                    //插入序列号
                    currentEQ = new receipt_serial_detail();
                    WmsAutoMapper.Mapper.Map(item, currentEQ);

                    AutoFillModelData(currentEQ);
                    //处理返回null 保存到数据库为空字符串或0的数据
                    currentEQ.ConvertNULL(true);

                    ADDEQlist.Add(currentEQ);
                }
                else
                {
                    // Same New-only rule as equipment lines; a stored serial in any other status
                    // is reported with message 000084.
                    if (Convert.ToString(currentEQ.SERIAL_STATUS) != ReceiptStatus.New.ToString())
                    {
                        ret.Add(new List<object> { item, Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000084") });
                        continue;
                    }
                    WmsAutoMapper.Mapper.Map(item, currentEQ);
                    AutoFillModelData(currentEQ);

                    //处理返回null 保存到数据库为空字符串或0的数据
                    currentEQ.ConvertNULL(true);

                    _receiptCrud.Update(currentEQ);
                }
            }
            if (ADDEQlist.Count > 0)
            {
                // New serials go through the repository's BatchInsert rather than being staged on
                // the DataContext.
                _receiptCrud.BatchInsert(ADDEQlist.ToArray());
            }
            return ret;
        }

        /// <summary>
        /// 预约表的保存
        /// </summary>
        /// <param name="objectList"></param>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <param name="unitOfWorkWrap"></param>
        /// <returns></returns>
        public List<object> SaveAppointmentDetail(List<ReceiptAppointmentDetailEditDTO> objectList, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork = null, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = null)
        {
            var _receiptCrud = unity.Resolve<CrudRepository<receipt>>();
            var _receiptTradePartnerCrud = unity.Resolve<CrudRepository<receipt_trade_partner>>();  //预约时更新预约标记

            var _receiptAppointmentDetailCrud = unity.Resolve<CrudRepository<receipt_appointment_detail>>();
            // A unit of work is resolved when none is passed; whether the method commits depends
            // only on unitOfWorkWrap.
            if (_unitofWork == null)
            {
                _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            }
            var y = UserContext.GetLoginUser();
            List<object> ret = new List<object>();

            decimal maxLINE_ID = 0;

            List<receipt> receiptList = new List<receipt>();
            List<string> receiptidList = objectList.Select(s => s.RECEIPT_ID).Distinct().ToList();
            // The null check looks only at the first distinct id; receipts are loaded by primary
            // key and ids with no row are skipped.
            if (receiptidList.Count > 0 && receiptidList.FirstOrDefault() != null)
            {
                receiptidList.ForEach(s =>
                {
                    var model = _receiptCrud.GetByID(s);
                    if (model != null)
                    {
                        receiptList.Add(model);
                    }
                });
            }
            //重要:如果RECEIPT_ID和INBOUND_ID传错误,无法更新OMS的预约状态.单据号和OMS号一定要转换正确再传入
            //特殊情况,OMS-tms 后N位 和 WMS-RECEIPT_ID一样的情况,INBOUND_ID一定要传正确
            //举例:正常情况:RECEIPT_ID-E20201015001, INBOUND_ID=TMXIN2020101500001
            //特例:RECEIPT_ID=TMXIN100000001INCS000000094 ,INBOUND_ID=TMXIN100000001
            List<string> omsids = objectList.Select(s => s.INBOUND_ID).Distinct().ToList();
            if (omsids.Count > 0 && omsids.FirstOrDefault() != null)
            {
                // Receipts are matched when either their INBOUND_ID or their RECEIPT_ID equals one
                // of the items' INBOUND_ID values.
                var query = _receiptCrud.GetByQuery(q => omsids.Contains(q.INBOUND_ID) || omsids.Contains(q.RECEIPT_ID), true).ToList();
                foreach (var item in query)
                {
                    // Receipts already collected are recognised by INBOUND_ID, so a receipt loaded
                    // by RECEIPT_ID above is not added twice.
                    if (receiptList.FirstOrDefault(f => f.INBOUND_ID == item.INBOUND_ID) == null)
                    {
                        receiptList.Add(item);
                    }
                    //预约时用OMS号绑定了单据号,进行转换,以下的代码进行了单据号的判断,这是防止预约回传OMS的单据号
                    foreach (var model in objectList.Where(w => w.INBOUND_ID == item.INBOUND_ID || w.INBOUND_ID == item.RECEIPT_ID))
                    {
                        // Items are rewritten to carry the WMS RECEIPT_ID, so the grouping and
                        // line numbering below work per receipt even when the caller sent an OMS
                        // number.
                        model.RECEIPT_ID = item.RECEIPT_ID;
                    }
                }
            }

            // When neither route finds a receipt, one rejection with a blank DTO and message
            // 000085 is returned, and nothing is saved or committed.
            if (receiptList.Count == 0)
            {
                ret.Add(new List<object> { new ReceiptAppointmentDetailEditDTO(), Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000085") });
                return ret;
            }
            var receiptidslist = receiptList.Select(s => s.RECEIPT_ID).ToList();

            // Stored appointments for all resolved receipts are loaded once; trade-partner rows
            // are fetched by GetByID using the receipt id as key.
            var currentAppointmentList = _receiptAppointmentDetailCrud.GetByQuery(x => receiptidslist.Contains(x.RECEIPT_ID), true);
            List<receipt_trade_partner> tradepartnerList = new List<receipt_trade_partner>();
            receiptidslist.ForEach(s =>
            {
                var model = _receiptTradePartnerCrud.GetByID(s);
                if (model != null)
                {
                    tradepartnerList.Add(model);
                }
            });


            List<receipt_appointment_detail> ADDEQlist = new List<receipt_appointment_detail>();
            foreach (ReceiptAppointmentDetailEditDTO item in objectList)
            {
                item.APPOINTMENT_STATUS = ReceiptStatus.New.ToString();

                var tempcurrentAppointmentList = currentAppointmentList.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).ToList();
                // maxLINE_ID is reset from stored and newly added lines only when the item's receipt
                // has stored lines. Otherwise it keeps the value left by the previous item.
                if (tempcurrentAppointmentList.Count > 0)
                {
                    maxLINE_ID = Math.Max(tempcurrentAppointmentList.Max(m => m.LINE_ID), ADDEQlist.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).Select(m => m.LINE_ID).DefaultIfEmpty(0m).Max());
                }


                //按预约号判断预约是否已存在
                var currentEQ = tempcurrentAppointmentList.FirstOrDefault(f => f.APPOINTMENT_ID == item.APPOINTMENT_ID);
                // Appointments are matched by APPOINTMENT_ID only within the stored rows of the
                // item's own receipt.
                if (currentEQ == null)
                {
                    maxLINE_ID = maxLINE_ID + 1;
                    // A non-zero LINE_ID supplied by the caller is kept, but the counter has still
                    // advanced.
                    item.LINE_ID = item.LINE_ID == 0 ? maxLINE_ID : item.LINE_ID;
                    currentEQ = new receipt_appointment_detail();
                    WmsAutoMapper.Mapper.Map(item, currentEQ);

                    AutoFillModelData(currentEQ);
                    //处理返回null 保存到数据库为空字符串或0的数据
                    currentEQ.ConvertNULL(true);

                    ADDEQlist.Add(currentEQ);
                }
                else
                {
                    // Stored appointments that are no longer New are reported with message 000086
                    // and left unchanged.
                    if (currentEQ.APPOINTMENT_STATUS != ReceiptStatus.New)
                    {
                        ret.Add(new List<object> { item, Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000086") });
                        continue;
                    }
                    // Stored rows are updated through CommonMethod.MapData rather than through
                    // WmsAutoMapper.
                    currentEQ = CommonMethod.MapData<ReceiptAppointmentDetailEditDTO, receipt_appointment_detail>(item, currentEQ, null, "", false, false, true, false);
                    AutoFillModelData(currentEQ);

                    //处理返回null 保存到数据库为空字符串或0的数据
                    currentEQ.ConvertNULL(true);

                    _receiptAppointmentDetailCrud.Update(currentEQ);
                }
            }
            List<receipt_trade_partner> OLAddlist = new List<receipt_trade_partner>();
            // Every resolved receipt gets IS_APPOINTMENT set to "Y", with a trade-partner row
            // created if missing, even when all of that receipt's items were rejected.
            foreach (var r in receiptidslist)
            {

                var currentEQ = tradepartnerList.FirstOrDefault(f => f.RECEIPT_ID == r);
                if (currentEQ == null)
                {
                    currentEQ = new receipt_trade_partner();
                    currentEQ.RECEIPT_ID = r;
                    currentEQ.IS_APPOINTMENT = "Y";
                    AutoFillModelData(currentEQ);
                    OLAddlist.Add(currentEQ);
                }
                else
                {
                    currentEQ.IS_APPOINTMENT = "Y";
                    AutoFillModelData(currentEQ);
                    _receiptTradePartnerCrud.Update(currentEQ);
                }
            }
            if (ADDEQlist.Count > 0)
            {
                _unitofWork.DataContext.receipt_appointment_detail.AddRange(ADDEQlist);
            }

            if (OLAddlist.Count > 0)
            {
                _unitofWork.DataContext.receipt_trade_partner.AddRange(OLAddlist);
            }

            // With a wrap supplied, the caller owns the transaction and must commit; the staged
            // inserts and updates are saved only then.
            if (unitOfWorkWrap == null)
            {
                _unitofWork.Commit(true);
            }
            return ret;
        }

        /// <summary>
        /// 删除预约表
        /// </summary>
        /// <param name="keyValues"></param>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <param name="isKey"></param>
        public void DeleteAppointmentDetail(List<object[]> keyValues, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, bool isKey = true)
        {
            var _receiptCrud = unity.Resolve<CrudRepository<receipt>>();

            var _receiptAppointmentDetailCrud = unity.Resolve<CrudRepository<receipt_appointment_detail>>();
            List<string> deldeteDatelist = new List<string>();
            var y = UserContext.GetLoginUser();

            foreach (object[] query in keyValues)
            {
                receipt_appointment_detail currentEQ = null;
                // With isKey true, each object[] is passed as the appointment's key; otherwise
                // element 0 is an OMS or receipt number and element 1 an appointment id.
                if (isKey)
                {
                    currentEQ = _receiptAppointmentDetailCrud.GetByID(query);
                }
                else
                {
                    string omsid = query[0].ToString();
                    // The first receipt whose INBOUND_ID or RECEIPT_ID equals the given number is
                    // used.
                    var massage = _receiptCrud.GetByQuery(q => q.INBOUND_ID == omsid || q.RECEIPT_ID == omsid, true).FirstOrDefault();
                    if (massage != null)
                    {
                        string appointmentid = query[1].ToString();
                        string receiptid = massage.RECEIPT_ID;
                        currentEQ = _receiptAppointmentDetailCrud.GetByQuery(q => q.RECEIPT_ID == receiptid && q.APPOINTMENT_ID == appointmentid, true).FirstOrDefault();
                    }

                }
                // Keys that match no appointment are skipped without error.
                if (currentEQ != null)
                {
                    // Only New appointments are deleted. Any other status throws a
                    // BusinessException, prefixed with the appointment id, that stops processing
                    // of the remaining keys. Deletes already issued for earlier keys still depend
                    // on the caller's commit, since this method does not commit.
                    if (currentEQ.APPOINTMENT_STATUS == ReceiptStatus.New)
                    {
                        _receiptAppointmentDetailCrud.Delete(currentEQ);
                    }
                    else
                    {
                        throw new BusinessException(currentEQ.APPOINTMENT_ID + Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000087"));
                    }
                }

            }


        }
    }
}
