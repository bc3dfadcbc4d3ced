/*
 * Runs inventory arrange orders (inv_arrange) from creation to completion, and is built for code
 * that arranges stock into new locations, LPNs or lot attributes. A header gets one tracking row
 * per status, candidate stock is saved as inv_arrange_detail lines, and chosen stock becomes
 * inv_arrange_detail_history lines that can be split, edited and cancelled. Stock held for an
 * order lives in inv_arrange_pick_detail rows, allocated and released through
 * InvTransRecord.ExecuteSpInventory with InvOperationType.TransferAllocate. Most edits need the
 * header in InvArrangeStatus.New; SaveArrang moves it to Arrange, CancelArrang moves it back, and
 * ConfirmInvArrange needs Arrange, builds one inventory transfer from the history lines and sets
 * Complete.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Repository;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DbOptions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Dapper.Patterns;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Transaction;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.WMS.Model;
using SCM.Master.Service;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Parameter;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Data;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Procurement;
using SCM.WMS7.Service.TTS;
using SCM.WMS7.Service.WIP;
using SCM.WMS7.Validator;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace SCM.WMS7.Service
{
    public partial class InvArrangeService : BaseService, IInvArrangeService
    {
        /// <summary>
        /// Work context that every other collaborator is resolved from; it is also passed on to the
        /// shared helpers and to InventoryOperation so they can resolve their own services.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Shared unit of work: transactions are opened on its DataContext.Database and its Commit
        /// writes the changes made through _repo, so both must point at the same context.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        private BaseService _baseService;
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Generic repository used for every entity read, insert, update and delete in this class.
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Cache behind the User property; it stays null until User is first read.
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;
        private NextNumGenService _genService;
        private OutboundCommonMethod _commonMethod;
        private InvCommonMethod _invcommonMethod;
        #region 公共属性/方法
        /// <summary>
        /// Loads the login user on first read and reuses it afterwards; if UserContext.GetLoginUser
        /// returns null, the next read asks again.
        /// </summary>
        public DTO_LOGIN_USER_INFO User
        {
            get
            {
                if (_user != null)
                    return _user;
                _user = UserContext.GetLoginUser();
                return _user;
            }
        }


        /// <summary>
        /// Runs the project-wide fill with the work context first and the base-class fill second,
        /// so where both set the same field the base-class value is the one that stays.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            Common.CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }
        /// <summary>
        /// All collaborators are resolved at construction, so the context passed in must be able to
        /// supply every one of them or the service cannot be built.
        /// </summary>
        public InvArrangeService(IWmsWorkContext unity)
        {
            _unity = unity;
            InitUnity();
        }

        /// <summary>
        /// 初始化Unity的各种属性: the dependencies come from the service's work context.
        /// </summary>
        private void InitUnity()
        {
            // Resolution order does not matter; each field is read only after the constructor
            // returns.
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _baseService = _unity.Resolve<BaseService>();
            _baseDataEx = _unity.Resolve<BaseDataServiceEx>();
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _genService = _unity.Resolve<NextNumGenService>();
            _commonMethod = _unity.Resolve<OutboundCommonMethod>();
            _invcommonMethod = _unity.Resolve<InvCommonMethod>();
        }

        /// <summary>
        /// Makes a value fit inside a single-quoted SQL literal by doubling backslashes and single
        /// quotes, e.g. A'B\C becomes A''B\\C; a null value stays null because of the
        /// null-conditional call.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        #endregion

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public List<InvArrangeQueryDTO> SearchInvArrangeOrder(SearchParameters seachParameters)
        {
            // Paged or filtered header search handled entirely by the generic query helper, which
            // maps inv_arrange rows onto InvArrangeQueryDTO.
            return _baseDataEx.GetQueryModeList<inv_arrange, InvArrangeQueryDTO>(seachParameters, "", null, "PC");
        }

        /// <summary>
        /// Same generic query path as the header search, over the saved candidate lines
        /// (inv_arrange_detail).
        /// </summary>
        public List<InvArrangeDetailQueryDTO> GetArrDetailQueryDtoList(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<inv_arrange_detail, InvArrangeDetailQueryDTO>(seachParameters, "", null, "PC");
        }

        /// <summary>
        /// Same generic query path, over the history lines that hold the actual arrange work.
        /// </summary>
        public List<InvArrangeDetailHistoryQueryDTO> GetArrDetailHistoryQueryDtoList(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<inv_arrange_detail_history, InvArrangeDetailHistoryQueryDTO>(seachParameters, "", null, "PC");
        }

        public InvArrangeEditDTO GetInvArrangeEditDTOById(string id)
        {
            // Loads the header by key and maps it onto the edit DTO used by AddInvArrangeOrder.
            var data = _baseDataEx.GetEditModel<inv_arrange, InvArrangeEditDTO>(id);
            return data;
        }
        /// <summary>
        /// Lists stock for the order's owner that is not yet on the order, for the user to pick
        /// candidate lines from; the results feed SaveInvArrangeDetail. The order must exist, or a
        /// BusinessException is thrown.
        /// </summary>
        public List<InvArrangeWhDetailQueryDTO> GetinvArrangewhD(InvArrangeLotEditDTO InvArrangeDto)
        {
            var list = new List<InvArrangeWhDetailQueryDTO>();
            var invarr = _repo.GetByID<inv_arrange>(InvArrangeDto.ARRANGE_ID);
            if (invarr == null)
            {
                throw new BusinessException(C.R("Inv_000001"));
            }
            // Candidate lines already saved for this order; they are used below to hide stock that
            // has already been chosen.
            var Invadetail = _repo.GetByQuery<inv_arrange_detail>(q => q.ARRANGE_ID == invarr.ARRANGE_ID);
            string skuProperty = !string.IsNullOrEmpty(InvArrangeDto.SKU_PROPERTY) ? InvArrangeDto.SKU_PROPERTY : "";
            string sqlwhere = "";
            if (InvArrangeDto != null)
            {
                // Builds AND conditions from the DTO's filled fields, once against the stock table
                // and once against the lot-attribute table, so one DTO can filter on columns from
                // both.
                sqlwhere += CommonMethod.GetDtoToSearchSqlWhere<InvArrangeLotEditDTO, inv_lot_loc_lpn_case>(InvArrangeDto, "INV_LOT_LOC_LPN_CASE", true);
                sqlwhere += CommonMethod.GetDtoToSearchSqlWhere<InvArrangeLotEditDTO, LotAttributeDTO>(InvArrangeDto, "LOT_ATTRIBUTE", true);

            }
            // A non-empty SKU_PROPERTY adds an escaped equality test on LOT_ATTRIBUTE; either way
            // the string starts with a space so it can be appended to the stored query.
            var sqlwhere1 = string.IsNullOrEmpty(skuProperty) ? " " + sqlwhere : " AND LOT_ATTRIBUTE.SKU_PROPERTY ='" + EscapeSqlValue(skuProperty) + "' " + sqlwhere;
            var sqlorder = " ORDER BY  INV_LOT_LOC_LPN_CASE.SKU_ID ,INV_LOT_LOC_LPN_CASE.LOC ";
            // Fetches the stored query named GETINVARRANGE for the current database, filled with
            // the owner, the filter and the SKU-then-location ordering.
            var sqlrep = DBSql.GetOutBoundSql("GETINVARRANGE", _unitofWork.DataContext.Database, InvArrangeDto.OWNER_ID, sqlwhere1, sqlorder);
            var data = CommonMethod.GetDataDt(_unitofWork.DataContext, sqlrep);
            var result = _commonMethod.DataTableToList<InvArrangeWhDetailQueryDTO>(data);
            // SEQ_NO counts only the rows returned, so gaps left by filtered-out stock are closed
            // up.
            decimal index = 1;
            foreach (var item in result)
            {
                // A stock row is hidden when a saved line matches it on SKU, LOC, LOT_ATTR07 and
                // LOT_ATTR15 together. With three rows where the second matches a saved line, the
                // result has two rows with SEQ_NO 1 and 2.
                if (!Invadetail.Any() || Invadetail.FirstOrDefault(f => f.SKU_ID == item.SKU_ID && f.LOC == item.LOC && f.LOT_ATTR07 == item.LOT_ATTR07 && f.LOT_ATTR15 == item.LOT_ATTR15) == null)
                {
                    // Each returned row gets a fresh GUID and the header's warehouse, owner name
                    // and order id, so the client can send it back unchanged to
                    // SaveInvArrangeDetail.
                    item.GUID = Guid.NewGuid().ToString("N");
                    item.WH_ID = invarr.WH_ID;
                    item.OWNER_NAME = invarr.OWNER_NAME;
                    item.ARRANGE_ID = invarr.ARRANGE_ID;
                    item.SEQ_NO = index;
                    index++;
                    list.Add(item);
                }
            }
            return list;
        }

        /// <summary>
        /// 保存整理明细
        /// </summary>
        /// <param name="InvArrangeWlist"></param>
        /// <returns></returns>

        public string SaveInvArrangeDetail(List<InvArrangeWhDetailQueryDTO> InvArrangeWlist)
        {
            var msg = string.Empty;
            var user = UserContext.GetLoginUser();
            var loginId = UserContext.GetUserSessionID();
            var transaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                if (InvArrangeWlist.Count > 0)
                {
                    // Every row is assumed to belong to the order named by the first row; the
                    // order id on the other rows is not read.
                    string arrangeid = InvArrangeWlist[0].ARRANGE_ID;
                    var arrangeorder = _repo.GetByID<inv_arrange>(arrangeid);
                    if (arrangeorder == null)
                    {
                        msg = C.R("AssetsManager_000018");
                        throw new BusinessException(msg);
                    }

                    // Candidate lines can only be added while the header is New.
                    if (!arrangeorder.ARRANGE_STATUS.Equals(InvArrangeStatus.New))
                    {
                        msg = string.Format("{0}," + C.R("Inv_000002"), arrangeid);
                        throw new BusinessException(msg);
                    }

                    var orddetail = _repo.GetByQuery<inv_arrange_detail>(s => s.ARRANGE_ID == arrangeid);
                    decimal index = 1;
                    if (orddetail != null && orddetail.Count > 0)
                    {
                        index = orddetail.Max(s => s.LINE_ID);
                        index++;
                    }
                    //保存表身
                    foreach (var invInfo in InvArrangeWlist)
                    {
                        inv_arrange_detail inv_dInfo = new inv_arrange_detail();
                        inv_dInfo.WH_ID = arrangeorder.WH_ID;
                        inv_dInfo.GUID = Guid.NewGuid().ToString("N");
                        inv_dInfo.ARRANGE_ID = arrangeid;
                        inv_dInfo.LINE_ID = index;
                        index++;
                        // Each line starts in New; DeleteDetailInvArrange only removes lines still
                        // in that status.
                        inv_dInfo.ARRANGE_STATUS = InvArrangeStatus.New;
                        inv_dInfo.OWNER_ID = invInfo.OWNER_ID;
                        inv_dInfo.SKU_ID = invInfo.SKU_ID;
                        inv_dInfo.SKU_NAME = invInfo.SKU_NAME;
                        inv_dInfo.SKU_OWNER_ID = arrangeorder.SKU_OWNER_ID;
                        inv_dInfo.AVAILABLE_COUNT = invInfo.AVAILABLE_COUNT;
                        inv_dInfo.AVAILABLE_QTY = invInfo.AVAILABLE_QTY;
                        inv_dInfo.LOC = invInfo.LOC;
                        inv_dInfo.LOT_ATTR07 = invInfo.LOT_ATTR07;
                        inv_dInfo.LOT_ATTR15 = invInfo.LOT_ATTR15;
                        AutoFillModelData(inv_dInfo);
                        // Rewrites null properties before the insert, as the inline note about SQL
                        // Server indicates.
                        CommonMethod.ConvertNULL(inv_dInfo); //sqlserver
                        _repo.Insert(inv_dInfo);
                        // Each line is committed on its own, but all of them sit inside the outer
                        // transaction, so a failure on a later row still rolls back the earlier
                        // ones.
                        _unitofWork.Commit();
                    }
                    // Records an ARRANGE operation against the order before the final commit, so
                    // the log entry is written in the same transaction as the lines.
                    _invcommonMethod.InventoryOperation(arrangeid, OperationType.ARRANGE, C.R("Processor_BillingVoucher_000011"),
                        C.R("Inv_000003"), C.R("Inv_000004"), false, _unity);
                    _unitofWork.Commit();
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                msg = ex.Message;
            }
            return msg;
        }

        /// <summary>
        /// 保存详细信息
        /// </summary>
        /// <param name="InvArrangeWlist"></param>
        /// <returns></returns>
        public string SaveInvArrangeDetailHistory(List<InvArrangeDetailEDQueryDTO> InvArrangeWlist)
        {
            var msg = string.Empty;
            var user = UserContext.GetLoginUser();
            var loginId = UserContext.GetUserSessionID();
            var invservice = _unity.Resolve<InvInfoService>();
            var invtrans = _unity.Resolve<InvTransRecord>();
            try
            {
                if (InvArrangeWlist.Count > 0)
                {
                    string arrangeid = InvArrangeWlist[0].ARRANGE_ID;
                    var arrangeorder = _repo.GetByID<inv_arrange>(arrangeid);
                    if (arrangeorder == null)
                    {
                        msg = C.R("AssetsManager_000018");
                        throw new BusinessException(msg);
                    }

                    // Unlike the other edit paths, this one only rejects a Complete order, so a
                    // header in Arrange also accepts new lines here.
                    if (arrangeorder.ARRANGE_STATUS == InvArrangeStatus.Complete)
                    {
                        throw new BusinessException(string.Format("{0}," + C.R("Inv_000005"), arrangeorder.ARRANGE_ID));
                    }

                    // Collects SQL text built by the ExecuteSpInventory calls in this loop; it is
                    // run only later, inside the transaction, and only if anything was added.
                    var wherestr = new StringBuilder();
                    foreach (var invInfo in InvArrangeWlist)
                    {
                        string sku = invInfo.SKU_ID;
                        string sqlWhere = string.Empty;

                        // Each non-empty key field narrows the match, and empty ones leave it
                        // open: a row with only a SKU matches all of the owner's stock of that SKU
                        // through GETMANUALALLOCATE.
                        if (!string.IsNullOrEmpty(invInfo.LPN_ID))
                        {
                            sqlWhere = sqlWhere + "  AND INV_LOT_LOC_LPN_CASE.LPN_ID ='" + EscapeSqlValue(invInfo.LPN_ID) + "'";
                        }
                        if (!string.IsNullOrEmpty(invInfo.LOC))
                        {
                            sqlWhere = sqlWhere + "  AND INV_LOT_LOC_LPN_CASE.LOC ='" + EscapeSqlValue(invInfo.LOC) + "'";
                        }
                        if (!string.IsNullOrEmpty(invInfo.LOT_ATTR03))
                        {
                            sqlWhere = sqlWhere + "  AND LOT_ATTRIBUTE.LOT_ATTR03 ='" + EscapeSqlValue(invInfo.LOT_ATTR03) + "'";
                        }
                        if (!string.IsNullOrEmpty(invInfo.LOT_ATTR05))
                        {
                            sqlWhere = sqlWhere + "  AND LOT_ATTRIBUTE.LOT_ATTR05 ='" + EscapeSqlValue(invInfo.LOT_ATTR05) + "'";
                        }
                        if (!string.IsNullOrEmpty(invInfo.LOT_ATTR07))
                        {
                            sqlWhere = sqlWhere + "  AND LOT_ATTRIBUTE.LOT_ATTR07 ='" + EscapeSqlValue(invInfo.LOT_ATTR07) + "'";
                        }
                        if (!string.IsNullOrEmpty(invInfo.LOT_ATTR15))
                        {
                            sqlWhere = sqlWhere + "  AND LOT_ATTRIBUTE.LOT_ATTR15 ='" + EscapeSqlValue(invInfo.LOT_ATTR15) + "'";
                        }
                        var sql4 = DBSql.GetOutBoundSql("GETMANUALALLOCATE", _unitofWork.DataContext.Database, arrangeorder.OWNER_ID, sku, sqlWhere);
                        var invlist = CommonMethod.GetDataObjectList<vinventory>(_unitofWork.DataContext, sql4);
                        // A row with no matching stock is skipped silently; it still becomes a
                        // history line in the second loop.
                        if (invlist == null || invlist.Count == 0)
                        {
                            continue;
                        }
                        foreach (var inv in invlist)
                        {
                            // Stock with nothing available is not reserved, so no zero-quantity
                            // pick detail or allocation is written.
                            if (inv.AVAILABLE_QTY == 0)
                            {
                                continue;
                            }
                            // Copies the inventory row's fields onto the pick detail using the
                            // FROM_ prefix mapping; the target fields set below then point at the
                            // same place, so the pick detail records stock held where it stands.
                            var outd = CommonMethod.MapData<vinventory, inv_arrange_pick_detail>(inv, new inv_arrange_pick_detail(), null, "FROM_", true, false, true, false);
                            outd.AVAILABLE_QTY = inv.AVAILABLE_QTY;
                            outd.ARRANGE_ID = arrangeid;
                            // Every pick detail is written with ARRANGE_STATUS 10, whatever the
                            // header's status is.
                            outd.ARRANGE_STATUS = 10;
                            outd.TO_LOC = inv.LOC;
                            outd.TO_LPN_ID = inv.LPN_ID;
                            outd.TO_CASE_ID = inv.CASE_ID;
                            outd.GUID = Guid.NewGuid().ToString("N");
                            outd.TO_KEY_LOT = "";
                            outd.TO_LOT = "";
                            outd.TO_OWNER_ID = outd.OWNER_ID;
                            outd.TO_SKU_ID = outd.SKU_ID;
                            outd.TO_SKU_NAME = outd.SKU_NAME;
                            outd.TO_SKU_OWNER_ID = outd.SKU_OWNER_ID;
                            CommonMethod.ConvertNULL(outd);
                            AutoFillModelData(outd);
                            _repo.Insert(outd);
                            var invtrans1 = WmsAutoMapper.Mapper.Map<inv_arrange_pick_detail, inv_transfer_pick_detail>(outd, new inv_transfer_pick_detail());
                            // The allocation uses the stock row's full available quantity, not the
                            // quantity on the input row, so every matching stock row is fully
                            // reserved for the order.
                            invtrans1.TRANSFER_QTY = outd.AVAILABLE_QTY;
                            // Allocation amount passed as GetDecValue of the available quantity;
                            // CancelAllocation and ConfirmInvArrange pass GetDecReduce(0,
                            // quantity) to release the same amount.
                            invtrans.ExecuteSpInventory(_unitofWork, invtrans1, "inv_transfer_pick_detail", "N",
                                      InvOperationType.TransferAllocate, CommonMethod.GetDecValue(outd.AVAILABLE_QTY), null, false, wherestr);
                        }

                    }

                    // History LINE_IDs continue after the order's highest existing one, the same
                    // way candidate lines are numbered.
                    var orddetail = _repo.GetByQuery<inv_arrange_detail_history>(s => s.ARRANGE_ID == arrangeid);
                    decimal index = 1;
                    if (orddetail != null && orddetail.Count > 0)
                    {
                        index = orddetail.Max(s => s.LINE_ID);
                        index++;
                    }
                    // Batch totals added to the header below, e.g. rows with quantity 5 and count
                    // 1 and quantity 3 and count 2 add 8 to ARRANGE_QTY and 3 to ARRANGE_COUNT.
                    decimal qty = 0, count = 0;
                    //保存表身
                    foreach (var invInfo in InvArrangeWlist)
                    {
                        inv_arrange_detail_history inv_dhistory = new inv_arrange_detail_history();
                        inv_dhistory.WH_ID = arrangeorder.WH_ID;
                        inv_dhistory.GUID = Guid.NewGuid().ToString("N");
                        inv_dhistory.ARRANGE_ID = arrangeid;
                        inv_dhistory.LINE_ID = index;
                        index++;
                        inv_dhistory.LPN_ID = invInfo.LPN_ID;
                        // The target LPN starts equal to the source; DetailHistoryUpdate changes
                        // it later, and ConfirmInvArrange moves stock only as far as these TO_
                        // fields say.
                        inv_dhistory.TO_LPN_ID = invInfo.LPN_ID;
                        inv_dhistory.OWNER_ID = invInfo.OWNER_ID;
                        inv_dhistory.SKU_ID = invInfo.SKU_ID;
                        inv_dhistory.SKU_NAME = invInfo.SKU_NAME;
                        inv_dhistory.SKU_OWNER_ID = arrangeorder.SKU_OWNER_ID;
                        inv_dhistory.AVAILABLE_COUNT = invInfo.AVAILABLE_COUNT;
                        inv_dhistory.AVAILABLE_QTY = invInfo.AVAILABLE_QTY;
                        inv_dhistory.LOC = invInfo.LOC;
                        inv_dhistory.TO_LOC = invInfo.TO_LOC;
                        // The input LPN_UDF1 and LPN_UDF2 values are stored as the line's grid and
                        // layer.
                        inv_dhistory.LPN_GRID = invInfo.LPN_UDF1;
                        inv_dhistory.LPN_LAYER = invInfo.LPN_UDF2;
                        inv_dhistory.LOT_ATTR05 = invInfo.LOT_ATTR05;
                        inv_dhistory.LOT_ATTR03 = invInfo.LOT_ATTR03;
                        inv_dhistory.LOT_ATTR07 = invInfo.LOT_ATTR07;
                        inv_dhistory.LOT_ATTR15 = invInfo.LOT_ATTR15;
                        // TO_LOT_ATTR fields start as copies of the source attributes, so
                        // confirming an unedited line leaves those attributes unchanged.
                        inv_dhistory.TO_LOT_ATTR03 = invInfo.LOT_ATTR03;
                        inv_dhistory.TO_LOT_ATTR05 = invInfo.LOT_ATTR05;
                        inv_dhistory.TO_LOT_ATTR07 = invInfo.LOT_ATTR07;
                        inv_dhistory.TO_LOT_ATTR15 = invInfo.LOT_ATTR15;
                        AutoFillModelData(inv_dhistory);
                        CommonMethod.ConvertNULL(inv_dhistory); //sqlserver
                        _repo.Insert(inv_dhistory);
                        qty += inv_dhistory.AVAILABLE_QTY.GetValueOrDefault();
                        count += inv_dhistory.AVAILABLE_COUNT.GetValueOrDefault();
                    }
                    // Only the log entry, the collected SQL, the commit and the header update run
                    // under this transaction; the commit inside it also writes whatever earlier
                    // steps left pending in the unit of work.
                    using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            _invcommonMethod.InventoryOperation(arrangeid, OperationType.ARRANGE, C.R("Processor_BillingVoucher_000011"),
                                C.R("Inv_000003"), C.R("Inv_000006"), false, _unity);
                            if (wherestr.Length > 0)
                            {
                                // Runs the SQL collected from the allocation calls as one raw
                                // batch on the same connection, so it takes part in this
                                // transaction.
                                _unitofWork.DataContext.Database.ExecuteSqlRaw(wherestr.ToString());
                            }
                            _unitofWork.Commit();
                            var orderparam = new Dictionary<string, decimal> { { "ARRANGE_COUNT", count }, { "ARRANGE_QTY", qty } };
                            // Adds the batch totals to the header's ARRANGE_COUNT and ARRANGE_QTY
                            // in SQL with the "+" operator; CancelAllocation subtracts with "-".
                            CommonMethod.ExecuteUpdateQtySqlCommand(_unitofWork, typeof(inv_arrange).Name, orderparam, new Dictionary<string, string> { { "ARRANGE_ID", arrangeid } }, "+");
                            transaction.Commit();
                        }
                        catch (Exception)
                        {
                            transaction.Rollback();
                            // Rethrown after rollback so the outer catch turns it into the
                            // returned message.
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                msg = ex.Message;
            }
            return msg;
        }
        /// <summary>
        /// Header lookup by ARRANGE_ID through a predicate; it returns null when the order does not
        /// exist, which every caller checks.
        /// </summary>
        private inv_arrange GetarrangeOrder(string arrangeid)
        {

            return _repo.Get<inv_arrange>(n => n.ARRANGE_ID == arrangeid);
        }
        /// <summary>
        /// Returns all history lines of an order, or whatever the repository yields when there are
        /// none.
        /// </summary>
        private List<inv_arrange_detail_history> GetarrangeDhistory(string arrangeid)
        {

            return _repo.GetByQuery<inv_arrange_detail_history>(n => n.ARRANGE_ID == arrangeid);

        }
        /// <summary>
        /// 取消整理
        /// </summary>
        /// <param name="searchParameter"></param>
        /// <returns></returns>
        public List<SyncResult> CancelAllocation(SearchParameter searchParameter)
        {
            var results = new List<SyncResult>();
            var user = UserContext.GetLoginUser();
            var invtrans = _unity.Resolve<InvTransRecord>();
            var arrid = searchParameter.Ids[0];
            var lpnids = searchParameter.LineId.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var order = GetarrangeOrder(arrid);
            if (order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }

            // Cancelling is only allowed while the header is New.
            if (order.ARRANGE_STATUS != InvArrangeStatus.New)
            {
                throw new BusinessException(string.Format("{0}," + C.R("Inv_000007"), order.ARRANGE_ID));
            }
            var detailhis = _repo.GetByQuery<inv_arrange_detail_history>(s => s.ARRANGE_ID == arrid);
            if (detailhis == null || detailhis.Count < 1)
            {
                throw new BusinessException(string.Format("{0}," + C.R("Inv_000008"), order.ARRANGE_ID));
            }
            try
            {
                var wherestr = new StringBuilder();
                // Only history lines whose source LPN is in the given list are cancelled; lines on
                // other LPNs stay on the order.
                var dhis = detailhis.Where(s => lpnids.Contains(s.LPN_ID)).ToList();
                var fromLpnids = dhis.Select(s => s.LPN_ID).Distinct().ToList();
                // Every pick detail of the order on those LPNs is removed, whichever history line
                // caused it, because pick details are not linked to history lines.
                var detailarrange = _repo.GetByQuery<inv_arrange_pick_detail>(s => s.ARRANGE_ID == arrid && fromLpnids.Contains(s.LPN_ID));
                if (detailarrange != null && detailarrange.Count > 0)
                {
                    foreach (var item in detailarrange)
                    {
                        _repo.Delete(item);
                        var invtrans1 = WmsAutoMapper.Mapper.Map<inv_arrange_pick_detail, inv_transfer_pick_detail>(item, new inv_transfer_pick_detail());
                        invtrans1.TRANSFER_QTY = item.AVAILABLE_QTY;
                        // Releases the allocation made when the pick detail was created, by
                        // passing GetDecReduce(0, quantity) instead of the positive amount used
                        // then; the SQL goes into wherestr.
                        invtrans.ExecuteSpInventory(_unitofWork, invtrans1, "inv_transfer_pick_detail", "N",
                              InvOperationType.TransferAllocate, CommonMethod.GetDecReduce(0, item.AVAILABLE_QTY), null, false, wherestr);
                    }
                }
                try
                {
                    if (wherestr.Length > 0)
                    {
                        // The release SQL runs before the history rows are deleted; this method
                        // opens no transaction of its own.
                        _unitofWork.DataContext.Database.ExecuteSqlRaw(wherestr.ToString());
                    }
                    _invcommonMethod.InventoryOperation(order.ARRANGE_ID, OperationType.ARRANGE, C.R("Processor_BillingVoucher_000011"),
                        C.R("Inv_000003"), C.R("Inv_000009"), false, _unity);
                    var guids = dhis.Select(s => s.GUID).Distinct().ToList();
                    // Deletes the selected history lines by GUID, so each line is removed once
                    // even if its LPN was listed twice.
                    _repo.Delete<inv_arrange_detail_history>(s => guids.Contains(s.GUID));
                    _unitofWork.Commit();
                    // Totals of the removed lines are subtracted from the header with "-", e.g.
                    // removing lines of quantity 5 and 3 with counts 1 and 2 lowers ARRANGE_QTY by
                    // 8 and ARRANGE_COUNT by 3.
                    decimal count = dhis.Sum(n => n.AVAILABLE_COUNT.GetValueOrDefault());
                    decimal qty = dhis.Sum(n => n.AVAILABLE_QTY.GetValueOrDefault());
                    var orderparam = new Dictionary<string, decimal> { { "ARRANGE_COUNT", count }, { "ARRANGE_QTY", qty } };

                    CommonMethod.ExecuteUpdateQtySqlCommand(_unitofWork, typeof(inv_arrange).Name, orderparam, new Dictionary<string, string> { { "ARRANGE_ID", order.ARRANGE_ID } }, "-");

                    results.Add(new SyncResult
                    {
                        DATA_ID = arrid,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    // Failures in the release, log or delete step still yield one "N" result for
                    // the order instead of an exception.
                    results.Add(new SyncResult
                    {
                        DATA_ID = arrid,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            catch (Exception ex)
            {
                results.Add(new SyncResult
                {
                    DATA_ID = arrid,
                    IS_OK = "N",
                    ERROR_MSG = ex.Message
                });
            }
            return results;
        }


        /// <summary>
        /// Creates or updates a header and returns its ARRANGE_ID, or null when the DTO is null. A
        /// non-empty ARRANGE_ID means an update of an existing New order. An empty one means a new
        /// order, with a number from the INV_ARRANGE sequence and one tracking row per status code.
        /// </summary>
        public string AddInvArrangeOrder(InvArrangeEditDTO adto)
        {
            if (adto != null)
            {
                inv_arrange arrange = new inv_arrange();
                if (!string.IsNullOrEmpty(adto.ARRANGE_ID))
                {
                    arrange = _repo.GetByID<inv_arrange>(adto.ARRANGE_ID);
                    if (arrange == null)
                    {
                        throw new BusinessException(C.R("AssetsManager_000018"));
                    }

                    if (arrange.ARRANGE_STATUS != InvArrangeStatus.New)
                    {
                        throw new BusinessException(string.Format("{0}," + C.R("Billing_000018"), arrange.ARRANGE_ID));
                    }
                    // Copies the DTO over the loaded entity and then forces the status back to
                    // New, so the DTO cannot change the status.
                    WmsAutoMapper.Mapper.Map(adto, arrange);
                    arrange.ARRANGE_STATUS = InvArrangeStatus.New;
                    // Uses the project-wide fill with the extra true flag on updates, while new
                    // headers go through this class's own AutoFillModelData.
                    CommonMethod.AutoFillModelData<inv_arrange>(arrange, _unity, true);
                    _repo.Update<inv_arrange>(arrange);
                    _invcommonMethod.InventoryOperation(arrange.ARRANGE_ID, OperationType.ARRANGE, C.R("Processor_BillingVoucher_000011"),
                        C.R("Inv_000003"), C.R("Inv_000010"), false, _unity);
                    _unitofWork.Commit();
                }
                else
                {
                    // The generated number is written back into the DTO, so it is the value mapped
                    // onto the entity, used for the status rows and returned.
                    adto.ARRANGE_ID = _genService.GenNextNumStr("INV_ARRANGE");
                    WmsAutoMapper.Mapper.Map(adto, arrange);
                    AutoFillModelData(arrange);
                    // The owner row must exist; when its SKU_OWNER_ID is blank the order's own
                    // OWNER_ID becomes the SKU owner.
                    var ownerInfo = _repo.GetByID<owner>(arrange.OWNER_ID);
                    // Totals start at zero and change only through the "+" and "-" updates or the
                    // recount in ConfirmInvArrange.
                    arrange.ARRANGE_QTY = 0;
                    arrange.ARRANGE_COUNT = 0;
                    arrange.SKU_OWNER_ID = string.IsNullOrWhiteSpace(ownerInfo.SKU_OWNER_ID) ? arrange.OWNER_ID : ownerInfo.SKU_OWNER_ID;
                    _repo.Insert(arrange);
                    // Status rows are built only if none exist for this number; the header insert
                    // is also written by the commit inside this branch.
                    var data = _repo.GetByQuery<inv_arrange_status>(s => s.ORDER_ID == adto.ARRANGE_ID);
                    if (data == null || data.Count == 0)
                    {
                        // One tracking row per entry in the INV_ARRANGE_STATUS system code list,
                        // except code "15".
                        var irsc = new Common.SysCodeSetting(Common.SysCodeSetting.INV_ARRANGE_STATUS, _unity);
                        var irscdetail = irsc.Details;
                        var ArrangeStautsHidden = new List<string>()
                        {
                            "15"
                        };
                        foreach (var detailitem in irscdetail)
                        {
                            if (!ArrangeStautsHidden.Contains(detailitem.SYS_CODE))
                            {
                                var arrangestatus = new inv_arrange_status();
                                arrangestatus.GUID = Guid.NewGuid().ToString("N");
                                arrangestatus.SEQ_NO = Convert.ToDecimal(detailitem.SEQ_NO);
                                // SYS_CODE must be an integer string; int.Parse throws otherwise,
                                // and the exception leaves this method.
                                arrangestatus.STATUS = int.Parse(detailitem.SYS_CODE);
                                arrangestatus.STATUS_NAME = detailitem.SYS_CODE_DESCR_CH;
                                arrangestatus.ORDER_ID = adto.ARRANGE_ID;
                                arrangestatus.WH_ID = adto.WH_ID;
                                // Only the row for code "10" is stamped at creation, with both
                                // execute times set to now and EXECUTE_BY set to the warehouse id.
                                if (detailitem.SYS_CODE == "10")
                                {
                                    arrangestatus.EXECUTE_BY = adto.WH_ID;
                                    arrangestatus.EXECUTE_B_DATE = DateTime.Now;
                                    arrangestatus.EXECUTE_E_DATE = DateTime.Now;
                                }
                                AutoFillModelData(arrangestatus);
                                _repo.Insert(arrangestatus);
                            }
                        }
                        _invcommonMethod.InventoryOperation(arrange.ARRANGE_ID, OperationType.ARRANGE, C.R("Processor_BillingVoucher_000011"),
                        C.R("Inv_000003"), C.R("Inv_000011"), false, _unity);
                        _unitofWork.Commit();
                    }
                }
            }
            return adto?.ARRANGE_ID;
        }


        /// <summary>
        /// 保存整理执行信息
        /// </summary>
        /// <param name="arrangeIds"></param>
        /// <returns></returns>
        public List<SyncResult> SaveArrang(List<string> arrangeIds)
        {
            var results = new List<SyncResult>();
            var user = UserContext.GetLoginUser();
            foreach (var arrangeId in arrangeIds)
            {
                try
                {
                    var _invarrange = GetarrangeOrder(arrangeId);
                    if (_invarrange == null)
                    {
                        throw new BusinessException(C.R("AssetsManager_000018"));
                    }

                    if (_invarrange.ARRANGE_STATUS != InvArrangeStatus.New)
                    {
                        throw new BusinessException(string.Format("{0},"+C.R("Inv_000012"), _invarrange.ARRANGE_ID));
                    }

                    // An order with no history lines has nothing to arrange and is rejected.
                    var _invarrangedetail = _repo.GetByQuery<inv_arrange_detail_history>(s => s.ARRANGE_ID == arrangeId);
                    if (_invarrangedetail == null || _invarrangedetail.Count < 1)
                    {
                        throw new BusinessException(string.Format("{0}," + C.R("Inv_000013"), _invarrange.ARRANGE_ID));
                    }
                    try
                    {
                        _invarrange.ARRANGE_STATUS = InvArrangeStatus.Arrange;
                        // Stamps the tracking row whose STATUS equals Arrange with the current
                        // time and user; a missing tracking row is not an error.
                        var sts = _repo.GetByQuery<inv_arrange_status>(s => s.ORDER_ID == _invarrange.ARRANGE_ID && s.STATUS == InvArrangeStatus.Arrange).FirstOrDefault();
                        if (sts != null)
                        {
                            sts.EXECUTE_B_DATE = DateTime.Now;
                            sts.EXECUTE_E_DATE = DateTime.Now;
                            sts.EXECUTE_BY = user.UserID;
                            sts.UPDATED_BY = user.UserID;
                            sts.UPDATED_DATE = DateTime.Now;
                            _repo.Update(sts);
                        }

                        _repo.Update(_invarrange);
                        _invcommonMethod.InventoryOperation(_invarrange.ARRANGE_ID, OperationType.ARRANGE, C.R("Processor_BillingVoucher_000011"),
                        C.R("Inv_000003"), C.R("Inv_000014"), false, _unity);
                        // Header, tracking row and log entry for this order are written by one
                        // commit.
                        _unitofWork.Commit();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }

                    results.Add(new SyncResult
                    {
                        DATA_ID = arrangeId,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult
                    {
                        DATA_ID = arrangeId,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return results;
        }
        /// <summary>
        /// 撤销整理执行信息
        /// </summary>
        /// <param name="arrangeIds"></param>
        /// <returns></returns>
        public List<SyncResult> CancelArrang(List<string> arrangeIds)
        {
            var results = new List<SyncResult>();
            var user = UserContext.GetLoginUser();
            foreach (var arrangeId in arrangeIds)
            {
                try
                {
                    var _invarrange = GetarrangeOrder(arrangeId);
                    if (_invarrange == null)
                    {
                        throw new BusinessException(C.R("AssetsManager_000018"));
                    }

                    if (_invarrange.ARRANGE_STATUS != InvArrangeStatus.Arrange)
                    {
                        throw new BusinessException(string.Format("{0}," + C.R("Inv_000015"), _invarrange.ARRANGE_ID));
                    }

                    var _invarrangedetail = _repo.GetByQuery<inv_arrange_detail_history>(s => s.ARRANGE_ID == arrangeId);
                    if (_invarrangedetail == null || _invarrangedetail.Count < 1)
                    {
                        throw new BusinessException(string.Format("{0}," + C.R("Inv_000016"), _invarrange.ARRANGE_ID));
                    }
                    try
                    {
                        _invarrange.ARRANGE_STATUS = InvArrangeStatus.New;
                        var sts = _repo.GetByQuery<inv_arrange_status>(s => s.ORDER_ID == _invarrange.ARRANGE_ID && s.STATUS == InvArrangeStatus.Arrange).FirstOrDefault();
                        if (sts != null)
                        {
                            // The Arrange tracking row's execute times go back to
                            // default(DateTime) and its EXECUTE_BY to empty, so it reads as not
                            // yet done.
                            sts.EXECUTE_B_DATE = default(DateTime);
                            sts.EXECUTE_E_DATE = default(DateTime);
                            sts.EXECUTE_BY = "";
                            sts.UPDATED_BY = user.UserID;
                            sts.UPDATED_DATE = DateTime.Now;
                            _repo.Update(sts);
                        }
                        _repo.Update(_invarrange);
                        _invcommonMethod.InventoryOperation(_invarrange.ARRANGE_ID, OperationType.ARRANGE, C.R("Processor_BillingVoucher_000011"),
                        C.R("Inv_000003"), C.R("Inv_000017"), false, _unity);
                        _unitofWork.Commit();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }

                    results.Add(new SyncResult
                    {
                        DATA_ID = arrangeId,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult
                    {
                        DATA_ID = arrangeId,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return results;
        }

        /// <summary>
        /// 确认库存整理
        /// </summary>
        /// <param name="arrangeIds"></param>
        /// <returns></returns>
        public List<SyncResult> ConfirmInvArrange(List<string> arrangeIds)
        {
            var results = new List<SyncResult>();
            var user = UserContext.GetLoginUser();
            string msg = string.Empty;
            var invservice = _unity.Resolve<InvTransferServiceNew>();
            var invtrans = _unity.Resolve<InvTransRecord>();
            // Separate unit-of-work wrapper shared by every order in the loop; the releases, the
            // new LPN rows and the SQL it collects in ExecuteSql all go through it.
            var txunit = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            try
            {
                foreach (var arrangeId in arrangeIds)
                {
                    try
                    {
                        var _invarrange = GetarrangeOrder(arrangeId);
                        if (_invarrange == null)
                        {
                            throw new BusinessException(C.R("AssetsManager_000018"));
                        }

                        if (_invarrange.ARRANGE_STATUS != InvArrangeStatus.Arrange)
                        {
                            throw new BusinessException(string.Format("{0}," + C.R("Inv_000018"), _invarrange.ARRANGE_ID));
                        }
                        var invInfoList = new List<vinventory>();

                        try
                        {
                            var _invarrangedetail = _repo.GetByQuery<inv_arrange_detail_history>(s => s.ARRANGE_ID == arrangeId);
                            if (_invarrangedetail == null || !_invarrangedetail.Any())
                            {
                                // The message key passed to C.R here is a literal Chinese
                                // sentence, not a resource code like the others.
                                throw new BusinessException(C.R("没有可确认的整理信息"));
                            }
                            // Every pick detail of the order is deleted and its allocation
                            // released with the negative amount; the list is kept, because the
                            // in-memory adjustment below uses it.
                            var _op = _repo.GetByQuery<inv_arrange_pick_detail>(s => s.ARRANGE_ID == arrangeId);
                            if (_op != null && _op.Count > 0)
                            {
                                foreach (var item in _op)
                                {
                                    _repo.Delete(item);
                                    var invtrans1 = WmsAutoMapper.Mapper.Map<inv_arrange_pick_detail, inv_transfer_pick_detail>(item, new inv_transfer_pick_detail());
                                    invtrans1.TRANSFER_QTY = item.AVAILABLE_QTY;
                                    invtrans.ExecuteSpInventory(txunit.UnitOfWork, invtrans1, "inv_transfer_pick_detail", "N",
                                          InvOperationType.TransferAllocate, CommonMethod.GetDecReduce(0, item.AVAILABLE_QTY), null, false, txunit.ExecuteSql);
                                }
                            }
                            var updatelpn = new List<lpn>();
                            // Target LPN ids are gathered first, so the matching lpn rows are
                            // loaded in one query instead of one per line.
                            var lpns = _invarrangedetail.Where(w => !CommonMethod.CheckIsNull(w.TO_LPN_ID))
                                .Select(s => s.TO_LPN_ID).Distinct().ToList();
                            var lpnlist = _repo.GetByQuery<lpn>(q => lpns.Contains(q.LPN_ID));
                            foreach (var dHistory in _invarrangedetail)
                            {
                                if (!CommonMethod.CheckIsNull(dHistory.TO_LPN_ID))
                                {
                                    var lpnInfo1 = lpnlist.FirstOrDefault(f => f.LPN_ID == dHistory.TO_LPN_ID);
                                    // An existing LPN gets the line's grid, layer and target
                                    // location in LPN_UDF1 to LPN_UDF3, each only when non-empty,
                                    // so blank fields keep what the LPN already has.
                                    if (lpnInfo1 != null)
                                    {
                                        if (!string.IsNullOrEmpty(dHistory.TO_LPN_GRID))
                                        {
                                            lpnInfo1.LPN_UDF1 = dHistory.TO_LPN_GRID;
                                        }
                                        if (!string.IsNullOrEmpty(dHistory.TO_LPN_LAYER))
                                        {
                                            lpnInfo1.LPN_UDF2 = dHistory.TO_LPN_LAYER;
                                        }
                                        if (!string.IsNullOrEmpty(dHistory.TO_LOC))
                                        {
                                            lpnInfo1.LPN_UDF3 = dHistory.TO_LOC;
                                        }
                                        _repo.Update(lpnInfo1);
                                    }
                                    else
                                    {
                                        // A target LPN with no row yet is created with the same
                                        // field rules and queued in updatelpn, to be inserted in
                                        // one batch through the wrapper.
                                        lpnInfo1 = new lpn();//新增
                                        lpnInfo1.WH_ID = dHistory.WH_ID;
                                        lpnInfo1.LPN_ID = dHistory.TO_LPN_ID;
                                        if (!string.IsNullOrEmpty(dHistory.TO_LPN_GRID))
                                        {
                                            lpnInfo1.LPN_UDF1 = dHistory.TO_LPN_GRID;
                                        }
                                        if (!string.IsNullOrEmpty(dHistory.TO_LPN_LAYER))
                                        {
                                            lpnInfo1.LPN_UDF2 = dHistory.TO_LPN_LAYER;
                                        }
                                        if (!string.IsNullOrEmpty(dHistory.TO_LOC))
                                        {
                                            lpnInfo1.LPN_UDF3 = dHistory.TO_LOC;
                                        }
                                        AutoFillModelData(lpnInfo1);
                                        updatelpn.Add(lpnInfo1);
                                    }
                                }
                            }
                            if (updatelpn.Count > 0)
                            {
                                txunit.Insert(updatelpn);
                            }
                            // Transfer header with fixed codes; EXTERNAL_TRANSFER_ID carries the
                            // arrange id so the transfer can be traced back to this order.
                            var transfer = new InvTransferEditDTO();
                            transfer.WH_ID = _invarrange.WH_ID;
                            transfer.OWNER_ID = _invarrange.OWNER_ID;
                            transfer.SKU_OWNER_ID = _invarrange.SKU_OWNER_ID;
                            transfer.TRANSFER_STATUS_SC = DTO.Enum.InvTransferStatus.New.ToString();
                            transfer.TRANSFER_TYPE_SC = "Normal";
                            transfer.TRANSFER_MODE_SC = "OrderTransfer";
                            transfer.TRANSFER_REASON_SC = "Normal";
                            transfer.ORDER_FROM_SC = "FromManual";
                            transfer.EXTERNAL_TRANSFER_ID = _invarrange.ARRANGE_ID;
                            AutoFillModelData(transfer);
                            CommonMethod.ConvertNULL(transfer);
                            //创建转移单明细实体
                            var transDetailList = new List<InvTransferDetailEditDTO>();

                            var owners = _invarrangedetail.Select(r => r.OWNER_ID).Distinct().ToList();
                            var skus = _invarrangedetail.Select(r => r.SKU_ID).Distinct().ToList();
                            var lpns1 = _invarrangedetail.Select(r => r.LPN_ID).Distinct().ToList();
                            // Loads the inventory that every line of the order could match, by
                            // owner, SKU and source LPN, so the matching below runs in memory.
                            var invlist = _repo.GetByQuery<vinventory>(q => owners.Contains(q.OWNER_ID) && skus.Contains(q.SKU_ID)
                                                    && lpns1.Contains(q.LPN_ID), true, true);

                            // Mirrors the pending release in the loaded inventory. Each group of
                            // pick details on the same LOT, LOC, LPN and case moves its summed
                            // quantity from ALLOCATED_QTY back to AVAILABLE_QTY. For example
                            // allocated 10, available 0 and picks of 6 and 4 become allocated 0,
                            // available 10. First throws if a pick detail has no matching row.
                            foreach (var ddetails in _op.GroupBy(g => new { g.LOT, g.LOC, g.LPN_ID, g.CASE_ID }))
                            {
                                var inv = invlist.First(f =>
                                    f.LOT == ddetails.Key.LOT && f.LOC == ddetails.Key.LOC &&
                                    f.LPN_ID == ddetails.Key.LPN_ID && f.CASE_ID == ddetails.Key.CASE_ID);
                                var invallc = inv.ALLOCATED_QTY;
                                inv.ALLOCATED_QTY = invallc - ddetails.Sum(s => s.AVAILABLE_QTY).Value;
                                var invmocaheQuo = ddetails.Sum(s => s.AVAILABLE_QTY).Value;
                                inv.AVAILABLE_QTY = inv.AVAILABLE_QTY + invmocaheQuo;
                            }
                            Quantum.FrameWorkCore.Log.LogEx.LogInfo("查询所有库存结果:" + JsonConvert.JsonSerializer(invlist));
                            decimal lineNo = 1;
                            // Numbering of transfer lines runs across all history lines of the
                            // order, starting at 1.
                            foreach (var cHistory in _invarrangedetail)
                            {
                                var searchModel = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();

                                var skuId = cHistory.SKU_ID;
                                // Owner and SKU always filter, and the other keys only when
                                // filled, the same rules used to find stock when the lines were
                                // saved.
                                searchModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("OWNER_ID", QueryMethod.Equal, cHistory.OWNER_ID));
                                searchModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("SKU_ID", QueryMethod.Equal, skuId));

                                if (!string.IsNullOrEmpty(cHistory.LPN_ID))
                                {
                                    searchModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("LPN_ID", QueryMethod.Equal, cHistory.LPN_ID));
                                }
                                if (!string.IsNullOrEmpty(cHistory.LOC))
                                {
                                    searchModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("LOC", QueryMethod.Equal, cHistory.LOC));
                                }
                                if (!string.IsNullOrEmpty(cHistory.LOT_ATTR03))
                                {
                                    searchModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("LOT_ATTR03", QueryMethod.Equal, cHistory.LOT_ATTR03));
                                }
                                if (!string.IsNullOrEmpty(cHistory.LOT_ATTR05))
                                {
                                    searchModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("LOT_ATTR05", QueryMethod.Equal, cHistory.LOT_ATTR05));
                                }
                                if (!string.IsNullOrEmpty(cHistory.LOT_ATTR07))
                                {
                                    searchModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("LOT_ATTR07", QueryMethod.Equal, cHistory.LOT_ATTR07));
                                }
                                if (!string.IsNullOrEmpty(cHistory.LOT_ATTR15))
                                {
                                    searchModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("LOT_ATTR15", QueryMethod.Equal, cHistory.LOT_ATTR15));
                                }
                                // Only stock rows with quantity still available take part, after
                                // the in-memory release above.
                                var invlists = invlist.AsQueryable().Where(searchModel).Where(w => w.AVAILABLE_QTY > 0).ToList();
                                if (invlists != null && invlists.Count > 0)
                                {
                                    Quantum.FrameWorkCore.Log.LogEx.LogInfo("查询库存结果:" + JsonConvert.JsonSerializer(invlists));
                                    // Quantity still to be placed for this history line; stock
                                    // rows are used in order until it reaches zero.
                                    var remainingCount = cHistory.AVAILABLE_QTY;
                                    foreach (var invitem in invlists)
                                    {
                                        //如果分配数量等于当前移库数量 跳过
                                        var availableQty = CommonMethod.GetDecReduce(new decimal?[] { invitem.AVAILABLE_QTY, transDetailList.Where(w =>
                                        w.FROM_LOT == invitem.LOT && w.FROM_LOC == invitem.LOC && w.FROM_LPN_ID == invitem.LPN_ID && w.FROM_CASE_ID == invitem.CASE_ID).Sum(s => s.TRANSFER_QTY) });
                                        if (availableQty == 0)
                                        {
                                            continue;
                                        }
                                        if (remainingCount <= 0)
                                        {
                                            break;
                                        }
                                        var transferdetaill = new InvTransferDetailEditDTO();

                                        CommonMethod.MapData(invitem, transferdetaill, null, "FROM_", false, false, true, false);
                                        CommonMethod.MapData(invitem, transferdetaill, null, "TO_", false, false, true, false);

                                        transferdetaill.WH_ID = _invarrange.WH_ID;
                                        transferdetaill.LINE_ID = lineNo;
                                        lineNo++;
                                        transferdetaill.TRANSFER_STATUS_SC = DTO.Enum.InvTransferStatus.New;
                                        transferdetaill.OWNER_ID = _invarrange.OWNER_ID;
                                        transferdetaill.SKU_OWNER_ID = _invarrange.SKU_OWNER_ID;
                                        transferdetaill.SKU_ID = cHistory.SKU_ID;
                                        transferdetaill.SKU_NAME = cHistory.SKU_NAME;
                                        // Takes the smaller of what remains and what the row has.
                                        // A line of 12 against rows with 5 and 10 available gives
                                        // transfer lines of 5 and 7.
                                        if (availableQty >= remainingCount)
                                        {
                                            transferdetaill.TRANSFER_QTY = remainingCount;
                                            remainingCount = 0;
                                        }
                                        else
                                        {
                                            transferdetaill.TRANSFER_QTY = availableQty;
                                            remainingCount -= availableQty;
                                        }
                                        // Quantities are moved in single units, with pack quantity
                                        // one and EA as both unit fields.
                                        transferdetaill.PACK_QTY = decimal.One;
                                        transferdetaill.UOM_ID = "EA";
                                        transferdetaill.EA_UOM_ID = "EA";
                                        transferdetaill.FROM_LOT = invitem.LOT;
                                        transferdetaill.FROM_KEY_LOT = invitem.KEY_LOT;
                                        // Source location and LPN come from the history line,
                                        // while lot, key lot and case come from the stock row, so
                                        // the transfer names the exact stock that was matched.
                                        transferdetaill.FROM_LOC = cHistory.LOC;
                                        transferdetaill.FROM_LPN_ID = cHistory.LPN_ID;
                                        transferdetaill.FROM_CASE_ID = invitem.CASE_ID;
                                        transferdetaill.TO_LOT = invitem.LOT;
                                        transferdetaill.TO_KEY_LOT = invitem.KEY_LOT;
                                        // The target location, LPN and lot attributes come from
                                        // the history line's TO_ fields, which hold the arrange
                                        // result.
                                        transferdetaill.TO_LOC = cHistory.TO_LOC;
                                        transferdetaill.TO_LPN_ID = cHistory.TO_LPN_ID;
                                        transferdetaill.TO_CASE_ID = invitem.CASE_ID;
                                        transferdetaill.TO_LOT_ATTR03 = cHistory.TO_LOT_ATTR03;
                                        transferdetaill.TO_LOT_ATTR05 = cHistory.TO_LOT_ATTR05;
                                        transferdetaill.TO_LOT_ATTR07 = cHistory.TO_LOT_ATTR07;
                                        // TO_LOT_ATTR15 is replaced only when the line has a
                                        // value; otherwise the value set by the TO_ mapping from
                                        // the stock row stays.
                                        if (!string.IsNullOrEmpty(cHistory.TO_LOT_ATTR15))
                                        {
                                            transferdetaill.TO_LOT_ATTR15 = cHistory.TO_LOT_ATTR15;
                                        }

                                        AutoFillModelData(transferdetaill);
                                        CommonMethod.ConvertNULL(transferdetaill, false);

                                        transDetailList.Add(transferdetaill);
                                        if (remainingCount <= 0)
                                        {
                                            break;
                                        }

                                    }
                                }

                            }

                            transfer.InvTransferDetails = transDetailList;
                            Quantum.FrameWorkCore.Log.LogEx.LogInfo("转移单信息:" + JsonConvert.JsonSerializer(transfer));
                            // The adjusted in-memory inventory is handed to the transfer service
                            // before it creates and confirms the transfer, so both work from the
                            // same stock figures.
                            invservice.SetInvs(invlist);
                            invservice.CreateAndOneClickConfirm(transfer);
                            _invarrange.CONFIRM_BY = user.UserID;
                            _invarrange.CONFIRM_DATE = DateTime.Now;
                            // Header totals are recounted from the history lines here, replacing
                            // the running totals built by the "+" and "-" updates.
                            _invarrange.ARRANGE_QTY = _invarrangedetail.Sum(s => s.AVAILABLE_QTY);
                            _invarrange.ARRANGE_COUNT = _invarrangedetail.Sum(s => s.AVAILABLE_COUNT);

                            _invarrange.ARRANGE_STATUS = InvArrangeStatus.Complete;
                            // Stamps the tracking row whose STATUS equals Complete, the same way
                            // SaveArrang stamps the Arrange row.
                            var sts = _repo.GetByQuery<inv_arrange_status>(s => s.ORDER_ID == _invarrange.ARRANGE_ID && s.STATUS == InvArrangeStatus.Complete).FirstOrDefault();
                            if (sts != null)
                            {
                                sts.EXECUTE_B_DATE = DateTime.Now;
                                sts.EXECUTE_E_DATE = DateTime.Now;
                                sts.EXECUTE_BY = user.UserID;
                                sts.UPDATED_BY = user.UserID;
                                sts.UPDATED_DATE = DateTime.Now;
                                _repo.Update(sts);
                            }
                            _repo.Update(_invarrange);
                            _invcommonMethod.InventoryOperation(_invarrange.ARRANGE_ID, OperationType.ARRANGE, C.R("Processor_BillingVoucher_000011"),
                                                 C.R("Inv_000003"), C.R("Inv_000019"), false, _unity);
                            //转移单确认
                            AppServiceCommon.Commit((IAppService)_unity.Resolve<InvTransferAppService>());
                            results.Add(new SyncResult
                            {
                                DATA_ID = arrangeId,
                                IS_OK = "Y"
                            });
                        }
                        catch (Exception ex)
                        {

                            Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
                            // Logs and rethrows, so the per-order catch below records the failure
                            // and the loop goes on to the next id.
                            throw ex;
                        }

                    }
                    catch (Exception ex)
                    {
                        results.Add(new SyncResult
                        {
                            DATA_ID = arrangeId,
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                    }

                }

            }
            catch (Exception ex)
            {
                // Reached only by errors outside the per-order handling, so the failure cannot be
                // tied to one order and DATA_ID is empty.
                results.Add(new SyncResult
                {
                    DATA_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = ex.Message
                });
            }
            return results;
        }
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="arrangeIds"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteInvArrange(List<string> arrangeIds)
        {
            var results = new List<SyncResult>();
            foreach (var arrangeId in arrangeIds)
            {
                try
                {
                    var _invarrange = GetarrangeOrder(arrangeId);
                    if (_invarrange == null)
                    {
                        throw new BusinessException(C.R("AssetsManager_000018"));
                    }
                    if (_invarrange.ARRANGE_STATUS != InvArrangeStatus.New)
                    {
                        throw new BusinessException(string.Format("{0}," + C.R("Inv_000020"), _invarrange.ARRANGE_ID));
                    }

                    var _invarrangedetail
                        = _repo.GetByQuery<inv_arrange_detail_history>(s => s.ARRANGE_ID == _invarrange.ARRANGE_ID);
                    // An order with history lines must have them cancelled first, so the history
                    // entry in the delete map below finds nothing.
                    if (_invarrangedetail != null && _invarrangedetail.Count > 0)
                    {
                        throw new BusinessException(string.Format("{0}," + C.R("Inv_000021"), _invarrange.ARRANGE_ID));
                    }
                    var transaction = _unitofWork.DataContext.Database.BeginTransaction();
                    try
                    {
                        // Deletes by key in this order: tracking rows, history, candidate lines,
                        // then the header itself.
                        CommonMethod.Delete(_unity,
                            new Dictionary<Type, string>
                            {
                                {typeof(inv_arrange_status), "ORDER_ID"},
                                { typeof(inv_arrange_detail_history), "ARRANGE_ID"},
                                { typeof(inv_arrange_detail), "ARRANGE_ID"},
                                { typeof(inv_arrange), "ARRANGE_ID"},
                            }, arrangeId);
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {

                        transaction.Rollback();
                        throw ex;
                    }
                    results.Add(new SyncResult
                    {
                        DATA_ID = arrangeId,
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult
                    {
                        DATA_ID = arrangeId,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return results;
        }
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="guids"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteDetailInvArrange(List<string> guids)
        {
            var results = new List<SyncResult>();
            foreach (var gudi in guids)
            {
                try
                {
                    var _invarrangedetail
                        = _repo.GetByQuery<inv_arrange_detail>(s => s.GUID == gudi).FirstOrDefault();
                    if (_invarrangedetail == null)
                    {
                        throw new BusinessException(C.R("AssetsManager_000018"));
                    }
                    if (_invarrangedetail.ARRANGE_STATUS != InvArrangeStatus.New)
                    {
                        throw new BusinessException(string.Format("{0}," + C.R("Inv_000020"), _invarrangedetail.ARRANGE_ID));
                    }
                    var arrange_id = _invarrangedetail.ARRANGE_ID;
                    var _invarrange = _repo.GetByID<inv_arrange>(arrange_id);
                    if (_invarrange.ARRANGE_STATUS == InvArrangeStatus.Complete)
                    {
                        throw new BusinessException(string.Format("{0}," + C.R("Inv_000022"), arrange_id));
                    }
                    var _invarrangedetaili
                        = _repo.GetByQuery<inv_arrange_detail_history>(s => s.ARRANGE_ID == _invarrangedetail.ARRANGE_ID);
                    if (_invarrangedetaili != null && _invarrangedetaili.Count > 0)
                    {
                        throw new BusinessException(string.Format("{0}," + C.R("Inv_000021"), _invarrangedetail.ARRANGE_ID));
                    }
                    try
                    {
                        _repo.Delete<inv_arrange_detail>(s => s.GUID == gudi);
                        _invcommonMethod.InventoryOperation(_invarrange.ARRANGE_ID, OperationType.ARRANGE, C.R("Processor_BillingVoucher_000011"),
                        C.R("Inv_000003"), C.R("Inv_000023"), false, _unity);
                        // Each line's delete and log entry commit on their own, so earlier lines
                        // stay deleted if a later one fails.
                        _unitofWork.Commit();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    results.Add(new SyncResult
                    {
                        DATA_ID = _invarrangedetail.LINE_ID.ToString(),
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult
                    {
                        DATA_ID = gudi,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return results;
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public List<InvArrangeDetailEDQueryDTO> GetArrangeDetailEdit(List<string> guid)
        {
            var detailAdd = new List<InvArrangeDetailEDQueryDTO>();
            if (guid != null && guid.Count > 0)
            {
                var arrangedet = _repo.GetByQuery<inv_arrange_detail>(s => guid.Contains(s.GUID));
                if (arrangedet != null && arrangedet.Count > 0)
                {
                    // Order and owner are taken from the first selected line only; lines of other
                    // orders would be filtered under this owner.
                    var orderId = arrangedet.Select(s => s.ARRANGE_ID).First().ToString();
                    var owner = arrangedet.Select(s => s.OWNER_ID).First().ToString();
                    var skuId = arrangedet.Select(s => s.SKU_ID).Distinct().ToList();
                    var loc = arrangedet.Select(s => s.LOC).Distinct().ToList();
                    // Empty, null and "N/A" attribute values are dropped, so when none remain that
                    // attribute does not filter at all.
                    var lot07 = arrangedet.Where(s => s.LOT_ATTR07 != null && s.LOT_ATTR07 != "N/A" && !string.IsNullOrEmpty(s.LOT_ATTR07)).Select(q => q.LOT_ATTR07).Distinct().ToList();
                    var lot15 = arrangedet.Where(s => s.LOT_ATTR15 != null && s.LOT_ATTR15 != "N/A" && !string.IsNullOrEmpty(s.LOT_ATTR15)).Select(q => q.LOT_ATTR15).Distinct().ToList();
                    var where = "";
                    // The IN lists are built apart from each other, so mixes also match: lines
                    // (S1, L1) and (S2, L2) also return stock of S1 at L2.
                    if (skuId != null && skuId.Count > 0)
                    {
                        where += " AND inv_lot_loc_lpn_case.SKU_ID IN ('" + string.Join("','", skuId.Select(EscapeSqlValue)) + "')";
                    }
                    if (loc != null && loc.Count > 0)
                    {
                        where += " AND inv_lot_loc_lpn_case.LOC IN ('" + string.Join("','", loc.Select(EscapeSqlValue)) + "')";
                    }
                    if (lot07 != null && lot07.Count > 0)
                    {
                        where += " AND lot_attribute.LOT_ATTR07 IN ('" + string.Join("','", lot07.Select(EscapeSqlValue)) + "')";
                    }
                    if (lot15 != null && lot15.Count > 0)
                    {
                        where += " AND lot_attribute.LOT_ATTR15 IN ('" + string.Join("','", lot15.Select(EscapeSqlValue)) + "')";
                    }
                    // The stored inv_Arranges query takes the escaped owner as {0} and the
                    // assembled filter as {1}.
                    var sql = string.Format(DBSql.GetSqlByDB(_unitofWork.DataContext, "inv_Arranges"), EscapeSqlValue(owner), where);
                    var result = CommonMethod.GetDataObjectList<InvArrangeDetailEDQueryDTO>(_unitofWork.DataContext, sql);
                    decimal lineId = 1;
                    foreach (var item in result)
                    {
                        item.ARRANGE_ID = orderId;
                        item.GUID = Guid.NewGuid().ToString("N");
                        item.LINE_ID = lineId;
                        lineId++;
                        detailAdd.Add(item);
                    }
                }
            }
            return detailAdd;
        }

        /// <summary>
        /// 存储历史记录
        /// </summary>
        /// <param name="InvArrangehist"></param>
        /// <returns></returns>
        public string SaveDetailHistory(List<InvArrangeDetailHistoryQueryDTO> InvArrangehist)
        {
            var msg = string.Empty;
            var user = UserContext.GetLoginUser();
            var loginId = UserContext.GetUserSessionID();
            var transaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                if (InvArrangehist.Count > 0)
                {
                    string arrangeid = InvArrangehist[0].ARRANGE_ID;
                    var arrangeorder = _repo.GetByID<inv_arrange>(arrangeid);
                    if (arrangeorder == null)
                    {
                        msg = C.R("AssetsManager_000018");
                        throw new BusinessException(msg);
                    }

                    if (!arrangeorder.ARRANGE_STATUS.Equals(InvArrangeStatus.New))
                    {
                        msg = string.Format("{0}," + C.R("Inv_000024"), arrangeid);
                        throw new BusinessException(msg);
                    }


                    var detailinpu = _repo.GetByQuery<inv_arrange_detail_history>(s => s.ARRANGE_ID == arrangeid);
                    decimal lineId = 1;
                    if (detailinpu != null && detailinpu.Count > 0)
                    {
                        lineId = detailinpu.Max(s => s.LINE_ID);
                        lineId++;
                    }

                    foreach (var invInfo in InvArrangehist)
                    {
                        var invdhistory = new inv_arrange_detail_history();
                        // Input is mapped onto a new history row, so GUID, FROM_GUID and
                        // quantities come from the client.
                        WmsAutoMapper.Mapper.Map(invInfo, invdhistory);
                        invdhistory.LINE_ID = lineId;
                        lineId++;
                        // On a split-off line TO_LOT_ATTR03 holds its quantity as text;
                        // CancelSpiltArrange and DetailHistoryUpdate read that field the same way.
                        invdhistory.TO_LOT_ATTR03 = invdhistory.AVAILABLE_QTY.ToString();
                        AutoFillModelData(invdhistory);
                        CommonMethod.ConvertNULL(invdhistory); //sqlserver
                        _repo.Insert(invdhistory);
                        // Looks up the parent named by FROM_GUID; a row without a parent is
                        // inserted and nothing else changes.
                        var detailInpu = _repo.GetByQuery<inv_arrange_detail_history>(s => s.GUID == invdhistory.FROM_GUID).FirstOrDefault();
                        if (detailInpu != null)
                        {
                            // The parent's quantity is reduced by the new line's quantity through
                            // GetDecReduce, e.g. a parent of 10 split by 4 keeps 6.
                            detailInpu.AVAILABLE_QTY = CommonMethod.GetDecReduce(new decimal?[] { detailInpu.AVAILABLE_QTY, invdhistory.AVAILABLE_QTY });
                            if (!string.IsNullOrWhiteSpace(detailInpu.LOT_ATTR05))
                            {
                                decimal pageSizes = 0;
                                // The parent's TO_LOT_ATTR05 is reduced only when it parses to a
                                // positive number; the new line's TO_LOT_ATTR05 must then parse
                                // too, or decimal.Parse throws and the batch rolls back.
                                decimal.TryParse(detailInpu.TO_LOT_ATTR05, out pageSizes);
                                if (pageSizes > 0)
                                {
                                    detailInpu.TO_LOT_ATTR05 = CommonMethod.GetDecReduce(new decimal?[] { pageSizes, decimal.Parse(invdhistory.TO_LOT_ATTR05) }).ToString();
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(detailInpu.LOT_ATTR03))
                            {
                                decimal pageSizes1 = 0;
                                decimal.TryParse(detailInpu.TO_LOT_ATTR03, out pageSizes1);
                                if (pageSizes1 > 0)
                                {
                                    // The parent's quantity text in TO_LOT_ATTR03 is reduced by
                                    // the moved quantity, e.g. "10" minus 4 gives "6".
                                    detailInpu.TO_LOT_ATTR03 = CommonMethod.GetDecReduce(new decimal?[] { pageSizes1, invdhistory.AVAILABLE_QTY }).ToString();
                                }
                            }
                            _repo.Update(detailInpu);
                        }
                        _unitofWork.Commit();
                    }
                    _invcommonMethod.InventoryOperation(arrangeid, OperationType.ARRANGE, C.R("Processor_BillingVoucher_000011"),
                        C.R("Inv_000003"), C.R("Inv_000025"), false, _unity);

                    _unitofWork.Commit();
                }
                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                msg = ex.Message;
            }
            return msg;
        }

        /// <summary>
        /// 取消拆分
        /// </summary>
        /// <param name="guids"></param>
        /// <returns></returns>
        public List<SyncResult> CancelSpiltArrange(List<string> guids)
        {
            var results = new List<SyncResult>();
            var details = _repo.GetByQuery<inv_arrange_detail_history>(s => guids.Contains(s.GUID)).ToList();
            // The IsNullOrWhiteSpace test already covers the two empty-string checks; any line
            // without a parent stops the whole call, and its LINE_IDs are listed in the message.
            var invDetail = details.Where(s=>string.IsNullOrWhiteSpace(s.FROM_GUID) || s.FROM_GUID == string.Empty || s.FROM_GUID == "").ToList();
            if(invDetail!=null && invDetail.Count>0)
            {
                var linenos = invDetail.Select(s => s.LINE_ID).ToList();
                throw new BusinessException(C.R(string.Format(C.R("Inv_000026"),string.Join(",", linenos))));
            }
            // The order is taken from the first chosen line, so every chosen line is treated as
            // part of it.
            var arrangeId = details.FirstOrDefault().ARRANGE_ID;
            var ordercheck = _repo.GetByID<inv_arrange>(arrangeId);
            if (ordercheck.ARRANGE_STATUS == InvArrangeStatus.Complete)
            {
                throw new BusinessException(string.Format("{0},"+C.R("Inv_000027"), arrangeId));
            }
            foreach (var gudi in guids)
            {
                try
                {
                    var ddinfo
                        = _repo.GetByQuery<inv_arrange_detail_history>(s => s.GUID == gudi).FirstOrDefault();
                    if (ddinfo == null)
                    {
                        throw new BusinessException(C.R("AssetsManager_000018"));
                    }
                    var detail
                        = _repo.GetByQuery<inv_arrange_detail_history>(s => s.GUID == ddinfo.FROM_GUID).FirstOrDefault();
                    try
                    {
                        // The child's quantity is added back to the parent and the parent's
                        // TO_LOT_ATTR03 is reset to its new quantity as text, e.g. 6 plus 4 gives
                        // 10 and "10".
                        detail.AVAILABLE_QTY = CommonMethod.GetDecPlus(new decimal?[] { detail.AVAILABLE_QTY, ddinfo.AVAILABLE_QTY });
                        detail.TO_LOT_ATTR03 = detail.AVAILABLE_QTY.ToString();
                        if (!string.IsNullOrWhiteSpace(detail.LOT_ATTR05))
                        {
                            decimal pageSizes = 0;
                            decimal pageSizei = 0;
                            // TO_LOT_ATTR05 values that do not parse count as 0, and the parent's
                            // value is only summed when its own value is positive.
                            decimal.TryParse(detail.TO_LOT_ATTR05, out pageSizes);
                            decimal.TryParse(ddinfo.TO_LOT_ATTR05, out pageSizei);
                            if (pageSizes > 0)
                            {
                                detail.TO_LOT_ATTR05 = CommonMethod.GetDecPlus(new decimal?[] { pageSizes, pageSizei }).ToString();
                            }
                        }
                        // Parent update and child delete commit together for each GUID, so a
                        // failure on one GUID leaves the GUIDs already done in place.
                        _repo.Update(detail);
                        _repo.Delete(ddinfo);
                        _unitofWork.Commit();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    results.Add(new SyncResult
                    {
                        DATA_ID = ddinfo.LINE_ID.ToString(),
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult
                    {
                        DATA_ID = gudi,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            // One log entry and commit for the whole call, after all GUIDs, whether or not each
            // one succeeded.
            _invcommonMethod.InventoryOperation(arrangeId, OperationType.ARRANGE, C.R("Processor_BillingVoucher_000011"),
                        C.R("Inv_000003"), C.R("Inv_000028"), false, _unity);
            _unitofWork.Commit();
            return results;
        }

        /// <summary>
        /// 修改历史记录
        /// </summary>
        /// <param name="InvArrangehist"></param>
        /// <returns></returns>
        public string DetailHistoryUpdate(List<InvArrangeDetailHistoryQueryDTO> InvArrangehist)
        {
            var msg = string.Empty;
            var user = UserContext.GetLoginUser();
            var loginId = UserContext.GetUserSessionID();
            var transaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                if (InvArrangehist.Count > 0)
                {
                    string arrangeid = InvArrangehist[0].ARRANGE_ID;
                    var arrangeorder = _repo.GetByID<inv_arrange>(arrangeid);
                    if (arrangeorder == null)
                    {
                        msg = C.R("AssetsManager_000018");
                        throw new BusinessException(msg);
                    }

                    if (!arrangeorder.ARRANGE_STATUS.Equals(InvArrangeStatus.New))
                    {
                        msg = string.Format("{0},"+C.R("Inv_000029"), arrangeid);
                        throw new BusinessException(msg);
                    }

                    var _guids = InvArrangehist.Select(s => s.GUID).Distinct().ToList();

                    // Only input rows whose GUID belongs to this order are applied; others are
                    // ignored.
                    var detailinpu = _repo.GetByQuery<inv_arrange_detail_history>(s => s.ARRANGE_ID == arrangeid
                    && _guids.Contains(s.GUID)).ToList();

                    foreach (var item in detailinpu)
                    {
                        var arrangeDetail = InvArrangehist.FirstOrDefault(f => f.GUID == item.GUID);
                        item.TO_LPN_ID = arrangeDetail.TO_LPN_ID;
                        item.TO_LOC = arrangeDetail.TO_LOC;
                        item.TO_LPN_GRID = arrangeDetail.TO_LPN_GRID;
                        item.TO_LPN_LAYER = arrangeDetail.TO_LPN_LAYER;
                        item.TO_LOT_ATTR03 = arrangeDetail.TO_LOT_ATTR03;
                        item.TO_LOT_ATTR05 = arrangeDetail.TO_LOT_ATTR05;
                        item.TO_LOT_ATTR07 = arrangeDetail.TO_LOT_ATTR07;
                        item.TO_LOT_ATTR15 = arrangeDetail.TO_LOT_ATTR15;
                        decimal avaQty = 0;
                        // The quantity changes only when TO_LOT_ATTR03 parses to a positive number
                        // and the line has a parent; otherwise only the TO_ fields change.
                        if (!string.IsNullOrEmpty(arrangeDetail.TO_LOT_ATTR03)
                            && decimal.TryParse(arrangeDetail.TO_LOT_ATTR03, out avaQty)
                            && avaQty > 0 && !string.IsNullOrEmpty(item.FROM_GUID))
                        {
                            //当整理数量不一致 回写上层数量
                            if (item.AVAILABLE_QTY != avaQty)
                            {
                                var cdetails = _repo.GetByID<inv_arrange_detail_history>(item.FROM_GUID);
                                if (cdetails != null)
                                {
                                    if (item.AVAILABLE_QTY > avaQty)
                                    {
                                        // The parent takes the difference, so the total across
                                        // parent and child stays the same. A child going from 4 to
                                        // 3 adds 1 to the parent; going from 4 to 6 takes 2 from
                                        // the parent.
                                        cdetails.AVAILABLE_QTY = CommonMethod.GetDecPlus(new decimal?[] { cdetails.AVAILABLE_QTY, CommonMethod.GetDecReduce(new decimal?[] { item.AVAILABLE_QTY, avaQty }) });
                                    }
                                    else if (item.AVAILABLE_QTY < avaQty)
                                    {
                                        cdetails.AVAILABLE_QTY = CommonMethod.GetDecReduce(new decimal?[] { cdetails.AVAILABLE_QTY, CommonMethod.GetDecReduce(new decimal?[] { avaQty, item.AVAILABLE_QTY }) });
                                    }
                                    _repo.Update(cdetails);
                                }
                                item.AVAILABLE_QTY = avaQty;
                            }

                        }
                        _repo.Update(item);
                        _unitofWork.Commit();
                    }

                    foreach (var lpninfo in InvArrangehist) //修改lpn的层级和聚成箱号
                    {
                        string to_lpn = lpninfo.TO_LPN_ID;
                        string from_lpn = lpninfo.LPN_ID;
                        // Only lines whose target LPN is filled and differs from the source touch
                        // an LPN record, and only an existing one; a missing target LPN is left to
                        // ConfirmInvArrange to create.
                        if (!CommonMethod.CheckIsNull(from_lpn) && !CommonMethod.CheckIsNull(to_lpn) && to_lpn != from_lpn)
                        {
                            var lpnInfo = _repo.GetByID<lpn>(to_lpn);
                            if (lpnInfo != null)//修改LPN层数每排
                            {
                                lpnInfo.LPN_UDF1 = lpninfo.TO_LPN_GRID;
                                lpnInfo.LPN_UDF2 = lpninfo.TO_LPN_LAYER;
                                _repo.Update(lpnInfo);
                                _unitofWork.Commit();
                            }
                        }
                    }

                    // The log entry is written before the transaction commits, so it is rolled
                    // back with the edits if anything fails.
                    _invcommonMethod.InventoryOperation(arrangeid, OperationType.ARRANGE, C.R("Processor_BillingVoucher_000011"),
                         C.R("Inv_000003"), C.R("Inv_000030"), false, _unity);
                }
                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                msg = ex.Message;
            }
            return msg;
        }
    }
}
