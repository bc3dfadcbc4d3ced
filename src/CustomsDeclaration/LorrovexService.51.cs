using Quantum.FrameWorkCore.JsonEx;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.DataStruct;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ConvertTool;
using Quantum.FrameWorkCore.CoreDataAccess;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Outbound;
using Microsoft.EntityFrameworkCore;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Common.Cache;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;
using IsolationLevel = System.Data.IsolationLevel;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 检查操作|混合箱复核
    /// </summary>
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        private void CheckSerialExists(List<string> serialNOList)
        {
            var serialList = _repo.GetByQuery<inv_serial>(n => serialNOList.Contains(n.SERIAL_NO), true, false);
            if (serialList != null && serialList.Any())
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.BarCodeExists, string.Join(",", serialList.Select(p => p.SERIAL_NO).Distinct().ToList())));
            }
        }
        private void CheckOverReceiving(decimal qty)
        {
            if (qty > 0)
            {
                throw new BusinessException(FrameWorkCoreStr.Overreceiving);
            }
        }

        public void PickConfirmCheckCaseQty(List<string> pickIds, int caseQty)
        {
            var pickInfos = _repo.GetByIDs<shipping_pick_detail>(n => n.PICK_ID, pickIds, false);
            if (pickInfos.Select(n => n.CASE_ID).Distinct().Count() != caseQty)
            {
                throw new BusinessException(FrameWorkCoreStr.InconsistencyWithTheOriginalNumberOfBoxes);
            }
        }

        public void PickConfirmCheckLpnWeightQty(List<string> orderIds, string lpn, decimal weight)
        {
            List<string> ownerIds = _repo.GetQueryableByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), false).Select(n => n.SKU_OWNER_ID).Distinct().ToList();
            if (ownerIds.Count > 1)
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.InconsistentClientNumber, string.Join(",", ownerIds)));
            }
            var ownerInfo = _repo.GetByID<owner>(ownerIds.First());
            if (Math.Abs(CommonMethod.GetDecReduce(weight, CommonMethod.GetDecPlus(GetCaseWeight(lpn), LpnWeight(lpn)))) > ownerInfo.WEIGHT_DIFFERENCE_VALUE.GetValueOrDefault())
            {
                throw new BusinessException(FrameWorkCoreStr.WeightError);
            }
        }

        private decimal GetCaseWeight(string lpn)
        {
            List<string> caseIds = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => n.LPN_ID == lpn && n.INV_QTY > 0, false).Select(n => n.CASE_ID).Distinct().ToList();
            return _repo.GetQueryableByQuery<receipt_detail_history>(n => caseIds.Contains(n.CASE_ID), false).ToList().GroupBy(n => n.CASE_ID).ToDictionary(n => n.Key, n => n.First().GROSS_WGT).Sum(n => n.Value).GetValueOrDefault();
        }

        private decimal LpnWeight(string lpn)
        {
            lpn lpnInfo = _repo.GetByID<lpn>(lpn);
            decimal.TryParse(_repo.GetByID<sys_code_detail>("LpnType", lpnInfo?.LPN_TYPE_SC)?.SCD_UDF1, out decimal weight);
            return weight;
        }

        public List<object> GetLpnPickInfo(List<string> orderIds)
        {
            return _repo.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), false).ToList().GroupBy(n => n.LPN_ID).Select(n => new
            {
                LPN_ID = n.Key,
                STATUS = n.Any(p => p.ORDER_STATUS_SC != OrderStatus.Picked) ? "未拣货" : "已拣货"
            }).OrderBy(n => n.STATUS).ThenBy(n => n.LPN_ID).ToList<object>();
        }
        public void ReviewCheckOrder(string orderId)
        {
            shipping_order orderInfo = _repo.GetByID<shipping_order>(orderId);
            if (orderInfo == null)
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.OrderNotExist, orderId));
            }
            List<int> upShippedStatus = new List<int> { OrderStatus.New, OrderStatus.PartAllocated, OrderStatus.Allocated, OrderStatus.Shipped, CommonStatus.Cancelled, CommonStatus.Closed };
            if (upShippedStatus.Contains(orderInfo.ORDER_STATUS_SC))
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.OrderNotInShipped, orderId));
            }

            if (!_repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == orderId && n.ORDER_STATUS_SC == OrderStatus.Picked && "Y" != n.IS_LOAD, false).Any())
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.OrderWithinNoPickedItem, orderId));
            }
        }

        public string GetCustomerIdByOrderId(string orderId)
        {
            return _repo.GetByID<shipping_trade_partner>(orderId)?.CUSTOMER_ID;
        }

        public string ReviewByCase(List<string> orderIds, List<string> pickIds, string containerType, int caseQty)
        {
            using var Lock = QuantumLockManagerProxy.GetQuantumLockManager("AddShippingContainer");
            Lock.SetWhId(CommonMethod.GetWhGid(_unity));
            //锁板号
            foreach (string pickId in pickIds)
            {
                Lock.Init(pickId);
                Lock.Lock();
            }

            //校验part分拣类型的container_type字段
            CheckContainerType(containerType);

            string result = string.Empty;
            ShippingContainerService containerService = _unity.Resolve<ShippingContainerService>();
            CheckCustomerIsDiff(orderIds);
            SetCustomer();
            CheckExistCustomer();
            List<shipping_pick_detail> pickInfos = _repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID) && n.ORDER_STATUS_SC == OrderStatus.Picked, true, true);
            if (!pickInfos.Any())
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.ContainerNotPickComplete, string.Join(",", pickIds)));
            }
            if (pickInfos.Any(n => "Y" == n.IS_LOAD))
            {
                List<string> loadedCaseIds = pickInfos.Where(n => "Y" == n.IS_LOAD).Select(n => n.CASE_ID).Distinct().ToList();
                throw new BusinessException(string.Format(FrameWorkCoreStr.CaseAlreadyLoaded, string.Join(",", loadedCaseIds)));
            }
            if (pickInfos.Select(n => n.TO_CASE_ID).Distinct().Count() != caseQty)//如果选择的箱规数量与扫描箱数不一致
            {
                throw new BusinessException(FrameWorkCoreStr.QtyOfPickedCaseNotMatch);
            }
            using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    result = CreateShippingContainer(pickInfos, string.Empty, false, containerType);
                    _unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch(Exception ex)
                {
                    _unitofWork.Reset();
                    transaction.Rollback();
                    throw ex;
                }
            }
            return result;
        }

        /// <summary>
        /// container生成的总入口
        /// </summary>
        private string CreateShippingContainer(List<shipping_pick_detail> pickInfos, string lpn, bool isLpnPickReview, string containerType = "LPN", decimal weight = 0, string shippingContainerId = "")
        {
            //创建该lpn下所有箱的shipping_container，无箱case,创建箱+件serial
            int plancaseqty = pickInfos.Select(n => n.CASE_ID).Distinct().Count();
            ShippingContainerService service = _unity.Resolve<ShippingContainerService>();
            var dto = BuildShippingContainer(lpn, containerType);
            var salesOrder = _repo.GetByID<shipping_order>(pickInfos.FirstOrDefault().SHIPPING_ORDER_ID);
            dto.SCONTAINER_UDF5 = salesOrder.SO_ID;

            bool isEdit = false;
            if (!string.IsNullOrEmpty(shippingContainerId))
            {
                dto.SHIPPING_CONTAINER_ID = shippingContainerId;
                isEdit = true;
            }

            shippingContainerId = service.Create(dto, isEdit, true, pickInfos.FirstOrDefault().OWNER_ID);
            //创键container
            service.SetData(shippingContainerId);
            //关联pickdetail
            service.Attached(pickInfos, true);

            shipping_container container = service.Order;
            if (!isEdit)
            {
                if (isLpnPickReview)
                {
                    UpdateContainerQty(container, lpn, plancaseqty, weight);
                }
                else
                {
                    container.WHOLE_CASE_QTY = pickInfos.Select(n => n.CASE_ID).Distinct().Count();
                }
            }
            else
            {
                UpdateShippingContainerByPlanCase(container);
            }
            container.TOTAL_CASE_QTY = container.WHOLE_CASE_QTY + container.MIXED_CASE_QTY;
            service.AllPcReview("N", "N", "Y", true, true);
            return shippingContainerId;
        }

        private void CheckCustomerIsDiff(List<string> orderIds)
        {
            List<string> customerIds = _repo.GetQueryableByQuery<shipping_trade_partner>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), false).Select(n => n.CUSTOMER_ID).Distinct().ToList();
            if (customerIds.Count > 1)
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.InconsistentWtId, string.Join(",", customerIds)));
            }
            _customerId = customerIds.First();
        }

        private void SetCustomer()
        {
            _customer = _repo.GetByID<customer>(_customerId);
        }

        private void CheckExistCustomer()
        {
            if (_customer == null)
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.CustomerNotFind, _customerId));
            }
        }

        private void CheckContainerType(string containerType)
        {
            if (!_repo.GetQueryableByQuery<sys_code_detail>(n => n.SYS_CODE_TYPE == "ContainersType" && n.SYS_CODE == containerType, false).Any())
            {
                throw new BusinessException(FrameWorkCoreStr.NotExistContainerTypeCode + string.Format(FrameWorkCoreStr.ContainerTypeCodeMapping, containerType));
            }
        }

        public string ReviewByLpn(List<string> orderIds, List<string> pickIds, string lpn, string containerType)
        {
            using var Lock = QuantumLockManagerProxy.GetQuantumLockManager("AddShippingContainer", lpn, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            Lock.SetWhId(CommonMethod.GetWhGid(_unity));
            Lock.Lock();
            //校验part分拣类型的container_type字段
            CheckContainerType(containerType);

            string result = string.Empty;
            ShippingContainerService containerService = _unity.Resolve<ShippingContainerService>();
            CheckCustomerIsDiff(orderIds);
            SetCustomer();
            CheckExistCustomer();

            //lpn的订单明细
            List<shipping_pick_detail> pickInfos = _repo.GetByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.LPN_ID == lpn && n.ORDER_STATUS_SC == OrderStatus.Picked, true, true);
            if (pickInfos.Any(n => "Y" == n.IS_LOAD))
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.CaseAlreadyLoaded, lpn));
            }
            pickInfos = pickInfos.Where(n => pickIds.Contains(n.PICK_ID)).ToList();
            if (!pickInfos.Any())
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.ContainerNotPickComplete, string.Join(",", pickIds)));
            }
            using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    result = CreateShippingContainer(pickInfos, lpn, false, containerType);
                    _unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    _unitofWork.Reset();
                    transaction.Rollback();
                    throw ex;
                }
            }
            return result;
        }

        public List<ReceiptDetailEditDTO> CheckScanResult(string receiveType, string lpnId, string caseId, string receiptId)
        {
            var res = new List<ReceiptDetailEditDTO>();
            switch (receiveType)
            {
                case "lpn":
                    res = CheckByLpnMode(lpnId, receiptId);
                    break;
                case "case":
                case "lpn_case":
                    res = CheckByCaseMode(caseId, receiptId);
                    break;
                default:
                    throw new BusinessException(C.R("收货模式错误!"));
            }
            return res;
        }

        //获取箱单信息 验证扫描的case是否与拣货明细一致
        public List<object> GetShippingContainerInfoByCaseId(string orderId, string caseId)
        {
            var exp = new DefaultLambdaExpression<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == orderId && "Y" == n.IS_LOAD);
            exp.Append(@"TO_CASE_ID", caseId);
            List<string> pickIds = _repo.GetQueryableByQuery<shipping_pick_detail>(exp.GetExpression(), false).Select(n => n.PICK_ID).ToList();
            var shippingContainerIds = _repo.GetQueryableByQuery<shipping_container_detail>(n => pickIds.Contains(n.PICK_ID), false)
                .Select(n => n.SHIPPING_CONTAINER_ID).Distinct().ToList();
            //获取容器对应的箱子数量统计信息
            var list21 = _repo.GetQueryableByQuery<shipping_container_detail>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID), false).Select(s => new { s.SHIPPING_CONTAINER_ID, s.PICK_ID }).ToList();
            var allPickIds = list21.Select(s => s.PICK_ID).Distinct().ToList();
            var datas = _repo.GetQueryableByQuery<shipping_pick_detail>(q => allPickIds.Contains(q.PICK_ID), false).Select(s => new { s.PICK_ID, s.CASE_ID }).ToList();
            var containerCaseDic = list21.GroupBy(g => g.SHIPPING_CONTAINER_ID).ToDictionary(k => k.Key, v => datas.Where(w => !String.IsNullOrEmpty(w.CASE_ID)).Where(w => v.Select(s => s.PICK_ID).Contains(w.PICK_ID)).Count());
            return _repo.GetByQuery<shipping_container>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID), true).Select(s => new
            {
                s,
                TO_CASE_ID = caseId,
                ORDER_ID = orderId,
                shippingType = containerCaseDic.ContainsKey(s.SHIPPING_CONTAINER_ID) ? containerCaseDic[s.SHIPPING_CONTAINER_ID] : 0
            }).ToList<object>();
        }

        //获取箱单号信息  通过拣货明细中的LPN获取箱单号
        public List<object> GetShippingContainerInfoByLpn(string orderId, string lpn)
        {
            var exp = new DefaultLambdaExpression<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == orderId && "Y" == n.IS_LOAD);
            if (!String.IsNullOrEmpty(lpn)) exp.Append(@"TO_LPN_ID", lpn);
            var pos = _repo.GetQueryableByQuery<shipping_pick_detail>(exp.GetExpression(), false).Select(n => new { n.PICK_ID, n.LPN_ID }).ToList();
            var pickIds = pos.Select(s => s.PICK_ID).ToList();
            var shippingContainerIds = _repo
                .GetQueryableByQuery<shipping_container_detail>(n => pickIds.Contains(n.PICK_ID), false).Select(n => n.SHIPPING_CONTAINER_ID).Distinct().ToList();
            var exp1 = new DefaultLambdaExpression<shipping_container>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID));
            var lpns = pos.Where(w => !w.LPN_ID.CheckIsNull()).Select(s => s.LPN_ID).Distinct().ToList();
            exp1.Contains("LPN_NO", lpns);
            var list21 = _repo.GetQueryableByQuery<shipping_container_detail>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID), false).Select(s => new { s.SHIPPING_CONTAINER_ID, s.PICK_ID }).ToList();
            var allPickIds = list21.Select(s => s.PICK_ID).Distinct().ToList();
            var dataPoss = _repo.GetQueryableByQuery<shipping_pick_detail>(q => allPickIds.Contains(q.PICK_ID), false).Select(s => new { s.PICK_ID, s.CASE_ID }).ToList();
            var containerCaseDic = list21.GroupBy(g => g.SHIPPING_CONTAINER_ID).ToDictionary(k => k.Key, v => dataPoss.Where(w => !String.IsNullOrEmpty(w.CASE_ID)).Where(w => v.Select(s => s.PICK_ID).Contains(w.PICK_ID)).Count());
            var shippingContainerList = _repo.GetQueryableByQuery<shipping_container>(exp1.GetExpression(), false).Select(n => new { n.SHIPPING_CONTAINER_ID, n.LPN_NO }).ToList();
            return shippingContainerList.Select(s => new
            {
                s.SHIPPING_CONTAINER_ID,
                LPN_NO = s.LPN_NO,
                ORDER_ID = orderId,
                shippingType = containerCaseDic.ContainsKey(s.SHIPPING_CONTAINER_ID) ? containerCaseDic[s.SHIPPING_CONTAINER_ID] : 0
            }).ToList<object>();
        }

        //检查LPN是否存在
        public string CheckLpn(string lpnId)
        {
            var IsScanCaseSetting = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-lorrovex-10002", null, false);
            if (IsScanCaseSetting && _repo.GetByID<lpn>(lpnId) is null)
                throw new BusinessException(String.Format(C.R(@""), lpnId));
            return String.Empty;

        }

        /// <summary>
        /// 收货序列号检查
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="serialNOList"></param>
        private void CheckReceiptEquipmentDetail(string receiptId, string skuId, List<string> serialNOList)
        {
            //判断是否有序列号上传
            List<receipt_equipment_detail> receiptEquipmentDetails = _repo.GetByQuery(
                    (Expression<Func<receipt_equipment_detail, bool>>)(r => r.RECEIPT_ID == receiptId && r.EQUIPMENT_UDF1 == skuId
                            && !string.IsNullOrEmpty(r.EQUIPMENT_UDF8))
                , true);
            if (!receiptEquipmentDetails.Any()) return;
            //获取当前入库单序列号设备此SKU序列号
            List<string> currentUDF8List = receiptEquipmentDetails.Select(s => s.EQUIPMENT_UDF8).ToList();
            //过滤出不在当前入库单中的序列号
            var exceptSerialNOs = serialNOList.Except(currentUDF8List);
            if (exceptSerialNOs.Any())
            {
                throw new BusinessException(string.Format("以下条码{0}不在当前入库单，收货失败！", string.Join(",", exceptSerialNOs)));
            }
        }

        /// <summary>
        /// 检查序列收货数量
        /// </summary>
        /// <param name="serialQty"></param>
        /// <param name="receivingQty"></param>
        private void CheckSerialQty(decimal serialQty, decimal receivingQty)
        {
            if (serialQty != receivingQty)
            {
                throw new BusinessException(
                    $"序列号数量{serialQty}与收货{receivingQty}不一致"); ;
            }
        }

#if CANNOT_COMPILE // never called; CheckLotAttr is written nowhere and ReceiptSerialService.ScanSerial has no form taking the serial data list
        /// <summary>
        /// 收货检查件时检查sku数量并产生收货记录
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lpnId"></param>
        /// <param name="skuId"></param>
        /// <param name="caseNo"></param>
        /// <param name="receivingQty"></param>
        /// <param name="loc"></param>
        /// <param name="poId"></param>
        public void LpnCaseReceving(string receiptId, string lpnId, string caseNo, string skuId, string poId, decimal receivingQty, bool isSerial,List<ReceiptSerialDetailHistoryEditDTO> serialDataList, LotAttributeDTO lot, string loc, LotAttributeDTO SearchLot, string businessType = "", string serialFrom = "", LpnEditDTO lpnData = null)
        {
            // 检查批次属性
            CheckLotAttr(receiptId, skuId, lot);
            // 检查lpnudf
            CheckLpnUdf(lpnData);
            #region 序列号订单时先检查更新序列号

            if (isSerial)
            {
                //检查序列号是否存在重复
                CheckSerialExists(serialDataList.Select(s=>s.SERIAL_NO).ToList());
                //检查序列号数量是否与收货数量一致
                CheckSerialQty(serialDataList.Count, receivingQty);
            }
            #endregion

            //获取可收货的单据行
           var query= _repo.GetQueryableByQuery((Expression<Func<v_receipt_detail_list, bool>>)(x => x.RECEIPT_ID == receiptId && x.SKU_ID==skuId && x.RECEIVED_QTY<x.EXPECTED_QTY),true);
            if (!string.IsNullOrEmpty(businessType) && !string.IsNullOrEmpty(caseNo))
            {
                query = query.Where(c => c.CASE_ID == caseNo);
            }
            if (!string.IsNullOrEmpty(poId))
            {
                query = query.Where(w => w.PO_ID == poId);
            }
            if (SearchLot != null)
            {
                var searchLotModel = new SearchParameters();
                CommonMethod.GetSqlWhereByModel<LotAttributeDTO, receipt_detail_lot>(searchLotModel, SearchLot, "", false,false, false, false);
                query = query.Where(searchLotModel.QueryModel);
            }
            //收货的单据行Id
            var lineIds = query.Select(s => s.LINE_ID).ToList();
            var receiptDetailList = _repo.GetQueryableByQuery<receipt_detail>(x => x.RECEIPT_ID == receiptId).ToList();
            //依次从po单中选取po单据行
            var details = receiptDetailList.Where(o => lineIds.Contains(o.LINE_ID) && o.EXPECTED_QTY > o.RECEIVED_QTY).OrderBy(o => o.LINE_ID).ToList();
            CheckReceitDetail(details);
            CheckReceiptDetailVendor(details, poId, businessType, lot);
            CheckCaseAndLpnNo(caseNo, lpnId, details.First().OWNER_ID);
            CheckCaseSku(receiptDetailList, businessType, skuId, caseNo,receivingQty);

            var useQty = receivingQty;
            var listRdh = GenerateRDH(details, ref useQty);
            CheckOverReceiving(useQty);
            listRdh.ForEach(ee => { ee.X_RECEIVING_LOC = loc; });
            CalculateExpireDate(listRdh);
            var lineIds2 = details.Select(p => p.LINE_ID).Distinct().ToList();
            var receiptDetailLots = _repo.GetByQuery<receipt_detail_lot>(p => p.RECEIPT_ID == receiptId && lineIds2.Contains(p.LINE_ID));
            var detailOrders = listRdh.GroupBy(x => x.RECEIPT_ID);
            var actions = detailOrders.Select(x => new OrderDetailAction
            {
                OrderId = x.Key,
                LineIds = x.Select(n => n.RECEIPT_LINE_ID).ToList()
            }).ToList();
            using (var proxy = QuantumLockManagerProxy.GetQuantumLockManager("Receiving", actions))
            {
                proxy.SetWhId(CommonMethod.GetWhGid(_unity));
                proxy.Lock();
                var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                var pp = _unity.Resolve<PutawayProcessor>();
                var processor = _unity.Resolve<ReceivingProcessor>();
                var receiptSerialService = _unity.Resolve<ReceiptSerialService>();
                try
                {
                    processor.SetIsAutoCommit(true);
                    foreach (var key in detailOrders)
                    {
                        #region 序列号订单收货保存
                        if (isSerial)
                        {
                            var receiptQtyList = key.GroupBy(x => x.RECEIPT_LINE_ID).Select(x => new { LINE_ID = x.Key, Qty = (int)x.Sum(p => p.RECEIVED_QTY) }).ToList();
                            var dataList = serialDataList.ToList();
                            foreach (var lineItem in receiptQtyList)
                            {
                                receiptSerialService.SetProcessData(receiptId, details.First().OWNER_ID, skuId, false, false, lineItem.LINE_ID);
                                //已经删除序列号流水，收货时不需重复检查序列号是否存在
                                receiptSerialService.SetIsCheckSerialDetailExists(false);
                                var serialIds = dataList.Take(lineItem.Qty).Select(s => s.SERIAL_NO).ToList();
                                receiptSerialService.ScanSerial(serialIds,
                                    receiptDetailLots.FirstOrDefault(p => p.LINE_ID == lineItem.LINE_ID)?.SKU_PROPERTY,
                                    serialDataList);
                                dataList.RemoveAll(p => serialIds.Contains(p.SERIAL_NO));
                                if (dataList == null || !dataList.Any())
                                {
                                    break;
                                }
                            }
                        }
                        #endregion
                        processor.SetProcessData(key.ToList());
                        processor.Exceute(key.Key);
                        if (processor.OrderProcess.IS_RECEIPT_PUTAWAY == "Y")
                        {
                            pp.SetProcessData(key.Key, false);
                            pp.CreatePutaway(processor.Data);
                        }
                        #region 收货完成后更新序列号
                        if (isSerial && serialDataList.Count > 0)
                        {
                            var rdhDetails = processor.Data;
                            var  total=rdhDetails.Sum(n => n.RECEIVED_QTY);
                            if (serialDataList.Count>= total.GetValueOrDefault())
                            {
                                var serialService = _unity.Resolve<ReceiptSerialService>();
                                serialService.SetProcessData(key.Key, details.First().OWNER_ID, skuId, false,false);
                                serialService.SetSerialFrom(string.IsNullOrEmpty(serialFrom) ? InvSerialFrom.RFCollection : serialFrom);
                                var serial = serialDataList.Take((int)total.GetValueOrDefault()).ToList();
                                serialDataList.RemoveAll(serial);
                                serialService.Receiving(rdhDetails, serial.Select(s => s.SERIAL_NO).ToList());
                            }
                        }
                        #endregion
                    }

                    SaveLpnUdf(lpnData);
                    _unitofWork.Commit(true);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo(string.Format("收货件条码失败，入库单号：{0}，SKUID：{1}，Lpnid：{2}，Caseid:{3}-{4}", receiptId, skuId
                        , lpnId, caseNo, JsonConvert.JsonSerializer(ex, false)));
                    try
                    {
                        _unitofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw;
                }
                finally
                {
                    trans?.Dispose();
                }
            }
        }
#endif
    }
}
