/*
 * Maintains QR label records (sku_tc_qr) and chooses the handler for serial splitting and merging.
 * SaveQR cuts a label list into at most five parts and runs CreateReceiptDetailLpn on each part.
 * Each part gets its own child container and unit of work, so each batch commits separately. The
 * scrap method changes labels already in hand and inserts the rest through the service's own
 * repository and unit of work. The serial members expect SetSerialDetachingData first and then
 * cache what they derive from it in fields, which SetSerialDetachingData does not clear.
 */
using SCM.WMS7.DTO.Other;
using Quantum.Contract.Common.Security.Cryptography;
using Quantum.Framework.Core;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass.Enteties;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.CommonModels.Utils;
using Quantum.FrameWorkCore.DataStatus.AttributeExtensions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.TaskEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.Utils;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Commons;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Undefined;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Abstractions.Tape;
using SCM.WMS7.Service.Abstractions.Tape.Argument;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Warehousing;
using SCM.WMS7.Service.YX;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using static System.Net.WebRequestMethods;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LFService : BaseService, ILFService, IAppService
    {
        #region 属性

        /// <summary>
        /// Work context that the constructor resolves the repository, unit of work, warehouse
        /// config and outbound helper from.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext _unity;
        public UnitOfWork<Model.Models.scmwmsContext> UnitOfWork
        {
            get { return _unitofWork; }
        }
        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        private CrudRepositoryBase _repo;

        /// <summary>
        /// Warehouse config from the work context; SaveQR hands this same object to every
        /// CreateReceiptDetailLpn call it starts.
        /// </summary>
        private WHConfigQueryDTO _wh;

        private assembly_order _assemblyOrder;

        private disassembly_order _disassemblyOrder;

        private vas_order _vasOrder;

        private SerialDetachingDTO _serialDetachingData;

        private SerialDetachingDTO _toSerialDetachingData;

        private List<SerialDetachingDetailDTO> _fromSerialDetachingDatas;

        private const string _nullVal = "N/A";

        /// <summary>
        /// Dispatch table of serial split and merge handlers, built on the first read of
        /// ExecSerialDetachingList and then reused.
        /// </summary>
        private List<ExecSerialDetachingFunc> _execSerialDetachingList;

        private OutboundCommonMethod _outboundCommonMethod;

        private UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap;

        private AllocatedApiDTO _allocatedApiDto;
        private string _orderId;

        private bool _isOverQty;

        private List<shipping_stockup_detail> _stockupDetails;

        private Dictionary<string, Dictionary<vinventory, decimal>> _stockupSumdata;

        private CacheShippingOrderRelatedData _releaseData;

        private List<ShippingWaveStockupDTO> _processStockups;

        private List<ShippingPickDetailQueryDTO> _processPicks;

        private List<decimal> _lineIds;

        private List<v_shipping_detail_list> _details;

        private LotAttributeDTO _lotAttribute;

        private bool _isCheckArea;

        private string[] trackingFields;

        public UnitOfWorkWrap<Model.Models.scmwmsContext> UnitOfWorkWrap
        {
            get { return unitOfWorkWrap; }
        }

        /// <summary>The services its fields hold, from the work context (no constructor set them).</summary>
        public LFService(Quantum.Framework.IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
            // SaveQR reads this field rather than taking a warehouse argument, so it must be
            // resolved here.
            _wh = unity.Resolve<WHConfigQueryDTO>();
            _outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
        }

        #endregion

        #region 方法

        /// <summary>
        /// Upserts labels batch by batch. Existing rows, matched by QR_NUMBER, are reset and given
        /// the input's roll, type, class, send bill and SKU. Missing rows are built from the input
        /// and inserted. Each batch is committed before the next one is read, so a failure keeps
        /// the batches already committed.
        /// </summary>
        public ConcurrentDictionary<decimal, decimal> CreateReceiptDetailLpn(List<sku_tc_qr> qrList10W, WHConfigQueryDTO wh, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // The user and session arrive as arguments because SaveQR reads them from UserContext
            // when it starts each part. They are set here before any repository work in this call.
            SCM.WMS7.Service.Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            ConcurrentDictionary<decimal, decimal> resultData = new ConcurrentDictionary<decimal, decimal>();
            // A child container gives this call its own unit of work and repository, separate from
            // _unitofWork. That lets parallel calls from SaveQR commit independently. wh is passed
            // by ref.
            using (var ctx = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = ctx.WorkContext as IWmsWorkContext;
                var uow = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
                var repo = unity.Resolve<CrudRepositoryBase>();
                try
                {
                    // Rows are handed out 400 at a time. Each pass of the loop below loads,
                    // changes, inserts and commits one such batch.
                    var batchProcess = new BatchProcess<sku_tc_qr>(qrList10W, 400);
                    while (!batchProcess.IsProcessEnd)
                    {
                        var data = batchProcess.GetProcessData();
                        try
                        {
                            List<sku_tc_qr> sku_tc_qr_list = new List<sku_tc_qr>();

                            // A single query per batch fetches every stored row whose QR_NUMBER
                            // appears in the batch, instead of one query per input row. Distinct
                            // keeps repeated numbers out of the filter.
                            var qrnumberList = data.Select(x => x.QR_NUMBER).Distinct().ToList();
                            // The result may be null through ?.ToList(); the lookup below uses ?.
                            // so a null result makes every row count as missing.
                            var skuTcQrList = repo.GetByQuery<sku_tc_qr>(x => qrnumberList.Contains(x.QR_NUMBER), false, false)?.ToList();
                            foreach (var QrInfo in data)
                            {
                                // If the database holds several rows with this QR_NUMBER, only the
                                // first match is updated.
                                var skuTcQr = skuTcQrList?.Where(x=>x.QR_NUMBER == QrInfo.QR_NUMBER).FirstOrDefault();
                                if (skuTcQr == null)
                                {
                                    //qr不存在
                                    sku_tc_qr new_QR = new sku_tc_qr();
                                    // New rows copy UPDATE_TIME from the input but stamp
                                    // RECEIPT_DATE with the current time.
                                    new_QR.QR_NUMBER = QrInfo.QR_NUMBER;
                                    new_QR.ROLL = QrInfo.ROLL;
                                    new_QR.QR_TYPE = QrInfo.QR_TYPE;
                                    new_QR.QR_CLASS = QrInfo.QR_CLASS;
                                    new_QR.UPDATE_TIME = QrInfo.UPDATE_TIME;
                                    new_QR.RECEIPT_DATE = DateTime.Now;
                                    new_QR.SEND_BILL = QrInfo.SEND_BILL;
                                    new_QR.SKU_ID = QrInfo.SKU_ID;
                                    if (sku_tc_qr_list.Count() == 0)
                                    {
                                        sku_tc_qr_list.Add(new_QR);
                                    }
                                    else
                                    {
                                        sku_tc_qr other = new_QR;
                                        foreach (var item in sku_tc_qr_list)
                                        {
                                            if (new_QR.QR_TYPE == item.QR_TYPE && new_QR.ROLL == item.ROLL)
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                other = new_QR;
                                            }
                                        }
                                        sku_tc_qr_list.Add(other);
                                    }

                                }
                                else
                                {
                                    // An existing label starts over. Its roll, type, class, send
                                    // bill and SKU come from the input. UPDATE_TIME is stamped now
                                    // instead of copied from the input. Every receipt, production,
                                    // scrap, shipping, owner and work order field is cleared.
                                    skuTcQr.ROLL = QrInfo?.ROLL;
                                    skuTcQr.QR_TYPE = QrInfo?.QR_TYPE;
                                    skuTcQr.QR_CLASS = QrInfo?.QR_CLASS;
                                    skuTcQr.UPDATE_TIME = DateTime.Now;
                                    skuTcQr.SKU_NAME = null;
                                    skuTcQr.RECEIPT_DATE = null;
                                    skuTcQr.RECEIPT_BILL = null;
                                    skuTcQr.PRODUCTIONCOLLECT_DATE = null;
                                    skuTcQr.PRODUCTIONCOLLECT_NUM = null;
                                    skuTcQr.BADSING_DATA = null;
                                    skuTcQr.BADSING_TYPE = null;
                                    skuTcQr.BADSING_NUMBER = null;
                                    skuTcQr.BADSING_LOCATION = null;
                                    skuTcQr.PRODUCTION_DATE = null;
                                    skuTcQr.PRODUCTION_NUMBER = null;
                                    skuTcQr.SHIPPING_DATE = null;
                                    skuTcQr.SHIPPING_NUMBER = null;
                                    skuTcQr.STATE = null;
                                    skuTcQr.FLAG = null;
                                    skuTcQr.LINE = null;
                                    skuTcQr.WORK_ORDER = null;
                                    skuTcQr.PRODUCE_DATE = null;
                                    skuTcQr.WORK_TIME = null;
                                    skuTcQr.REWORK_TIME = null;
                                    skuTcQr.SHIPPING_ORDER_ID = null;
                                    skuTcQr.OWNER_ID = null;
                                    skuTcQr.OWNER_NAME = null;
                                    skuTcQr.OPERATORAUTHOR = null;
                                    skuTcQr.SEND_BILL = QrInfo?.SEND_BILL;
                                    skuTcQr.SKU_ID = QrInfo?.SKU_ID;
                                    // The update is only queued here; it is written by the same
                                    // commit as this batch's inserts.
                                    repo.Update(skuTcQr);
                                }
                            }
                            // All new rows of the batch go in one insert call after the loop, so
                            // inserts and updates of a batch are committed together.
                            repo.BatchInsert(sku_tc_qr_list.ToArray());
                        }
                        catch (Exception ex)
                        {
                            // Errors while building or saving a batch are rethrown with the
                            // message passed through R(). The outer catch then wraps that message
                            // once more.
                            throw new BusinessException(ex.Message.R());
                        }
                        // The commit sits outside the inner try, so a commit failure reaches only
                        // the outer catch and stops the remaining batches.
                        uow.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure ends the whole call; batches committed before it stay in the
                    // database.
                    throw new BusinessException(ex.Message);
                }
            }
            return resultData;
        }

        /// <summary>
        /// Splits the list into up to five parts and runs CreateReceiptDetailLpn on each through
        /// MultiTaskFactory.
        /// </summary>
        public void SaveQR(List<sku_tc_qr> qrlists)
        {
            // The part count is ceil(count / 5000), capped at 5. For example, 12,000 rows give
            // ceil(2.4) = 3, 30,000 rows give 6 capped to 5, and 5,000 or fewer (empty included)
            // give 1. A null list throws at Count.
            int skip = 1;
            if (qrlists.Count > 5000)
            {
                double p = Math.Ceiling(qrlists.Count / 5000.00);
                if (p > 5)
                {
                    p = 5;
                }
                skip = Convert.ToInt32(p);
            }

            List<List<sku_tc_qr>> list = new List<List<sku_tc_qr>>();

            // The processor starts with no data and a batch size of the full count. Reset loads
            // the list, and skip is passed to DivideEqually to set how the list is cut before the
            // parts are collected.
            var bp = new BatchProcess<sku_tc_qr>(null, qrlists.Count());
            bp.Reset(qrlists);
            bp.DivideEqually(skip);
            while (!bp.IsProcessEnd)
            {
                list.Add(bp.GetProcessData());
            }
            // Each part receives the service's warehouse config plus the user and session read
            // from UserContext.
            MultiTaskFactory.GetResult(list,
                (item, index) => this.CreateReceiptDetailLpn(item, this._wh, UserContext.GetLoginUser(), UserContext.GetUserSessionID()));
        }
        /// <summary>
        /// Marks labels as scrapped at a location and line, grouping the input by ROLL. Labels
        /// found in skuQrList are changed in place; missing QR numbers become new rows. Only the
        /// new rows are passed to the repository explicitly before Commit(true).
        /// </summary>
        public void LPScrapLabelInvMoveByExternalLotNew(List<sku_tc_qr> skuQrList,
     List<SkuTcQrDTO> nowQrSaveList, string toLoc, string line)
        {
            try
            {
                // A single timestamp is taken so every label touched in this call gets the same
                // BADSING_DATA.
                var currTime = DateTime.Now;
                // The location is checked before any label is changed. An empty or unknown
                // location throws, and toLoc is replaced by the stored LOC value.
                CheckLoc(ref toLoc);
                var newSkuTcQrList = new List<sku_tc_qr>();
                foreach (var item in nowQrSaveList.GroupBy(g => g.ROLL))
                {
                    var qrNumbers = item.Select(s => s.QR_NUMBER).Distinct().ToList();
                    List<string> nowUpdateQrListQr = new List<string>();
                    // A blank or null roll matches stored labels by QR number alone, whatever
                    // their roll.
                    if (string.IsNullOrWhiteSpace(item.Key))
                    {
                        //roll=null或者空
                        var dbSkuTcQrInfos = skuQrList.Where(w => qrNumbers.Contains(w.QR_NUMBER)).ToList();
                        if (dbSkuTcQrInfos.Any())
                        {
                            dbSkuTcQrInfos.ForEach(f =>
                            {
                                f.STATE = QRStateEnum.V.Code();
                                f.FLAG = "N";
                                f.BADSING_LOCATION = toLoc;
                                f.BADSING_DATA = currTime;
                                f.LINE = line;
                            });
                            nowUpdateQrListQr = dbSkuTcQrInfos.Select(s => s.QR_NUMBER).ToList();
                        }
                        //并且数据库没有的就逐个添加
                        var noExistDbSkuTcQrIds = qrNumbers.Where(w => !nowUpdateQrListQr.Contains(w)).ToList();
                        if (noExistDbSkuTcQrIds.Any())
                        {
                            noExistDbSkuTcQrIds.ForEach(f =>
                            {
                                sku_tc_qr skuQrIn = new sku_tc_qr();
                                skuQrIn.QR_NUMBER = f;
                                skuQrIn.STATE = QRStateEnum.V.Code();
                                skuQrIn.FLAG = "N";
                                skuQrIn.BADSING_LOCATION = toLoc;
                                skuQrIn.BADSING_DATA = currTime;
                                skuQrIn.LINE = line;
                                // Labels inserted from a blank-roll group store ROLL as an empty
                                // string, even when the input roll was null.
                                skuQrIn.ROLL = string.Empty;
                                newSkuTcQrList.Add(skuQrIn);
                            });
                        }
                    }
                    else
                    {
                        // With a roll, a stored label must match both roll and QR number. A number
                        // stored under a different roll is not updated; a new row with this roll
                        // is inserted for it.
                        var dbSkuTcQrInfos = skuQrList.Where(w => w.ROLL == item.Key && qrNumbers.Contains(w.QR_NUMBER)).ToList();
                        if (dbSkuTcQrInfos.Any())
                        {
                            dbSkuTcQrInfos.ForEach(f =>
                            {
                                f.STATE = QRStateEnum.V.Code();
                                f.FLAG = "N";
                                f.BADSING_LOCATION = toLoc;
                                f.BADSING_DATA = currTime;
                                f.LINE = line;
                            });
                            nowUpdateQrListQr = dbSkuTcQrInfos.Select(s => s.QR_NUMBER).ToList();
                        }
                        //并且数据库没有的就逐个添加
                        var noExistDbSkuTcQrIds = qrNumbers.Where(w => !nowUpdateQrListQr.Contains(w)).ToList();
                        if (noExistDbSkuTcQrIds.Any())
                        {
                            noExistDbSkuTcQrIds.ForEach(f =>
                            {
                                sku_tc_qr skuQrIn = new sku_tc_qr();
                                skuQrIn.ROLL = item.Key;
                                skuQrIn.QR_NUMBER = f;
                                skuQrIn.STATE = QRStateEnum.V.Code();
                                skuQrIn.FLAG = "N";
                                skuQrIn.BADSING_LOCATION = toLoc;
                                skuQrIn.BADSING_DATA = currTime;
                                skuQrIn.LINE = line;
                                newSkuTcQrList.Add(skuQrIn);
                            });
                        }
                    }
                    
                }
                // New rows from all groups go in one insert, then a single commit writes them
                // together with the in-place changes.
                _repo.BatchInsert(newSkuTcQrList.ToArray());
                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                // The error is logged first. The exception thrown to the caller carries only a
                // prefixed message.
                LogEx.LogError(ex);
                throw new BusinessException(("更新电子卷标数据错误:" + ex.Message).R());
            }
        }

        /// <summary>
        /// 校验库位: the location must exist; Loc is set to its stored form.
        /// </summary>
        private void CheckLoc(ref string Loc)
        {
            if (string.IsNullOrEmpty(Loc))
            {
                throw new BusinessException(C.R(Quantum.FrameWorkCore.Common.Constants.MessageResource.Msg0000031));
            }
            // Loc is used as the key for the location lookup; no match gives the not-found message
            // with Loc filled in.
            var inventory_loc = _repo.GetByID<location>(Loc);
            if (inventory_loc == null)
            {
                throw new BusinessException(string.Format(C.R(Quantum.FrameWorkCore.Common.Constants.MessageResource.Msg0000059), Loc));
            }
            // Because Loc is passed by ref, the caller's variable is overwritten, so the scrap
            // method writes the looked-up LOC value on its labels.
            Loc = inventory_loc.LOC;
        }
        #endregion

        #region 序列号拆合

        /// <summary>
        /// Only the input is stored. The cached target and source values are not reset, so on a
        /// reused instance they still come from the first data set that was read.
        /// </summary>
        public void SetSerialDetachingData(SerialDetachingDTO data)
        {
            _serialDetachingData = data;
        }

        /// <summary>
        /// Call this before reading FromSerialDatas. That getter dereferences the data and its
        /// DETAILS directly, so null input would fail there with a framework exception instead of
        /// this business message.
        /// </summary>
        public void CheckSerialDetachingDatas()
        {
            if (_serialDetachingData == null || _serialDetachingData.DETAILS == null || _serialDetachingData.DETAILS.Any() == false)
            {
                throw new BusinessException("序列号拆合信息不能为空".R());
            }
        }

        /// <summary>
        /// Validates the target type and target serial on first read and caches the same object
        /// that was passed in, not a copy.
        /// </summary>
        private SerialDetachingDTO ToSerialData
        {
            get
            {
                if (_toSerialDetachingData == null)
                {
                    var toSerialData = _serialDetachingData;
                    if (string.IsNullOrEmpty(toSerialData.TO_TYPE))
                    {
                        throw new BusinessException("目标类型不能为空".R());
                    }
                    if (string.IsNullOrEmpty(toSerialData.QR_CODE))
                    {
                        throw new BusinessException("目标序列号不能为空".R());
                    }
                    _toSerialDetachingData = toSerialData;
                }
                return _toSerialDetachingData;
            }
        }

        /// <summary>
        /// Copies DETAILS on first read. A single detail missing FROM_TYPE or QR_CODE rejects the
        /// whole set, and the validated copy is cached.
        /// </summary>
        private List<SerialDetachingDetailDTO> FromSerialDatas
        {
            get
            {
                if (_fromSerialDetachingDatas == null)
                {
                    var fromSerialDetachingDatas = _serialDetachingData.DETAILS.ToList();
                    if (fromSerialDetachingDatas == null || fromSerialDetachingDatas.Any() == false)
                    {
                        throw new BusinessException("来源序列号数据集不能为空".R());
                    }
                    if (fromSerialDetachingDatas.Any(a => string.IsNullOrEmpty(a.FROM_TYPE)))
                    {
                        throw new BusinessException("来源类型不能为空".R());
                    }
                    if (fromSerialDetachingDatas.Any(a => string.IsNullOrEmpty(a.QR_CODE)))
                    {
                        throw new BusinessException("来源序列号不能为空".R());
                    }
                    _fromSerialDetachingDatas = fromSerialDetachingDatas;
                }
                return _fromSerialDetachingDatas;
            }
        }

        /// <summary>
        /// Twelve routes, one for each source and target among Bottle, Set, Carton and Pallet. No
        /// route has Bottle as its target, so such a request finds no handler.
        /// </summary>
        private List<ExecSerialDetachingFunc> ExecSerialDetachingList
        {
            get
            {
                if (_execSerialDetachingList == null)
                {
                    // Reverse routes reuse the forward handler with Reverse = true. For example,
                    // Carton to Set runs SetToCarton(true), and Pallet to Carton runs
                    // CartonToPallet(true).
                    _execSerialDetachingList = new List<ExecSerialDetachingFunc>()
                {
                    new ExecSerialDetachingFunc(){FROM = SerialDetachingUomType.Bottle,TO = SerialDetachingUomType.Set,ExecFunction = BottleToSet},
                    new ExecSerialDetachingFunc(){FROM = SerialDetachingUomType.Bottle,TO = SerialDetachingUomType.Carton,ExecFunction = BottleToCarton},
                    new ExecSerialDetachingFunc(){FROM = SerialDetachingUomType.Bottle,TO = SerialDetachingUomType.Pallet,ExecFunction = BottleToPallet},
                    new ExecSerialDetachingFunc(){FROM = SerialDetachingUomType.Set,TO = SerialDetachingUomType.Set,ExecFunction = SetToSet},
                    new ExecSerialDetachingFunc(){FROM = SerialDetachingUomType.Set,TO = SerialDetachingUomType.Carton,ExecFunction = SetToCarton},
                    new ExecSerialDetachingFunc(){FROM = SerialDetachingUomType.Set,TO = SerialDetachingUomType.Pallet,ExecFunction = SetToPallet},
                    new ExecSerialDetachingFunc(){FROM = SerialDetachingUomType.Carton,TO = SerialDetachingUomType.Set,ExecFunction = SetToCarton,Reverse = true},
                    new ExecSerialDetachingFunc(){FROM = SerialDetachingUomType.Carton,TO = SerialDetachingUomType.Carton,ExecFunction = CartonToCarton},
                    new ExecSerialDetachingFunc(){FROM = SerialDetachingUomType.Carton,TO = SerialDetachingUomType.Pallet,ExecFunction = CartonToPallet},
                    new ExecSerialDetachingFunc(){FROM = SerialDetachingUomType.Pallet,TO = SerialDetachingUomType.Set,ExecFunction = SetToPallet,Reverse = true},
                    new ExecSerialDetachingFunc(){FROM = SerialDetachingUomType.Pallet,TO = SerialDetachingUomType.Carton,ExecFunction = CartonToPallet,Reverse = true},
                    new ExecSerialDetachingFunc(){FROM = SerialDetachingUomType.Pallet,TO = SerialDetachingUomType.Pallet,ExecFunction = PalletToPallet},
                };
                }
                return _execSerialDetachingList;
            }
        }

        private void ExecSerialDetaching()
        {
            // The route is chosen from the first detail's FROM_TYPE only; other details are not
            // compared here. Reading FromSerialDatas before ToSerialData means source errors are
            // reported before target errors.
            var execData = ExecSerialDetachingList.FirstOrDefault(w => w.FROM == FromSerialDatas.First().FROM_TYPE && w.TO == ToSerialData.TO_TYPE);
            if (execData == null)
            {
                throw new BusinessException("未查询到对应序列号拆合流程".R());
            }
            // The route's Reverse flag is the only argument, and it tells a shared handler which
            // way to run.
            execData.ExecFunction(execData.Reverse);
        }

        #endregion


    }
}
