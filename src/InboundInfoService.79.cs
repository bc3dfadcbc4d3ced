/*
 * Saves inbound receipt process flows for several receipts in parallel and imports receipt detail
 * lines into receipts that are still New. SaveReceiptProcess splits a comma list of receipt ids
 * into work items, runs SaveFlowInfo on them through the threaded executor, and folds the
 * per-receipt SyncResult rows into one message. SaveFlowInfo restores the caller's login on the
 * worker and commits each receipt in its own unit of work. The two import methods check the
 * receipt header, then delegate to SaveReceiptDetail or batch AddReceiptDetails, and the latter
 * refreshes the header and logs an operation afterwards.
 */
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.ExecuteSql;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using MicroKnights.Log4NetHelper;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.CacheService.CacheProvider;
using RulesPattern;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.MultiDataHandler;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Item;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.WaveService;
using SCM.WMS7.DTO.Other.Request;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IInboundRulesService;
using SCM.WMS7.Service.GlobalConfiguration;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 收货单信息的服务
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {

        public string SaveReceiptProcess(ReceiptProcessEditDTO ReceiptDto, string receiptids)
        {
            List<SyncResult> resultList = new List<SyncResult>();
            // Empty segments are dropped, so "A,,B," yields two ids; an empty or comma-only string
            // yields no work items and the method returns "".
            List<string> listReceiptIds = receiptids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            try
            {
                var unitymain = UnityTool.GetUnityContainer();
                // The warehouse configuration is resolved on the calling thread and handed to
                // every worker, which builds its child container from it.
                var whconfig = unitymain.Resolve<WHConfigQueryDTO>();

                var data = new List<object>();
                foreach (var item in listReceiptIds)
                {
                    // Every entry shares the same ReceiptDto instance; SaveFlowInfo copies it
                    // before changing RECEIPT_ID, so receipts do not overwrite each other's id.
                    data.Add(new Dictionary<string, ReceiptProcessEditDTO> { { item, ReceiptDto } });
                }
                var loginUser = UserContext.GetLoginUser();
                // SaveFlowInfo treats each item it receives as a list of these single-entry
                // dictionaries and returns one SyncResult per receipt, which GetResult gathers
                // into resultList.
                resultList = data.ThreadExecLimit<Dictionary<string, ReceiptProcessEditDTO>>(false).GetResult<object, SyncResult>((item, index) => this.SaveFlowInfo(item, loginUser, UserContext.GetUserSessionID(), whconfig), null);
            }
            catch (Exception ex)
            {
                // A failure of the dispatch itself is recorded once against the whole id string,
                // with an empty DATA_LINE_ID marking it as not tied to one receipt.
                resultList.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = receiptids,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("InboundInfoService_000043") + ":" + ex.Message
                });
            }

            // Per-receipt rows carry DATA_LINE_ID "1", so errorList holds failed receipts and
            // errorList2 holds whole-call failures.
            var errorList = resultList.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
            var errorList2 = resultList.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID == "").ToList();
            if (errorList.Count > 0)
            {
                var successList = resultList.Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();
                // Example: three ids with one failing give resultList of 3, errorList2 of 0 and
                // successList of 2, so the template gets 3, 2, 1 and the failed receipt's message.
                return string.Format(C.R("InboundInfoService_000044"), resultList.Count - errorList2.Count, successList.Count, errorList.Count, string.Join(";", errorList.Select(s => s.ERROR_MSG).ToArray()) + string.Join(";", errorList2.Select(s => s.ERROR_MSG).ToArray()));
            }
            else if (errorList2.Count > 0)
            {
                return string.Join(";", errorList2.Select(s => s.ERROR_MSG).ToArray());
            }

            // An empty string means every receipt was saved.
            return "";
        }

        public List<SyncResult> SaveFlowInfo(object obj, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO whconfig)
        {
            // Sets the login user captured by SaveReceiptProcess for the code running here, so
            // repositories and operation logs see the original caller.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var resultList = new List<SyncResult>();
            // The child container is disposed when the using block ends, after all receipts of
            // this work item are processed.
            using (var childContainer = UnityTool.GetCreateChildContainer(whconfig))
            {
                var unity = childContainer.WorkContext as IWmsWorkContext;

                InboundCommonMethod dm = unity.Resolve<InboundCommonMethod>();

                foreach (var dicrp in obj as List<Dictionary<string, ReceiptProcessEditDTO>>)
                {
                    var rRepository = unity.Resolve<CrudRepository<receipt>>();
                    var rpRepository = unity.Resolve<CrudRepository<receipt_process>>();
                    var rplRepository = unity.Resolve<CrudRepository<receipt_process_list>>();
                    // Repositories and the unit of work are resolved anew for each receipt, and
                    // each receipt gets its own Commit.
                    var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

                    InboundFunction inboundFunction = unity.Resolve<InboundFunction>();
                    // Works on a mapped copy of the shared DTO, because RECEIPT_ID is set on it
                    // below.
                    var qpdto = dicrp.FirstOrDefault().Value.MapData<ReceiptProcessEditDTO, ReceiptProcessEditDTO>(new ReceiptProcessEditDTO());
                    var receiptid = dicrp.FirstOrDefault().Key;

                    try
                    {
                        var r = rRepository.GetByID(receiptid);
                        // Cancelled or closed receipts are rejected. A missing receipt fails on
                        // this check as well, and the catch below reports it as that receipt's
                        // error.
                        if (r.RECEIPT_STATUS_SC == CommonStatus.Cancelled || r.RECEIPT_STATUS_SC == CommonStatus.Closed)
                        {
                            throw new BusinessException(C.R("InboundInfoService_000045"));
                        }
                        qpdto.RECEIPT_ID = receiptid;
                        if (qpdto.FLOW_INITIALIZATION == false)
                        {
                            // The flow steps are computed from the receipt's current status before
                            // the old step rows are removed.
                            var list = inboundFunction.GetInWhFlowInfo(unity, receiptid, qpdto, r.RECEIPT_STATUS_SC);
                            qpdto.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(qpdto.RECEIPT_ID, qpdto.RECEIPT_OPERATION_FLOW, list, "IN", true);
                            // Rows whose step is still New are kept; all other existing step rows
                            // are replaced by the inserts below.
                            rplRepository.Delete(d => d.RECEIPT_ID == receiptid && d.EXECUTE_RPSTEP_SC != CommonStatus.New);
                            var rp = rpRepository.GetByID(qpdto.RECEIPT_ID);
                            WmsAutoMapper.Mapper.Map(qpdto, rp);
                            // Empty stage flags on the process row default to "N" after mapping.
                            rp.IS_RECEIPT_ARRIVAL = string.IsNullOrEmpty(rp.IS_RECEIPT_ARRIVAL) ? "N" : rp.IS_RECEIPT_ARRIVAL;
                            rp.IS_RECEIPT_PALLETIZED = string.IsNullOrEmpty(rp.IS_RECEIPT_PALLETIZED) ? "N" : rp.IS_RECEIPT_PALLETIZED;
                            rp.IS_RECEIPT_PREQC = string.IsNullOrEmpty(rp.IS_RECEIPT_PREQC) ? "N" : rp.IS_RECEIPT_PREQC;
                            rp.IS_RECEIPT_PUTAWAY = string.IsNullOrEmpty(rp.IS_RECEIPT_PUTAWAY) ? "N" : rp.IS_RECEIPT_PUTAWAY;
                            rp.IS_RECEIPT_QC = string.IsNullOrEmpty(rp.IS_RECEIPT_QC) ? "N" : rp.IS_RECEIPT_QC;
                            AutoFillModelData(rp);
                            rpRepository.Update(rp);
                            foreach (var item in list)
                            {
                                // Only steps not at New are inserted, which mirrors the delete
                                // filter above.
                                if (item.EXECUTE_RPSTEP_SC != ReceiptStep.New)
                                {
                                    AutoFillModelData(item);
                                    rplRepository.Insert(item);
                                }
                            }
                        }
                        else
                        {
                            // Initialization is allowed only while the receipt is still New.
                            if (r.RECEIPT_STATUS_SC != ReceiptStatus.New)
                            {
                                throw new BusinessException(C.R("InboundInfoService_000046"));
                            }
                            inboundFunction.FlowInitialization(unity, r);
                        }

                        // Records the operation log entry in the same unit of work, so it is
                        // committed together with the flow changes.
                        dm.ReceiptOperationNew(receiptid, string.Empty, "InboundInfoService_000333", string.Empty, "InboundInfoService_000047", unity, unitOfWork);
                        unitOfWork.Commit();

                        resultList.Add(new SyncResult
                        {
                            DATA_ID = receiptid,
                            DATA_LINE_ID = "1",
                            IS_OK = "Y",
                            ERROR_MSG = "",
                            WH_ID = qpdto.WH_ID
                        });
                    }
                    catch (Exception ex)
                    {
                        // Commit is not reached on failure; the error names the receipt so the
                        // summary message can point to it.
                        resultList.Add(new SyncResult
                        {
                            DATA_ID = receiptid,
                            DATA_LINE_ID = "1",
                            IS_OK = "N",
                            ERROR_MSG = string.Format("{0}," + C.R("InboundInfoService_000043") + ":{1}!", receiptid, ex.Message),
                            WH_ID = qpdto.WH_ID
                        });
                    }

                }
            }
            return resultList;
        }

        /// <summary>
        /// 导入预收货单明细(库存收货专用)
        /// </summary>
        /// <param name="id"></param>
        /// <param name="operation"></param>
        /// <param name="objectList"></param>
        /// <returns></returns>
        public List<object> SaveImportReceiptDetail(string id, string operation, List<object> objectList)
        {
            if (string.IsNullOrEmpty(id))
            {
                // The id is required because it is stamped onto every imported line.
                throw new BusinessException(C.R("RECEIPT_ID") + " " + C.R("VAS_000357"));
            }

            var unity = UnityTool.GetUnityContainer();
            var r = unity.Resolve<CrudRepository<receipt>>().GetByID(id);

            // Lines can only be imported into a receipt that is still New.
            if (r.RECEIPT_STATUS_SC != ReceiptStatus.New)
            {
                throw new BusinessException(id + C.R("InboundInfoService_000048"));
            }

            for (int i = 0; i < objectList.Count; i++)
            {
                (objectList[i] as ReceiptDetailEditDTO).RECEIPT_ID = id;
            }

            // The actual save is delegated, with the caller's operation, to SaveReceiptDetail.
            return SaveReceiptDetail(operation, objectList);
        }

        /// <summary>
        /// 导入预收货单明细(调拨与转储收货后创建收货单专用)
        /// </summary>
        /// <param name="id"></param>
        /// <param name="operation"></param>
        /// <param name="details"></param>
        /// <returns></returns>
        public List<object> ImportReceiptDetailForInv(string id, string operation, List<ReceiptDetailEditDTO> details)
        {
            // More than 50000 lines are refused before any database work.
            if (details.Count > 50000)
            {
                throw new BusinessException(string.Format(C.R("InboundInfoService_000049"), 50000));
            }
            if (string.IsNullOrEmpty(id))
            {
                throw new BusinessException(C.R("RECEIPT_ID") + " " + C.R("VAS_000357"));
            }

            var unity = UnityTool.GetUnityContainer();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            var crcache = unity.Resolve<CacheReceiptInfo>();
            // Set loads the receipt header and its current highest line id, which is later used
            // for numbering.
            crcache.Set(id);
            var r = crcache.Receipt;

            if (r == null)
            {
                throw new BusinessException(id + C.R("InboundInfoService_000050"));
            }
            if (r.RECEIPT_STATUS_SC != ReceiptStatus.New)
            {
                throw new BusinessException(id + C.R("InboundInfoService_000048"));
            }

            var threadCount = 1;
            // Batches run on one thread up to 2000 lines and on five threads above that.
            if (details.Count > 2000)
            {
                threadCount = 5;
            }
            
            IMultiDataBatchHandler<ReceiptDetailEditDTO> batchDataHandler = new MultiThreadBatchDataHandler<ReceiptDetailEditDTO>(unity);
            batchDataHandler.SetThreadCount(threadCount);
            var indexMap = new Dictionary<ReceiptDetailEditDTO, decimal>();
            int maxLineId = (int)crcache.MaxLineId;
            // Each batch, keyed by its first line, gets its starting line number from a running
            // counter that then advances by the batch size. Example: MaxLineId 10 with batches of
            // 100 and 50 gives starts 10 and 110 and leaves the counter at 160.
            batchDataHandler.InitAction = data =>
            {
                indexMap.Add(data.First(), maxLineId);
                maxLineId = maxLineId + data.Count;
            };
            var resultError = batchDataHandler.Handler(details, batch => {
                // Lines are added without zero expected quantity, default lot attributes, process
                // settings or default values, and numbering starts at the offset reserved for this
                // batch.
                return this.AddReceiptDetails(id, batch.ToList(), unity,
                    new ReceiptDetailOption
                    {
                        AllowExpectedQtyZero = false,
                        IsSetDefaultLotAttr = false,
                        IsIncludeRpSetting = false,
                        IsSetDefaultVal = false
                    },
                    indexMap[batch.First()]
                    );
                });
            // The header refresh and the operation log run only when the result count differs from
            // the number of submitted lines.
            if (resultError.Count != details.Count)
            {
                try
                {
                    //使用明细再更新一次预收货单头信息
                    UpdateOrderInfo(id, unity);
                }
                catch (Exception ex)
                {
                    // A header refresh failure is only logged, so the operation record is still
                    // committed.
                    LogEx.LogInfo(string.Format(C.R("InboundInfoService_000051"), id) + ex.Message);
                }

                var common = unity.Resolve<InboundCommonMethod>();
                //行数不为零代表操作成功
                common.ReceiptOperationNew(id, string.Empty, "InboundInfoService_000052", string.Empty, "InboundInfoService_000053", unity, unitOfWork);
                unitOfWork.Commit();
            }

            // Each result becomes a pair of its data and either an empty string for success or its
            // error message.
            return resultError.Select(n => new List<object> { n.DATA, (n.IS_OK == "Y" ? string.Empty : n.ERROR_MSG) }).ToList<object>();
        }

    }
}
