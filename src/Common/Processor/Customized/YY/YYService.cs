/*
 * Handles the YY warehouse operations: RF inventory moves by SKU, listing and picking stock-up
 * lines assigned to the logged-in user, and finding or receiving inbound receipts by serial number
 * or external lot. A move goes from MoveBySku, which filters available vinventory rows, into
 * MoveForRF. MoveForRF splits the quantity across those rows, saves a move order, allocates it and
 * can confirm it, and deletes the order again when a step reports an error. Stock-up picking, the
 * drug administration code lookup and SerialReceiving read their request values from the shared
 * _yyOptions field, so SetYYOptions must be called first on the same instance. StockupPick runs
 * allocation, picking and the stock-up update inside one database transaction on the shared unit
 * of work, then refreshes wave status on a background task. Some results carry extra receiptDto
 * rows, built only when a SKU's class is listed in the comma-separated setting SYS-YY-10001.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data;

using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;

using SCM.RoleManage.DTO;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WorkQueue;
using SCM.WMS7.BaseInfo.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Custom;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Customization.Jalvovik;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.ControlAuth;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Proxy.Outbound;
using SCM.WMS7.Proxy.WCS;
using SCM.WMS7.Proxy.Wakeup;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Deliver;
using SCM.WMS7.Service.Throw;
using SCM.WMS7.Service.Vas;
using SCM.WMS7.Service.Wakeup;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.Inbound;
using SCM.WMS7.Service.Common.Processor.Outbound;
using SCM.WMS7.Service.Common.Processor.Serial;

using Quantum.FrameWorkCore.CommonModels.Rules;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.Rules;
using SCM.WMS7.Service.Outbound.SalesOrder;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.Proxy.Cloud;
using SCM.WMS7.Proxy.Mobile;

namespace SCM.WMS7.Service.Common.Processor.Customized.YY
{
    public partial class YYService : BaseService
    {
        /// <summary>
        /// Work context passed to the constructor. Methods without a wh argument resolve their
        /// services and caches through it.
        /// </summary>
        IWmsWorkContext unity;
        /// <summary>
        /// Shared unit of work. StockupPick opens its transaction on this context's database and
        /// commits through it several times; SerialReceiving commits its direct serial inserts
        /// through it.
        /// </summary>
        UnitOfWork<scmwmsContext> unitOfWork;
        CrudRepositoryBase baseRepository;
        /// <summary>
        /// Warehouse configuration read once from the constructor's context.
        /// SearchVShippingStockupDetails uses it to apply area authorisation.
        /// </summary>
        WHConfigQueryDTO _wh;
        /// <summary>
        /// Request values stored by SetYYOptions. The field is null until then, so StockupPick,
        /// GetServialQtyByDrugAdministrationCode and SerialReceiving depend on that call having
        /// been made.
        /// </summary>
        private YYOptions _yyOptions;
        /// <summary>
        /// Stock-up line loaded by StockupPick. StockCheckInv and the after-commit wave update read
        /// it later, so they rely on StockupPick having set it earlier in the same call.
        /// </summary>
        private shipping_stockup_detail _shippingStockupDetail;
        OutboundCommonMethod _outboundCommonMethod;
        DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Current login user. It is fetched from the session on first access and then cached for
        /// the life of this instance.
        /// </summary>
        DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserSession.UserContext.GetLoginUser();
                }
                return _user;
            }
        }
        ReceivingProcessor _receivingProcessor;
        PutawayProcessor _putawayProcessor;
        InboundFunction _inboundfunction;
        NextNumGenService _nextNumberGenService;
        InboundCommonMethod _incommonmethod;
        InboundInfoService _inboundService;
        OutboundInfoService _outboundService;
        InvInfoService _invInfoService;

        /// <summary>
        /// Resolves the dependencies used by methods without a wh argument. MoveForRF also calls
        /// the _invInfoService resolved here, even while it takes repositories from the container
        /// resolved for its own wh argument.
        /// </summary>
        public YYService(IWmsWorkContext unity)
        {
            this.unity = unity;
            unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            baseRepository = unity.Resolve<CrudRepositoryBase>();
            _wh = CommonMethod.GetWh(unity);
            _receivingProcessor = unity.Resolve<ReceivingProcessor>();
            _inboundfunction = unity.Resolve<InboundFunction>();
            _invInfoService = unity.Resolve<InvInfoService>();
        }
        /// <summary>
        /// 对象映射
        /// </summary>
        /// <typeparam name="S"></typeparam>
        /// <typeparam name="T"></typeparam>
        /// <param name="s"></param>
        /// <param name="t"></param>
        public static void Mapping<S, T>(S s, T t)
        {
            // Copies every public instance property of s that has a non-null value onto the
            // property of the same name on t. Properties missing on t are skipped, and null source
            // values never overwrite the target. Types are read at run time, so a same-named
            // property of an incompatible type makes SetValue throw.
            System.Reflection.PropertyInfo[] sProperties = GetPropertyInfos(s.GetType());
            Type tType = t.GetType();
            foreach (System.Reflection.PropertyInfo sProperty in sProperties)
            {
                System.Reflection.PropertyInfo tProperty = tType.GetProperty(sProperty.Name);
                object value = sProperty.GetValue(s, null);
                if (tProperty != null && value != null) tProperty.SetValue(t, value, null);
            }
        }
        public static System.Reflection.PropertyInfo[] GetPropertyInfos(System.Type type)
        {
            // Returns public instance properties only, inherited public ones included. Mapping
            // therefore never copies static or non-public members.
            System.Reflection.PropertyInfo[] pis = type.GetProperties(System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.Instance);
            return pis;
        }

        /// <summary>
        /// Checks that every distinct user id exists for the logged-in user's TTID. A null or empty
        /// list returns true without a query and leaves userinfoList as it was passed. Duplicates
        /// are removed first, so ["a","a","b"] needs exactly two users back; any mismatch in the
        /// count returns false.
        /// </summary>
        private bool JudgeUserIDS(List<string> userids, ref List<DTOQueryUserInfo> userinfoList)
        {
            if (userids != null && userids.Count > 0)
            {
                userids = userids.Distinct().ToList();

                DTO_LOGIN_USER_INFO userc = UserSession.UserContext.GetLoginUser();
                var userInfosearchPar = new SearchParameters()
                {
                    PageInfo = new PageInfo()
                    {
                        CurrentPage = 1,
                        IsPaging = true,
                        PageSize = 200,
                        SortDirection = "",
                        SortField = "",
                        TotalCount = 10
                    }
                };
                // Replaces the page size of 200 set just above, so the whole user list comes back
                // in one page.
                userInfosearchPar.PageInfo.PageSize = 99999;
                userInfosearchPar.QueryModel.Items.Add(new ConditionItem() { Field = DTOQueryUserInfo.P_TTID, Value = userc.TTID, Method = QueryMethod.Equal });
                userInfosearchPar.QueryModel.Items.Add(new ConditionItem() { Field = DTOQueryUserInfo.P_UserID, Value = userids.ToArray(), Method = QueryMethod.In });
                userinfoList = SCMRoleManageClinet.GetInstance().GetUsers(userInfosearchPar);
                if (userinfoList.Count != userids.Count)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Moves available stock of one SKU to toloc. It resolves the owner when none is given,
        /// turns the scanned value into SKU ids, and narrows by lot attributes and by source
        /// location, pallet and case. It then hands the matching rows to MoveForRF and records user
        /// performance when the move succeeds.
        /// </summary>
        public YYWebApiResult MoveBySku(string fromloc, string fromlpnid, string fromcaseid, string ownerid, string skuid, LotAttributeDTO skulot, decimal qty, string toloc, string tolpnid, string tocaseid, WHConfigQueryDTO wh,List<string> userids=null)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);
            var invRepo = unity.Resolve<CrudRepository<vinventory>>();
            if (string.IsNullOrEmpty(skuid))
            {
                return new YYWebApiResult() { ERROR_MSG = C.R("VAS_000259")};
            }
            Expression<Func<vinventory, bool>> where = null;
            if (string.IsNullOrEmpty(ownerid))
            {
                // With no owner given, the SKU id must belong to exactly one owner. Two or more
                // owners return one error result and no owner returns another.
                var owner = unity.Resolve<CrudRepository<sku>>().GetByQuery(p => p.SKU_ID == skuid).Select(p =>  p.OWNER_ID).Distinct();
                if (owner.Count() > 1)
                {
                    return new YYWebApiResult() { ERROR_MSG = string.Format(C.R("VAS_000373"), skuid) };
                }
                else if (owner.Count() == 0)
                {
                    return new YYWebApiResult() { ERROR_MSG = C.R("VAS_000257") };
                }
                ownerid = owner.First();
            }
            var lotList = new List<string>();
            var skuids = new List<string>();
            var kvs = new List<object[]>();
            // The owner condition starts the filter chain. Each non-empty source value below adds
            // one more condition through ScreenListWhere, built on the previous expression.
            kvs.Add(new object[] { "OWNER_ID", ownerid });
            where = CommonMethod.ScreenListWhere<vinventory>(null, kvs, true);
            if (!string.IsNullOrEmpty(skuid))
            {
                // Maps the scanned value to SKU ids for this owner, so a barcode can select
                // several SKU ids. The inventory query below uses this list, not skuid itself.
                skuids = CommonMethod.GetSkuIDBySkuBarcode(ownerid, skuid, unity);
                // Lot filtering applies only when lot attributes were sent and CheckModelIsNull
                // accepts them. If no lot matches, the method returns an error instead of moving
                // unfiltered stock.
                if (skulot != null && CommonMethod.CheckModelIsNull<LotAttributeDTO>(skulot))
                {
                    lotList = CommonMethod.GetLotListByLotAttribute<LotAttributeDTO>(skuids, skulot, unity);
                    if (lotList.Count == 0)
                    {
                        return new YYWebApiResult() { ERROR_MSG = C.R("BaseInfoService_000034") };
                    }
                }
            }

            List<DTOQueryUserInfo> userinfoList = new List<DTOQueryUserInfo>();
            // Invalid user ids stop the move before any inventory is read. The error text includes
            // the submitted ids as JSON.
            if (!JudgeUserIDS(userids, ref userinfoList))
            {
                return new YYWebApiResult() { ERROR_MSG = C.R("WebApiService_000008") + JsonConvert.JsonSerializer(userids) };
            }

            if (!string.IsNullOrEmpty(fromloc))
            {
                // The source location is converted to its stored form before it is used as a
                // filter; MoveForRF does the same for the target location.
                fromloc = CommonMethod.CoventLoc2DbValue(fromloc, unity);
                kvs = new List<object[]>();
                kvs.Add(new object[] { "LOC", fromloc });
                where = CommonMethod.ScreenListWhere<vinventory>(where, kvs, true);
            }
            if (!string.IsNullOrEmpty(fromlpnid))
            {
                kvs = new List<object[]>();
                kvs.Add(new object[] { "LPN_ID", fromlpnid });
                where = CommonMethod.ScreenListWhere<vinventory>(where, kvs, true);
            }
            if (!string.IsNullOrEmpty(fromcaseid))
            {
                kvs = new List<object[]>();
                kvs.Add(new object[] { "CASE_ID", fromcaseid });
                where = CommonMethod.ScreenListWhere<vinventory>(where, kvs, true);
            }
            // The database query applies only owner, SKU ids and positive available quantity. The
            // location, pallet and case conditions are compiled and applied in memory afterwards.
            var invlist = invRepo.GetByQuery(p => p.OWNER_ID == ownerid && skuids.Contains(p.SKU_ID)
                && p.AVAILABLE_QTY > 0);
            invlist = invlist.Where(where.Compile()).ToList();
            if (lotList.Count > 0){
                invlist = invlist.Where(w => lotList.Contains(w.LOT)).ToList();
            }
            
            
            // Sorting by INV_QTY ascending makes MoveForRF use the smaller records first. For
            // example, with usable quantities equal to stock, rows of 3 and 5 and a move of 4 take
            // 3 from the first row and 1 from the second.
            var invQuery = Mapper.Map<List<vinventory>, List<InvQueryDTO>>(invlist).OrderBy(q => q.INV_QTY).ToList();
            // Every row gets the requested target pallet. MoveCheckSkuSys later reports it as the
            // destination pallet.
            invQuery.ForEach(p => { 
                p.TO_LPN_ID = tolpnid; 
            });
            var rst= MoveForRF(invQuery, wh.WH_GID, qty, toloc, tocaseid, tolpnid, wh);
            // Performance is recorded only for a successful move that has validated users, against
            // the new move id and the first row's SKU. A failure in that call is only logged and
            // does not change the returned result.
            if (rst.IS_OK == "Y"&&userinfoList.Count>0)
            {
                try
                {
                    unity.Resolve<BaseInfoService>().InsertUserPerformance(userinfoList, rst.DATA_ID, "", ownerid, invQuery[0].SKU_ID, "20", "MV", "RF", qty, unity);
                }catch(Exception ex)
                {
                    LogEx.LogInfo(C.R("WebApiService_000143:")+ex.Message);
                }
            }
            
            return rst;
        }

        /// <summary>
        /// Splits qty across the rows in list order and saves one RFMove order with one line per
        /// row used. It then allocates the order and, when isConfirm is "Y", confirms it. Input
        /// errors return an error result, and failures while saving delete the order and throw to
        /// the caller. Failures during allocation or confirmation delete the order and end up in
        /// the result with IS_OK "N".
        /// </summary>
        public YYWebApiResult MoveForRF(List<InvQueryDTO> list, string whgid, decimal qty, string toloc, string tocaseid, string tolpnid
            , WHConfigQueryDTO wh = null, InvMoveUDfEditDTO moveUdf = null, string isConfirm = "Y")
        {
            // An empty list or a non-positive quantity is rejected before any container is
            // resolved or any number is generated.
            if (!list.Any())
            {
                return new YYWebApiResult() { ERROR_MSG = C.R("InvInfoService_000408") };
            }

            if (qty <= 0)
            {
                return new YYWebApiResult() { ERROR_MSG = C.R("InvInfoService_000409") };
            }

            var unity = UnityTool.GetUnityContainer(ref wh);
            var baseRepository = unity.Resolve<CrudRepositoryBase>();
            string errMessage = string.Empty;
            if (!string.IsNullOrEmpty(toloc))
            {
                try
                {
                    toloc = CommonMethod.CoventLoc2DbValue(toloc, unity);
                }
                catch (Exception ex_loc)
                {
                    return new YYWebApiResult() { IS_OK = "N", ERROR_MSG = ex_loc.Message };
                }
            }
            // Keeps the requested quantity. The split loop below consumes qty, and the original
            // value is still needed for the leftover report.
            var txtmoveqty = qty;
            var totalinv = list.Sum(q => q.USABLE_QTY);

            // The total USABLE_QTY of all rows must cover the request. For example, rows of 3 and
            // 5 allow a move of at most 8, and the error shows that total.
            if (totalinv < qty)
            {
                YYWebApiResult rst = new YYWebApiResult();
                rst.ERROR_MSG = C.R("InvInfoService_000410") + "(" + totalinv + ")" + C.R("InvInfoService_000411");
                return rst;
            }
            string isWhgid = "";
            // The move id is taken from the INV_MOVE number sequence, scoped to the warehouse when
            // wh is given.
            if(wh == null)
            {
                isWhgid = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE");
            }
            else
            {
                isWhgid = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", wh.WH_GID);
            }
            // The order header takes its owner and serial control flag from the first row only.
            var ownerid = list[0].OWNER_ID;
            var owner = baseRepository.GetByID<owner>(ownerid);
            var entity = new InvMoveEditDTO()
            {
                WH_ID = whgid,
                OWNER_ID = ownerid,
                MOVE_ID = isWhgid,
                MOVE_STATUS_SC = InvMoveStatus.New,
                MOVE_MODE_SC = "RFMove",
                MOVE_TYPE_SC = "Normal",
                MOVE_REASON_SC = "Optimize",
                MOVE_DATE = DateTime.Now,
                SERIAL_CONTROL = owner.SERIAL_CONTROL,
                SKU_OWNER_ID = ownerid
            };
            if (moveUdf != null)
            {
                entity.Extend(moveUdf);
            }
            // Fills the remaining standard fields of the header before it is saved.
            AutoFillModelData(entity);
            var moveDetail = new List<InvMoveDetailEditDTO>();
            var _inboundfunction = unity.Resolve<InboundFunction>();
            int idx = 1;
            // Greedy split: each row gives the smaller of the remaining quantity and its
            // USABLE_QTY until nothing remains. With rows of 3 and 5 and qty 7 the lines move 3
            // and 4. Rows reached after that get no line, and line ids count only the rows used.
            foreach (var v in list)
            {
                if (qty > 0)
                {
                    var moveDetailItem = new InvMoveDetailEditDTO();
                    Mapper.Map(v, moveDetailItem);
                    var movePartQty = qty >= v.USABLE_QTY ? v.USABLE_QTY : qty;
                    qty = qty >= v.USABLE_QTY ? qty - v.USABLE_QTY : 0;
                    moveDetailItem.MOVE_QTY = movePartQty;
                    moveDetailItem.TO_LOC = toloc;
                    // An empty target case or pallet keeps the row's own case or pallet, so a move
                    // that gives only toloc relocates the containers whole.
                    moveDetailItem.TO_CASE_ID = string.IsNullOrEmpty(tocaseid) ? v.CASE_ID : tocaseid;
                    moveDetailItem.TO_LPN_ID = string.IsNullOrEmpty(tolpnid) ? v.LPN_ID : tolpnid;
                    moveDetailItem.MOVE_ID = isWhgid;
                    moveDetailItem.IS_SERIAL = _inboundfunction.checkSerailControl(unity, moveDetailItem.OWNER_ID, moveDetailItem.SKU_ID);
                    moveDetail.Add(moveDetailItem);
                    moveDetailItem.LINE_ID = idx++;
                }
            }
            var unitofwork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // A line whose location, pallet and case all equal its targets would move nothing. Any
            // such line throws before the order is saved; the exception goes to the caller and
            // does not become a result.
            var anySameInvs = moveDetail.Where(n => n.LOC.Equals(n.TO_LOC)
              && n.LPN_ID.Equals(n.TO_LPN_ID)
              && n.CASE_ID.Equals(n.TO_CASE_ID)).ToList().Any();
            if (anySameInvs)
            {
                throw new BusinessException(C.R("InvInfoService_000376"));
            }

            var locsids = moveDetail.Select(s => s.TO_LOC).Distinct().ToList();
            baseRepository.GetByQuery<location>(q => locsids.Contains(q.LOC));

            // Each target location is checked against the putaway location strategy for inventory
            // moves, using the line's quantity, pallet, case, SKU, key lot and move id. No handler
            // surrounds this loop, so anything the check throws reaches the caller.
            ILocationService locationServ = unity.Resolve<ILocationService>();
            foreach (var item in moveDetail)
            {
                locationServ.LocValidateCheck(item.TO_LOC
                   , LocStrategyOperationType.Putaway, LocStrategyBusinessType.InvDispMove,
                   new LocStrategyData { Qty = item.MOVE_QTY, LpnId = item.TO_LPN_ID, CaseId = item.TO_CASE_ID, SkuId = item.SKU_ID, OwnerId = item.OWNER_ID, Loc = item.TO_LOC, KeyLot = item.KEY_LOT, OrderId = item.MOVE_ID });
            }

            // Header and lines are saved separately, and their error texts are concatenated. If
            // there is any error text, the saved order is deleted by id and the combined text is
            // thrown to the caller.
            errMessage = _invInfoService.SaveInvMove(entity, wh);
            foreach (var item in _invInfoService.SaveInvMoveInfo("", moveDetail, null, "N", wh))
            {
                errMessage += item.IS_OK.Equals("Y") ? "" : item.ERROR_MSG;
            }
            if (!string.IsNullOrEmpty(errMessage))
            {
                if (!string.IsNullOrWhiteSpace(entity.MOVE_ID))
                {
                    // The id string is split on commas into single-element key arrays; one
                    // generated id gives one entry.
                    var model = entity.MOVE_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => new object[] { s }).ToList();
                    try
                    {
                        _invInfoService.DeleteInvMove(model, wh);
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError(ex);
                    }
                }

                throw new BusinessException(errMessage);
            }
            // Errors from allocation or confirmation are thrown inside this try and caught below.
            // The order is deleted and the message ends up in the returned result instead of
            // reaching the caller.
            try
            {
                _invInfoService.SaveInvMoveSerialDetal(moveDetail, unity, unitofwork);
                //分配需求并确认
                List<SyncResult> syncResults = _invInfoService.Allocate(isWhgid, wh);
                // With any isConfirm value other than "Y", the order stays allocated and
                // unconfirmed.
                if (isConfirm == "Y")
                {
                    syncResults.AddRange(_invInfoService.Confirm(isWhgid, wh));
                }
                // Only results with IS_OK "N" add to the message, joined with semicolons.
                errMessage += string.Join(";", syncResults.Where(w => w.IS_OK == "N").Select(s => s.ERROR_MSG).ToArray());
                if (!string.IsNullOrEmpty(errMessage))
                {
                    if (!string.IsNullOrWhiteSpace(entity.MOVE_ID))
                    {
                        try
                        {
                            var model = entity.MOVE_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => new object[] { s }).ToList();
                            // The stored move is loaded and reloaded before deletion, so the
                            // delete works on the state written by allocation and confirmation.
                            var invMove = baseRepository.GetByID<inv_move>(entity.MOVE_ID);
                            baseRepository.Reload(invMove);
                            _invInfoService.DeleteInvMove(model, wh);

                        }
                        catch (Exception ex)
                        {
                            LogEx.LogError(ex);
                        }
                    }

                    throw new BusinessException(errMessage);
                }
            }
            catch (Exception ex)
            {
                // This handler also receives the exception thrown just above. A failed delete is
                // only logged, and the exception message becomes the result's error.
                if (!string.IsNullOrWhiteSpace(entity.MOVE_ID))
                {
                    try
                    {
                        var model = entity.MOVE_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => new object[] { s }).ToList();
                        _invInfoService.DeleteInvMove(model, wh);
                    }
                    catch (Exception ex1)
                    {
                        LogEx.LogError(ex1);
                    }
                }
                errMessage = ex.Message;
            }
            YYWebApiResult result = new YYWebApiResult();

            // Leftover rows are reported only when the rows held more than was moved. For example,
            // 8 available and 7 moved leaves 1 to report.
            if (totalinv - txtmoveqty > 0)
            {
                result.DATA = MoveCheckSkuSys(list, txtmoveqty);
            }
            else
            {
                result.DATA = new List<receiptDto>();
            }


            // DATA_ID carries the move id only on success. DATA is filled in either case.
            if (string.IsNullOrEmpty(errMessage))
            {
                result.DATA_ID = isWhgid;
                result.IS_OK = "Y";
            }
            else
            {
                result.ERROR_MSG = errMessage;
                result.IS_OK = "N";
            }
            return result;
        }



        /// <summary>
        /// Wrapper that takes a parameter object. It converts both locations to their stored form
        /// through the constructor's context and calls the MoveBySku overload with an argument
        /// list. When moveid is set, nothing runs and null is returned.
        /// </summary>
        public YYWebApiResult MoveBySku(YYMoveBySkuParameters param, WHConfigQueryDTO wh)
        {
            YYWebApiResult result = null;
            if (!string.IsNullOrEmpty(param.fromloc))
            {
                param.fromloc = CommonMethod.CoventLoc2DbValue(param.fromloc, unity);
            }
            if (!string.IsNullOrEmpty(param.toloc))
            {
                param.toloc = CommonMethod.CoventLoc2DbValue(param.toloc, unity);
            }

            if (string.IsNullOrEmpty(param.moveid))
            {
                // skulot is converted to LotAttributeDTO, and the target location passed on is the
                // converted one.
                result = MoveBySku(param.fromloc, param.fromlpnid, param.fromcaseid, param.ownerid, param.skuid, param.skulot.ToConvertValue<SCM.WMS7.DTO.Query.LotAttributeDTO>(), param.qty, param.toloc, param.tolpnid, param.tocaseid, wh, param.userids);
            }
            if (result != null)
            {
                if (result.IS_OK == "Y")
                {
                    return result;
                }
            }
            return result;
        }
        /// <summary>
        /// When the first record's SKU class is listed in setting SYS-VELVERO-10001, returns two
        /// rows: the quantity left at the source and the quantity moved to the target pallet.
        /// </summary>
        private List<receiptDto> MoveCheckSkuSys(List<InvQueryDTO> items, decimal qtys)
        {
            // Only the first record's SKU, pallet, lot and date are reported. The quantity left is
            // the sum over all records minus the moved quantity.
            var itemts = items.FirstOrDefault();
            List<receiptDto> result = new List<receiptDto>();
            CacheSysSetting cachesetJB = new CacheSysSetting(unity);
            string meaningJB = cachesetJB.GetSetting("SYS-YY-10001")?.VALUE;
            // When the setting is missing, no rows are returned.
            if (meaningJB == null)
            {
                return result;
            }
            string[] ticketWarningJB = meaningJB.Split(',');
            var skuId = itemts.SKU_ID;
            // SKU class ids for this SKU id are gathered across all owners and compared with the
            // setting's comma-separated values as exact strings. A space after a comma therefore
            // prevents a match.
            var skuClassIds = baseRepository.GetByQuery<sku>(p => p.SKU_ID == skuId).Select(p => p.SKU_CLASS_ID).Distinct();
            var flaggedClassIds = skuClassIds.Intersect(ticketWarningJB);
            if(flaggedClassIds.Count()>0)
            {
                receiptDto receiptDtoitm = new receiptDto();
                receiptDtoitm.SKU_ID = itemts.SKU_ID;
                receiptDtoitm.SKU_NAME = itemts.SKU_NAME;
                receiptDtoitm.LPN = itemts.LPN_ID;
                receiptDtoitm.LOT = itemts.EXTERNAL_LOT;
                // For example, records of 3 and 5 with 7 moved give a source row of 1 and a target
                // row of 7.
                receiptDtoitm.QTY = (items.Sum(p => p.USABLE_QTY) - qtys).ToString();
                if(Convert.ToDecimal(receiptDtoitm.QTY) == 0)
                {
                    return result;
                }
                receiptDtoitm.VERSION_ID =itemts.LOT_ATTR03;
                // A missing receipt date is reported as default(DateTime).
                receiptDtoitm.DATE = itemts.RECEIPT_DATE.HasValue? Convert.ToDateTime(itemts.RECEIPT_DATE):new DateTime();
                result.Add(receiptDtoitm);

                receiptDto itm1re = new receiptDto();
                itm1re.SKU_ID = itemts.SKU_ID;
                itm1re.SKU_NAME = itemts.SKU_NAME;
                // The target row uses TO_LPN_ID, which MoveBySku set on every record to the
                // requested target pallet.
                itm1re.LPN = itemts.TO_LPN_ID;
                itm1re.LOT = itemts.EXTERNAL_LOT;
                itm1re.QTY = qtys.ToString();
                itm1re.VERSION_ID = itemts.LOT_ATTR03;
                itm1re.DATE = itemts.RECEIPT_DATE.HasValue ? Convert.ToDateTime(itemts.RECEIPT_DATE) : new DateTime();
                result.Add(itm1re);
            }


            return result;
        }

        /// <summary>
        /// Lists one page of stock-up assignment rows designated to the logged-in user, filtered by
        /// that user's area or location rights. Each row gets its SKU name, serial flag, code names
        /// and case/loose quantity splits. Results are ordered by priority (High, then Middle, then
        /// everything else) and then by PK_LOGICAL_LOC.
        /// </summary>
        public List<ShippingStockupDetailQueryDTOEx> SearchVShippingStockupDetails(SearchParameters stockupparameters, string packLevel)
        {
            var skuPower = UserLisenceSearch<v_shipping_stockup_assign_task>(DBKeyId.PK, stockupparameters, _wh,power:AreaAuthFilterLevel.NotLowerArea);
            BaseInfoService baseInfoService = unity.Resolve<BaseInfoService>();
            const int PriorityHigh = 1;
            const int PriorityMiddle = 2;
            const int PriorityLow = 3;
            // The designated-by filter is added to the caller's parameters object, so reusing that
            // object carries the filter along.
            stockupparameters.QueryModel.Items.Add(new ConditionItem { Field = SHIPPING_STOCKUP_DETAIL.P_DESIGNATE_BY, Value = LoginUser.UserID });
            CommonMethod.SearchAddAuthAreaOrLoc<v_shipping_stockup_assign_task>(stockupparameters, _wh, skuPower);
            var queryList = baseRepository.GetByPage<v_shipping_stockup_assign_task>(stockupparameters).ToList();

            var resList = Mapper.Map<List<v_shipping_stockup_assign_task>, List<ShippingStockupDetailQueryDTOEx>>(queryList);


            // An empty page returns an empty list before any caches or order lines are loaded.
            if (resList == null || !resList.Any())
            {
                return new List<ShippingStockupDetailQueryDTOEx>();
            }

            var shippingOrderIdList = resList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();

            // Order lines for every shipping order on the page are loaded once. Further down they
            // are summed per order and SKU.
            var shippingDetailList = baseRepository.GetByQuery<shipping_order_detail>(p => shippingOrderIdList.Contains(p.SHIPPING_ORDER_ID));

            var ownerIdList = resList.Select(s => s.OWNER_ID).Distinct().ToList();
            var skuIdList = resList.Select(s => s.SKU_ID).Distinct().ToList();

            CacheOwnerInfo ownerInfo = new CacheOwnerInfo(unity);
            ownerInfo.AddOwners(ownerIdList.ToArray());
            SysCodeSetting syscodepriority = new SysCodeSetting(SysCodeSetting.PRIORITY, unity);
            SysCodeSetting syscodestockupstatus = new SysCodeSetting(SysCodeSetting.STOCKUP_STATUS, unity);
            SysCodeSetting syscodeorderstatus = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, unity);
            // SKUs and SKU rules are loaded into the owner cache per owner before the inner loop
            // looks them up.
            foreach (var ownerItem in resList.GroupBy(g => g.OWNER_ID))
            {
                ownerInfo.AddSkus(ownerItem.Key, ownerItem.Select(p => p.SKU_ID).Distinct().ToArray());
                ownerInfo.AddSkuRules(ownerItem.Key, ownerItem.Select(p => p.SKU_ID).Distinct().ToArray());

                foreach (var skuItem in ownerItem.ToList())
                {
                    // When a pack level is given, the SKU's pack detail at that level is applied
                    // to the row through SetPackInfo before the quantity splits below are
                    // computed.
                    if (!String.IsNullOrEmpty(packLevel))
                    {
                        var skuinfo = ownerInfo.GetSku(ownerItem.Key, skuItem.SKU_ID);
                        var packdetail = baseInfoService.GetPackDetail(skuinfo.PACK_ID, packLevel, null);
                        baseInfoService.SetPackInfo<ShippingStockupDetailQueryDTOEx>(new List<ShippingStockupDetailQueryDTOEx>() { skuItem }, packdetail, null, unity);
                    }
                    skuItem.SKU_NAME = ownerInfo.GetSku(skuItem.OWNER_ID, skuItem.SKU_ID)?.SKU_NAME;
                    skuItem.IS_SERIAL = ownerInfo.GetSkuRule(skuItem.OWNER_ID, skuItem.SKU_ID)?.IS_SERIAL;
                    // Unknown or empty priorities sort together with Low.
                    if (skuItem.PRIORITY == "High")
                    {
                        skuItem.PRIORITY_SORT = PriorityHigh;
                    }
                    else if (skuItem.PRIORITY == "Middle")
                    {
                        skuItem.PRIORITY_SORT = PriorityMiddle;
                    }
                    else if (skuItem.PRIORITY == "Low")
                    {
                        skuItem.PRIORITY_SORT = PriorityLow;
                    }
                    else
                    {
                        skuItem.PRIORITY_SORT = PriorityLow;
                    }
                    skuItem.PRIORITY_NAME = syscodepriority.GetDetailName(skuItem.PRIORITY);
                    skuItem.STOCKUP_STATUS_CODE = syscodestockupstatus.GetDetailName(skuItem.STOCKUP_STATUS_SC);
                    skuItem.ORDER_STATUS_SC_NAME = syscodeorderstatus.GetDetailName(skuItem.ORDER_STATUS_SC.ToString());
                    // Quantities are split into whole cases and loose units by PACK_QTY. For
                    // stock-up 25, picked 7 and pack 6: the 18 still waiting give 3 cases and 0
                    // loose, picked gives 1 case and 1 loose, and stock-up gives 4 cases and 1
                    // loose. With PACK_QTY 0 the case count is 0 and the whole quantity counts as
                    // loose.
                    skuItem.WAITING_PICK_CASE_QTY = skuItem.PACK_QTY == 0 ? 0 : Math.Floor(CommonMethod.GetDecDivide(CommonMethod.GetDecReduce(skuItem.STOCKUP_QTY, skuItem.PICKED_QTY), skuItem.PACK_QTY));
                    skuItem.WAITING_PICK_ZERO_QTY = skuItem.PACK_QTY == 0 ? CommonMethod.GetDecReduce(skuItem.STOCKUP_QTY, skuItem.PICKED_QTY) : CommonMethod.GetDecReduce(skuItem.STOCKUP_QTY, skuItem.PICKED_QTY) % skuItem.PACK_QTY;


                    skuItem.PICK_CASE_QTY = skuItem.PACK_QTY == 0 ? 0 : Math.Floor(CommonMethod.GetDecDivide(skuItem.PICKED_QTY, skuItem.PACK_QTY));
                    skuItem.PICK_ZERO_QTY = skuItem.PACK_QTY == 0 ? skuItem.PICKED_QTY : skuItem.PICKED_QTY % skuItem.PACK_QTY;

                    // Picked quantity over all order lines with the same order and SKU, not just
                    // this stock-up line. It is split into cases and loose units the same way.
                    decimal? orderSkuPickedQty = shippingDetailList.Where(p => p.SHIPPING_ORDER_ID == skuItem.SHIPPING_ORDER_ID && p.SKU_ID == skuItem.SKU_ID).Sum(s => s.PICKED_QTY);
                    skuItem.ORDER_SKU_PICK_CASE_QTY = skuItem.PACK_QTY == 0 ? 0 : Math.Floor(CommonMethod.GetDecDivide(orderSkuPickedQty, skuItem.PACK_QTY));
                    skuItem.ORDER_SKU_PICK_ZERO_QTY = skuItem.PACK_QTY == 0 ? orderSkuPickedQty : orderSkuPickedQty % skuItem.PACK_QTY;

                    skuItem.STOCKUP_CASE_QTY = skuItem.PACK_QTY == 0 ? 0 : Math.Floor(CommonMethod.GetDecDivide(skuItem.STOCKUP_QTY, skuItem.PACK_QTY));
                    skuItem.STOCKUP_ZERO_QTY = skuItem.PACK_QTY == 0 ? skuItem.STOCKUP_QTY : skuItem.STOCKUP_QTY % skuItem.PACK_QTY;
                }
            }
            return resList.OrderBy(p => p.PRIORITY_SORT).ThenBy(k => k.PK_LOGICAL_LOC).ToList();
        }

        /// <summary>
        /// Stores the request values that StockupPick, StockCheckInv, UpdateSkuSerial's caller,
        /// GetServialQtyByDrugAdministrationCode and SerialReceiving read.
        /// </summary>
        public void SetYYOptions(YYOptions yyOptions)
        {
            _yyOptions = yyOptions;
        }

        /// <summary>
        /// Picks PICK_QTY of the stock-up line identified by SHIPPING_ORDER_ID and STOCK_LINE_ID in
        /// _yyOptions, from LOC and LPN_ID. It generates a pick detail, allocates, picks and
        /// updates the stock-up line, then writes order updates, the converge location and drug
        /// administration code links, all in one transaction. It returns the leftover stock rows
        /// from StockCheckInv and the refreshed line, or IS_OK "N" with the message after a
        /// rollback.
        /// </summary>
        public YYWebApiResult StockupPick()
        {
            // Only lines still New or PartStockup qualify, so a finished line is reported as
            // missing.
            _shippingStockupDetail = baseRepository.Get<shipping_stockup_detail>(p => p.SHIPPING_ORDER_ID == _yyOptions.SHIPPING_ORDER_ID && p.LINE_ID == _yyOptions.STOCK_LINE_ID &&
                                                                                       new List<int>
                                                                                       {
                                                                                                 (int) OrderStockupStatus.New, (int) OrderStockupStatus.PartStockup
                                                                                       }.Contains((int)p.STOCKUP_STATUS_SC));
            CheckStockupDetailExist();
            // The pick quantity may not exceed STOCKUP_QTY minus PICKED_QTY; for example, 10 and 4
            // allow up to 6. Both checks throw before the transaction opens.
            CheckPickQty(_yyOptions.PICK_QTY, _shippingStockupDetail.STOCKUP_QTY.Value - _shippingStockupDetail.PICKED_QTY.Value);
            var stockupProc = unity.Resolve<StockupProcessor>();
            var allocationProc = unity.Resolve<AllocationProcessor>();
            var pickProc = unity.Resolve<PickProcessor>();
            // The transaction is opened on the unit of work's context. The Commit calls below
            // write inside it, and the rollback undoes them if a later step fails before
            // trans.Commit.
            var trans = unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                decimal TotalAllocatedCaseQty = 0;//总的已分配箱数
                decimal TotalAllocatedZeroQty = 0;//总的已分配零数

                var shippingPickDetailsEx = new List<shipping_pick_detail>();
                // The processors share state: allocation loads the order line, stock-up and pick
                // take its Detail, and pick then works on the pick details that allocation
                // produced.
                allocationProc.SetProcessData(_shippingStockupDetail.SHIPPING_ORDER_ID, _shippingStockupDetail.ORDER_LINE_ID.GetValueOrDefault());
                stockupProc.SetProcessData(allocationProc.Detail);
                var shippingStockupDetailDto = new ShippingWaveStockupDTO
                {
                    LINE_ID = _shippingStockupDetail.LINE_ID,
                    LOC = _yyOptions.LOC,
                    LPN_ID = _yyOptions.LPN_ID,
                    ORDER_LINE_ID = _shippingStockupDetail.ORDER_LINE_ID.GetValueOrDefault(),
                    OWNER_ID = _shippingStockupDetail.OWNER_ID,
                    PICKED_QTY = _yyOptions.PICK_QTY,
                    SHIPPING_ORDER_ID = _shippingStockupDetail.SHIPPING_ORDER_ID,
                    SKU_ID = _shippingStockupDetail.SKU_ID
                };
                var enablePickDetail = stockupProc.GeneratePickDetail(
                    new List<ShippingWaveStockupDTO> { shippingStockupDetailDto });
                allocationProc.ManualExceute(enablePickDetail);
                // The allocated total is later passed to allocationProc.UpdateOrderInfo, and the
                // picked total to pickProc.UpdateOrderInfo.
                TotalAllocatedCaseQty += allocationProc.PickDetails.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault();

                // Status checks and stock-up handling are switched off for the pick step;
                // stockupProc updates the stock-up line separately below.
                pickProc.IgnoreStatus();
                pickProc.SetProcessData(allocationProc.Detail);
                pickProc.HasStockup = false;
                pickProc.ManualExceute(allocationProc.PickDetails, false, null, false);
                shippingPickDetailsEx.AddRange(pickProc.PickDetails);

                var pickedQty = pickProc.PickDetails.Sum(s => s.PICKED_QTY).GetValueOrDefault();
                TotalAllocatedZeroQty += pickedQty;
                stockupProc.SetProcessData(pickProc.Detail, null, true, true, true, true, true, true);
                // The line's PICKED_QTY is set to PICK_QTY before the line is handed to the
                // stock-up processor together with the picked total.
                _shippingStockupDetail.PICKED_QTY = _yyOptions.PICK_QTY;
                stockupProc.SetStockup(Mapper.Map<List<shipping_stockup_detail>, List<ShippingWaveStockupDTO>>(new List<shipping_stockup_detail>() { _shippingStockupDetail }));
                stockupProc.Exceute(pickedQty);
                stockupProc.ClearInventoryCache();
                allocationProc.UpdateOrderInfo(TotalAllocatedCaseQty);
                // The processors collect raw SQL for order updates. It runs on the same context
                // and therefore inside the transaction.
                if (!String.IsNullOrEmpty(allocationProc.ExecSqlStr))
                {
                    unitOfWork.DataContext.Database.ExecuteSqlRaw(allocationProc.ExecSqlStr);
                }
                // Pick-side order updates run only when something was actually picked.
                if (TotalAllocatedZeroQty > 0)
                {
                    pickProc.UpdateOrderInfo(TotalAllocatedZeroQty);
                    if (!String.IsNullOrEmpty(pickProc.ExecSqlStr))
                    {
                        unitOfWork.DataContext.Database.ExecuteSqlRaw(pickProc.ExecSqlStr);
                    }
                }
                if (shippingPickDetailsEx.Any())
                {
                    unitOfWork.DataContext.shipping_pick_detail.AddRange(shippingPickDetailsEx);
                }
                // Pick details are saved by this first commit, before UpdateOrderStatus runs.
                unitOfWork.Commit();
                allocationProc.UpdateOrderStatus();
                if (allocationProc.ShppingOperations != null && allocationProc.ShppingOperations.Any())
                {
                    unitOfWork.DataContext.shipping_operation.AddRange(pickProc.ShppingOperations);
                }

                unitOfWork.Commit();
                // After the second commit, the converge location and serial links are applied and
                // saved by a third commit, and only then is the transaction committed.
                allocationProc.SendMessageToOMS();
                UpdateShippingOrderLocConverge(_shippingStockupDetail.SHIPPING_ORDER_ID, _yyOptions.LOC_CONVERGE);
                UpdateSkuSerial(_yyOptions.DRUG_ADMINISTRATION_CODE, _shippingStockupDetail.SHIPPING_ORDER_ID, _shippingStockupDetail.ORDER_LINE_ID.Value);
                unitOfWork.Commit();
                trans.Commit();
                //出库单波次状态更新
                TaskContext task = new TaskContext();
                var _wh = unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
                new ScopedTask(() =>
                {
                    task.SetTaskContext();
                    using (var childCtx = UnityTool.GetCreateChildContainer(ref _wh))
                    {
                        try
                        {
                            
                            var childWctx = childCtx.WorkContext as IWmsWorkContext;
                            var outComm = childWctx.Resolve<OutboundCommonMethod>();
                            outComm.UpdateWaveStatus(_shippingStockupDetail.SHIPPING_ORDER_ID, null, null, childWctx);
                            
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogError($"出库线程异常：{ex}");
                        }
                    }

                }).Start();


                // Built after the commit, so it reflects the stock that remains after the pick.
                var returnResult = StockCheckInv(allocationProc);
                // Page size 1 with the order id and line id returns the refreshed line.
                // SearchVShippingStockupDetails also limits rows to the current user's designated
                // lines, so a line designated to someone else comes back null.
                SearchParameters searchParametersInfo = new SearchParameters();
                searchParametersInfo.PageInfo.CurrentPage = 1;
                searchParametersInfo.PageInfo.PageSize = 1;
                searchParametersInfo.QueryModel.Items.Add(new ConditionItem { Field = SHIPPING_ORDER_DETAIL.P_SHIPPING_ORDER_ID, Value = _shippingStockupDetail.SHIPPING_ORDER_ID });
                searchParametersInfo.QueryModel.Items.Add(new ConditionItem { Field = SHIPPING_ORDER_DETAIL.P_LINE_ID, Value = _shippingStockupDetail.LINE_ID });
                var queryResult = SearchVShippingStockupDetails(searchParametersInfo, _yyOptions.PACK_LEVEL).FirstOrDefault();
                return new YYWebApiResult
                {
                    DATA = returnResult,
                    ShippingStockupDetailQuery = queryResult,
                    IS_OK = "Y"
                };
            }
            catch (Exception ex)
            {
                // Exceptions from any step in the try, before or after trans.Commit, are turned
                // into an "N" result that carries the message.
                trans.Rollback();
                return new YYWebApiResult { IS_OK = "N", ERROR_MSG = ex.Message };
            }
            finally
            {
                trans?.Dispose();
            }
        }


        /// <summary>
        /// Lists available stock at the picked location and pallet for the picked SKU when its
        /// class is in SYS-VELVERO-10001, each record paired with a row for the picked quantity.
        /// </summary>
        private List<receiptDto> StockCheckInv(AllocationProcessor allocationProc)
        {
            // Reads available inventory for the stock-up line's owner and SKU at the LOC and
            // LPN_ID in _yyOptions. It is narrowed further by each non-empty lot of the pick
            // details.
            List<receiptDto> result = new List<receiptDto>();
            Expression<Func<vinventory, bool>> where = null;
            var kvs = new List<object[]>();
            kvs.Add(new object[] { "LOC", _yyOptions.LOC });
            kvs.Add(new object[] { "LPN_ID", _yyOptions.LPN_ID });
            where = CommonMethod.ScreenListWhere<vinventory>(null, kvs, true);
            // Each non-empty picked lot adds one LOT condition to the chain built from location
            // and pallet.
            var lot = allocationProc.PickDetails.Select(p => p.LOT);
            if (lot.Count() > 0)
            {
                foreach (var olt in lot)
                {
                    if (!string.IsNullOrEmpty(olt))
                    {
                        kvs = new List<object[]>();
                        kvs.Add(new object[] { "LOT", olt });
                        where = CommonMethod.ScreenListWhere<vinventory>(where, kvs, true);
                    }
                }
            }
            var invlist = baseRepository.GetByQuery<vinventory>(p => p.OWNER_ID == _shippingStockupDetail.OWNER_ID && p.SKU_ID == _shippingStockupDetail.SKU_ID
               && p.AVAILABLE_QTY > 0);
            // The compiled location, pallet and lot conditions are applied in memory to the owner
            // and SKU query result.
            invlist = invlist.Where(where.Compile()).ToList();
            CacheSysSetting cachesetJB = new CacheSysSetting(unity);
            // When the setting is missing, an empty list is returned.
            string meaningJB = cachesetJB.GetSetting("SYS-YY-10001")?.VALUE;
            if (meaningJB == null)
            {
                return result;
            }
            string[] ticketWarningJB = meaningJB.Split(',');
            var skuIds = invlist.Select(s => s.SKU_ID).Distinct();
            var skulist = baseRepository.GetByQuery<sku>(p => skuIds.Contains(p.SKU_ID));
            // Class ids of the SKUs found are compared with the setting's comma-separated values
            // as exact strings.
            var flaggedClassIds = skulist.Select(p => p.SKU_CLASS_ID).Distinct().Intersect(ticketWarningJB);
            if (flaggedClassIds.Count() > 0)
            {
                foreach (var item in invlist)
                {
                    if (!flaggedClassIds.Contains(skulist.FirstOrDefault(p => p.SKU_ID == item.SKU_ID)?.SKU_CLASS_ID))
                    {
                        break;
                    }
                    if (item.AVAILABLE_QTY>0)
                    {
                        // For each qualifying record, two rows are added: one with its available
                        // quantity and its pallet, and one with PICK_QTY and no pallet. Both rows
                        // share the record's lot and date.
                        receiptDto itmInv = new receiptDto();
                        itmInv.SKU_ID = item.SKU_ID;
                        itmInv.SKU_NAME = item.SKU_NAME;
                        itmInv.LOT = item.EXTERNAL_LOT;
                        itmInv.LPN = item.LPN_ID;
                        itmInv.QTY = item.AVAILABLE_QTY.ToString();
                        itmInv.VERSION_ID = item.LOT_ATTR03;
                        // Convert.ToDateTime turns a null receipt date into DateTime.MinValue.
                        itmInv.DATE = Convert.ToDateTime(item.RECEIPT_DATE);
                        result.Add(itmInv);
                        receiptDto itmRe = new receiptDto();
                        itmRe.SKU_ID = item.SKU_ID;
                        itmRe.SKU_NAME = item.SKU_NAME;
                        itmRe.LOT = item.EXTERNAL_LOT;
                        itmRe.QTY = _yyOptions.PICK_QTY.ToString();
                        itmRe.VERSION_ID = item.LOT_ATTR03;
                        itmRe.DATE = Convert.ToDateTime(item.RECEIPT_DATE);
                        result.Add(itmRe);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Links inventory serial records to an order line for a scanned drug administration code.
        /// A 20-character code is matched by CASE_ID, an existing pallet id by LPN_ID, and anything
        /// else by SERIAL_NO. An empty code or no match changes nothing; every matching record gets
        /// the order id and line id.
        /// </summary>
        private void UpdateSkuSerial(string drugAdministrationCode, string orderId, decimal orderLineId)
        {
            if (string.IsNullOrEmpty(drugAdministrationCode))
            {
                return;
            }

            var queryItems = new QueryModel();
            if (drugAdministrationCode.Length == 20)
            {
                queryItems.Items.Add(new ConditionItem {  Field = DbTableFieldHelper.GetFieldName<inv_serial>(k=>k.CASE_ID) , Value = drugAdministrationCode});
            }
            else if (baseRepository.Get<lpn>(p => p.LPN_ID == drugAdministrationCode) != null)
            {
                queryItems.Items.Add(new ConditionItem { Field = DbTableFieldHelper.GetFieldName<inv_serial>(k => k.LPN_ID), Value = drugAdministrationCode });
            }
            else
            {
                queryItems.Items.Add(new ConditionItem { Field = DbTableFieldHelper.GetFieldName<inv_serial>(k => k.SERIAL_NO), Value = drugAdministrationCode });
            }

            // The single condition is applied through the framework's QueryModel Where on a
            // queryable over all inv_serial rows.
            var invSerialList = baseRepository.GetQueryableByQuery<inv_serial>(p => true).Where(queryItems).ToList();
            if (invSerialList == null || !invSerialList.Any())
            {
                return;
            }

            foreach (var invSerial in invSerialList)
            {
                invSerial.SHIPPING_ORDER_ID = orderId;
                invSerial.ORDER_LINE_ID = orderLineId;
                // Updates go through the repository, and StockupPick's following Commit writes
                // them.
                baseRepository.Update(invSerial);
            }
        }



        /// <summary>
        /// Sets the converge location on this order and on other open orders for the same trailer
        /// due no later than its ship date plus the hours in SYS-VELVERO-10001.
        /// </summary>
        private void UpdateShippingOrderLocConverge(string orderId, string locConverge)
        {
            // Returns early when the order is missing, already has a converge location, has no
            // usable request ship date, or its transport has no trailer number.
            var shippingOrder = baseRepository.Get<shipping_order>(p => p.SHIPPING_ORDER_ID == orderId);
            var shippingTransport = baseRepository.Get<shipping_transport>(p => p.SHIPPING_ORDER_ID == orderId);
            if (shippingOrder == null || !string.IsNullOrEmpty(shippingOrder.LOC_CONVERGE) || 
                shippingOrder.REQUEST_SHIP_DATE == null || shippingOrder.REQUEST_SHIP_DATE == DateTime.MinValue ||
                string.IsNullOrEmpty(shippingTransport?.TRAILER_NUMBER)) {
                return;
            }

            // Takes a named lock with the NoWait condition for the current warehouse before it
            // reads and changes orders.
            using (FunctionStatusProxyService.QuantumLockManagerProxy manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("StockupPickUpdateLocConverge", LoginUser.UserID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                manager.SetWhId(CommonMethod.GetWhGid(unity));
                manager.Lock();
                CacheSysSetting cs = new CacheSysSetting(unity);
                var sysSetting = cs.GetSetting("SYS-YY-10001");
                // The setting value is read as a number of hours, and a missing or non-numeric
                // value means 0. For example, a ship date of 08:00 with value 4 includes open
                // orders due by 12:00.
                double hours = double.TryParse(sysSetting?.VALUE, out var parsedHours) ? parsedHours : 0;
                var minDate = shippingOrder.REQUEST_SHIP_DATE.Value.AddHours(hours);
                // Matches orders that are New or PartPicked, on the same trailer, and due by that
                // time.
                var queryList = baseRepository.GetByQuery<v_shipping_list>(p =>
                        p.REQUEST_SHIP_DATE <= minDate && new List<int>{(int)OrderStatus.New, (int)OrderStatus.PartPicked}.Contains(p.ORDER_STATUS_SC) &&
                        p.TRAILER_NUMBER == shippingTransport.TRAILER_NUMBER);
                // When nothing matches, the method returns and this order is left unchanged as
                // well.
                if (queryList == null || !queryList.Any())
                {
                    return;
                }
                var shippingOrderIdList = queryList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
                // The current order is added explicitly, whatever its own status.
                shippingOrderIdList.Add(shippingOrder.SHIPPING_ORDER_ID);
                var shippingOrderList = baseRepository.GetByQuery<shipping_order>(p =>
                    shippingOrderIdList.Contains(p.SHIPPING_ORDER_ID));
                foreach (var shippingOrderItem in shippingOrderList)
                {
                    // No explicit Update call is made here; StockupPick commits after this method
                    // returns.
                    shippingOrderItem.LOC_CONVERGE = locConverge;
                }
            }
        }

        private void CheckPickQty(decimal pickQty, decimal canPickQty)
        {
            // An equal quantity is allowed; only a larger one throws.
            if (pickQty > canPickQty)
            {
                throw new BusinessException(C.R("拣货数量大于订单数量"));
            }
        }

        private void CheckStockupDetailExist()
        {
            // Throws when StockupPick found no line in a qualifying status.
            if (_shippingStockupDetail == null)
            {
                throw new BusinessException(C.R("备货明细不存在或已备货完成"));
            }
        }

        /// <summary>
        /// Converts the scanned code in _yyOptions into pick quantities; the code must exist as a
        /// SERIAL_NO in inv_serial or the method throws. A 20-character code counts as one case,
        /// and anything that is not a known pallet id counts as one loose unit.
        /// </summary>
        public ShippingStockupDetailQueryDTOEx GetServialQtyByDrugAdministrationCode()
        {
            var pickQty = 1;
            var lpnSerialData = baseRepository.Get<inv_serial>(p => p.SERIAL_NO == _yyOptions.DRUG_ADMINISTRATION_CODE);
            if (lpnSerialData == null)
            {
                throw new BusinessException(C.R("药监码"+_yyOptions.DRUG_ADMINISTRATION_CODE+ "不存在"));
            }

            var item = new ShippingStockupDetailQueryDTOEx();
            if (_yyOptions.DRUG_ADMINISTRATION_CODE.Length == 20)
            {
                item.PICK_CASE_QTY = pickQty;
                item.PICK_ZERO_QTY = 0;
            }
            else if (baseRepository.Get<lpn>(p => p.LPN_ID == _yyOptions.DRUG_ADMINISTRATION_CODE) != null)
            {

                // For a pallet id, the serial record's PACK_QTY is split by CASE_PACK_QTY. For
                // example, 50 and 12 give 4 cases and 2 loose; with CASE_PACK_QTY 0 everything is
                // loose.
                item.PICK_CASE_QTY = _yyOptions.CASE_PACK_QTY == 0 ? 0 : Math.Floor(CommonMethod.GetDecDivide(lpnSerialData.PACK_QTY, _yyOptions.CASE_PACK_QTY));
                item.PICK_ZERO_QTY = _yyOptions.CASE_PACK_QTY == 0 ? lpnSerialData.PACK_QTY : lpnSerialData.PACK_QTY % _yyOptions.CASE_PACK_QTY;
            }
            else
            {
                item.PICK_CASE_QTY = 0;
                item.PICK_ZERO_QTY = pickQty;
            }
            return item;
        }

        /// <summary>
        /// 通过序列号查询收货单据
        /// </summary>
        public LpnReceivingReceiptData SearchReceiptBySerial(string serialNo)
        {
            List<receipt_serial_detail> serialDetail = null;
            // All receipt serial detail rows with this serial are taken. The receipt, SKU, lot and
            // pallet come from the first row, and the line ids come from all rows of that receipt.
            var query = baseRepository.GetQueryableByQuery<receipt_serial_detail>(q => true);
            QueryModel queryModel = new QueryModel { Items = new List<ConditionItem> { new ConditionItem("SERIAL_NO", QueryMethod.Equal, serialNo) } };
            if (query.Where(queryModel).Any())
            {
                serialDetail = query.Where(queryModel).ToList();
            }
            else
            {
                throw new BusinessException(C.R("不存在此序列号，请使用外部批号查询"));
            }

            var first = serialDetail.First();
            var receiptId = first.RECEIPT_ID;

            var lineids=serialDetail.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
            var receiptData = baseRepository.GetByID<receipt>(receiptId);
            var receiptDetailQuery = baseRepository.GetByQuery<receipt_detail>(q=>q.RECEIPT_ID==receiptId && lineids.Contains(q.LINE_ID));
            var skuIds = receiptDetailQuery.Select(s=>s.SKU_ID).Distinct().ToList();
            var skuData = baseRepository.GetByQuery<sku>(q=>q.OWNER_ID==receiptData.OWNER_ID && skuIds.Contains(q.SKU_ID));
            var packIds = skuData.Select(s => s.PACK_ID).Distinct().ToList();
            var packDetailList= baseRepository.GetByQuery<pack_detail>(q => packIds.Contains(q.PACK_ID));
            // Units per package for each SKU come from its pack level "3" detail with a positive
            // PACK_QTY. SKUs without such a detail, and SKUs missing from the map, use 1.
            var skuPackDic=skuData.ToDictionary(k => k.SKU_ID, v => packDetailList.Any(w => w.PACK_ID == v.PACK_ID && w.PACK_LEVEL == "3" && w.PACK_QTY > 0) ? packDetailList.First(w => w.PACK_ID == v.PACK_ID && w.PACK_LEVEL == "3").PACK_QTY.GetValueOrDefault() : 1);
            var receiptstatus = new SysCodeSetting(SysCodeSetting.RECEIPT_STATUS, unity);
            var receiptTypeEnum = new SysCodeSetting(SysCodeSetting.RECEIPT_TYPE, unity);
            // Shared out variable for the TryParse calls in the surplus sums.
            var temp = -1m;

            // Package totals divide each line by its SKU's pack size, and Math.Floor applies to
            // the summed fractions. Lines of 25 and 25 with pack 12 give floor(4.17)=4 packages,
            // while the remainders give 1+1=2 bulk. Surplus comes from RECEIPT_SERIAL_UDF1 of the
            // serial rows, and unparseable values or values of -1 or less count as 0.
            return new LpnReceivingReceiptData
            {
                SERIAL_NO = first.SERIAL_NO,
                EXTERNAL_LOT = first.EXTERNAL_LOT,
                LPN_ID = CommonMethod.CheckIsNull(first.LPN_ID)?null:first.LPN_ID,  // Lpn 为在入库时的托盘号，只有入库上架后才需要用到
                RECEIPT_ID = first.RECEIPT_ID,
                LINE_IDS = receiptDetailQuery.Select(s=>s.LINE_ID).ToList(),
                EXTERNAL_RECEIPT_ID = receiptData.EXTERNAL_RECEIPT_ID,
                RECEIPT_STATUS_SC = receiptData.RECEIPT_STATUS_SC,
                RECEIPT_STATUS_SC_DESCR = receiptstatus.GetDetailName(receiptData.RECEIPT_STATUS_SC.ToString()),
                RECEIPT_TYPE_SC = receiptData.RECEIPT_TYPE_SC,
                RECEIPT_TYPE_SC_DESCR = receiptTypeEnum.GetDetailName(receiptData.RECEIPT_TYPE_SC),
                EXPECTED_PACK_QTY = Math.Floor(receiptDetailQuery.Sum(s => s.EXPECTED_QTY == null?0:(s.EXPECTED_QTY/(skuPackDic.ContainsKey(s.SKU_ID)?skuPackDic[s.SKU_ID]:1)).GetValueOrDefault())),
                EXPECTED_BULK_QTY = receiptDetailQuery.Sum(s => s.EXPECTED_QTY == null? 0 : (s.EXPECTED_QTY % (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).GetValueOrDefault()),
                RECEIVED_PACK_QTY = Math.Floor(receiptDetailQuery.Sum(s => s.RECEIVED_QTY == null ? 0 : (s.RECEIVED_QTY / (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).GetValueOrDefault())),
                RECEIVED_BULK_QTY = receiptDetailQuery.Sum(s => s.RECEIVED_QTY == null ? 0 : (s.RECEIVED_QTY % (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).GetValueOrDefault()),
                PACK_QTY = skuPackDic.ContainsKey(first.SKU_ID)?skuPackDic[first.SKU_ID]:1,
                SURPLUS_RECEIVED_PACK_QTY = Math.Floor(serialDetail.Sum(s => (decimal.TryParse(s.RECEIPT_SERIAL_UDF1,out temp) && temp >-1?temp:0) / (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1))),
                SURPLUS_RECEIVED_BULK_QTY = serialDetail.Sum(s => (decimal.TryParse(s.RECEIPT_SERIAL_UDF1,out temp) && temp >-1?temp:0) % (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)),
            };
        }
        /// <summary>
        /// 通过外部批号查询收货单据
        /// </summary>
        public LpnReceivingReceiptData SearchReceiptByExtLot(string extlot)
        {
            // Receipt lines come from every receipt_detail_lot row with this external lot. The
            // receipt, SKU and lot come from the first row.
            var externalLotList= baseRepository.GetByQuery<receipt_detail_lot>(q => q.EXTERNAL_LOT == extlot);
            if (externalLotList == null || !externalLotList.Any())
            {
                throw new BusinessException(C.R("请检查输入的外部批号是否正确"));
            }

            var detaiLot = externalLotList.First();
            var receiptId = detaiLot.RECEIPT_ID;
            var lineids = externalLotList.Select(s => s.LINE_ID).Distinct().ToList();
            var receiptData = baseRepository.GetByID<receipt>(receiptId);
            // Only lines of the first row's receipt are used, even if the lot appears on other
            // receipts.
            var receiptDetailQuery = baseRepository.GetByQuery<receipt_detail>(q => q.RECEIPT_ID == receiptId && lineids.Contains(q.LINE_ID));
            var skuIds = receiptDetailQuery.Select(s => s.SKU_ID).ToList();
            var skuData = baseRepository.GetByQuery<sku>(q => q.OWNER_ID == receiptData.OWNER_ID && skuIds.Contains(q.SKU_ID));
            var packIds = skuData.Select(s => s.PACK_ID).Distinct().ToList();
            var packDetailList = baseRepository.GetByQuery<pack_detail>(q => packIds.Contains(q.PACK_ID));
            var skuPackDic = skuData.ToDictionary(k => k.SKU_ID, v => packDetailList.Any(w => w.PACK_ID == v.PACK_ID && w.PACK_LEVEL == "3" && w.PACK_QTY > 0) ? packDetailList.First(w => w.PACK_ID == v.PACK_ID && w.PACK_LEVEL == "3").PACK_QTY.GetValueOrDefault() : 1);
            var receiptstatus = new SysCodeSetting(SysCodeSetting.RECEIPT_STATUS, unity);
            var receiptTypeEnum = new SysCodeSetting(SysCodeSetting.RECEIPT_TYPE, unity);

            // Here the surplus is EXPECTED_QTY minus RECEIVED_QTY per line, split the same way;
            // for example, 30 expected and 5 received with pack 12 give 2 packages and 1 bulk. A
            // null on either side makes that line count 0. The pallet is taken from the first
            // receipt line.
            return new LpnReceivingReceiptData
            {
                EXTERNAL_LOT = detaiLot.EXTERNAL_LOT,
                RECEIPT_ID = detaiLot.RECEIPT_ID,
                LPN_ID = CommonMethod.CheckIsNull(receiptDetailQuery.First().LPN_ID) ? null : receiptDetailQuery.First().LPN_ID,  // Lpn 为在入库时的托盘号，只有入库上架后才需要用到
                LINE_IDS = receiptDetailQuery.Select(s => s.LINE_ID).ToList(),
                EXTERNAL_RECEIPT_ID = receiptData.EXTERNAL_RECEIPT_ID,
                RECEIPT_STATUS_SC = receiptData.RECEIPT_STATUS_SC,
                RECEIPT_STATUS_SC_DESCR = receiptstatus.GetDetailName(receiptData.RECEIPT_STATUS_SC.ToString()),
                RECEIPT_TYPE_SC = receiptData.RECEIPT_TYPE_SC,
                RECEIPT_TYPE_SC_DESCR = receiptTypeEnum.GetDetailName(receiptData.RECEIPT_TYPE_SC),
                EXPECTED_PACK_QTY = Math.Floor(receiptDetailQuery.Sum(s => s.EXPECTED_QTY == null ? 0 : (s.EXPECTED_QTY / (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).GetValueOrDefault())),
                EXPECTED_BULK_QTY = receiptDetailQuery.Sum(s => s.EXPECTED_QTY == null ? 0 : (s.EXPECTED_QTY % (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).GetValueOrDefault()),
                RECEIVED_PACK_QTY = Math.Floor(receiptDetailQuery.Sum(s => s.RECEIVED_QTY == null ? 0 : (s.RECEIVED_QTY / (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).GetValueOrDefault())),
                RECEIVED_BULK_QTY = receiptDetailQuery.Sum(s => s.RECEIVED_QTY == null ? 0 : (s.RECEIVED_QTY % (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).GetValueOrDefault()),
                PACK_QTY = skuPackDic.ContainsKey(detaiLot.SKU_ID) ? skuPackDic[detaiLot.SKU_ID] : 1,
                SURPLUS_RECEIVED_PACK_QTY = Math.Floor(receiptDetailQuery.Sum(s => ((s.EXPECTED_QTY - s.RECEIVED_QTY) / (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).GetValueOrDefault())),
                SURPLUS_RECEIVED_BULK_QTY = receiptDetailQuery.Sum(s => ((s.EXPECTED_QTY - s.RECEIVED_QTY) % (skuPackDic.ContainsKey(s.SKU_ID) ? skuPackDic[s.SKU_ID] : 1)).GetValueOrDefault()),
            };
        }

        /// <summary>
        /// 序列号收货
        /// </summary>
        /// <returns></returns>
        private List<receiptDto> SerialReceiving()
        {
            // Receives serials for receipt RECEIPT_ID from the value scanned in SERIAL_NO. The
            // value is tried first as a pallet id, then as a case id, then as a single serial.
            // Item serials are received through ReceiptSerialService; container-level records are
            // written straight to inv_serial.
            var serialReceivingReceiptDataList = new List<receiptDto>();
            var serialDetailReceivingData = baseRepository.GetByQuery<receipt_serial_detail>(p => p.LPN_ID == _yyOptions.SERIAL_NO && p.RECEIPT_ID==_yyOptions.RECEIPT_ID);
            var lpnSerialList = new List<receipt_serial_detail>();
            var caseSerialList = new List<receipt_serial_detail>();
            var skuSerialNoList = new List<string>();
            if (serialDetailReceivingData != null && serialDetailReceivingData.Any())
            {
                // For a pallet scan, rows whose serial differs from the pallet id are items to
                // receive. Rows whose serial equals the pallet id are the pallet's own records.
                lpnSerialList = serialDetailReceivingData.Where(p => p.SERIAL_NO != p.LPN_ID).ToList();
                caseSerialList = serialDetailReceivingData.Where(p => p.SERIAL_NO == p.LPN_ID).ToList();
            }
            else
            {
                serialDetailReceivingData = baseRepository.GetByQuery<receipt_serial_detail>(p => p.CASE_ID == _yyOptions.SERIAL_NO && p.RECEIPT_ID == _yyOptions.RECEIPT_ID);
                if (serialDetailReceivingData != null && serialDetailReceivingData.Any())
                {
                    // For a case scan, rows with a case id different from their own serial are
                    // items. The remaining rows, whose serials are not item serials, are the
                    // case's own records.
                    lpnSerialList = serialDetailReceivingData.Where(p => !string.IsNullOrEmpty(p.CASE_ID) && p.CASE_ID != p.SERIAL_NO).ToList();
                    skuSerialNoList = lpnSerialList?.Select(p => p.SERIAL_NO).Distinct().ToList()??new List<string>();
                    caseSerialList = serialDetailReceivingData.Where(p => !skuSerialNoList.Contains(p.SERIAL_NO)).ToList();
                }
                else
                {
                    // A direct serial match fills only the item list and leaves no container
                    // records.
                    lpnSerialList = baseRepository.GetByQuery<receipt_serial_detail>(p => p.SERIAL_NO == _yyOptions.SERIAL_NO && p.RECEIPT_ID == _yyOptions.RECEIPT_ID);
                }
            }
            // Serials already in this receipt's receiving history are dropped, so rescanning a
            // pallet receives only what is left. If nothing is left, the method throws.
            var receivingSerialNoList = baseRepository.GetQueryableByQuery<receipt_serial_detail_history>(p => p.RECEIPT_ID == _yyOptions.RECEIPT_ID).Select(p => p.SERIAL_NO).Distinct().ToList();
            lpnSerialList = lpnSerialList.Where(p => !receivingSerialNoList.Contains(p.SERIAL_NO)).ToList();
            if (lpnSerialList == null || !lpnSerialList.Any())
            {
                throw new BusinessException(C.R("根据序列号" + _yyOptions.SERIAL_NO + "未查询到有效序列号"));
            }
            var receivingData = baseRepository.Get<receipt>(p => p.RECEIPT_ID == _yyOptions.RECEIPT_ID);
            var receipSerialDetailData = new List<ReceiptSerialDetailHistoryEditDTO>();
            foreach (var item in lpnSerialList)
            {
                var skuSerialItemData = new ReceiptSerialDetailHistoryEditDTO();
                Mapper.Map<receipt_serial_detail, ReceiptSerialDetailHistoryEditDTO>(item, skuSerialItemData);
                // Each item is received onto the pallet in _yyOptions.LPN_ID, with the receipt's
                // owner.
                skuSerialItemData.LPN_ID = _yyOptions.LPN_ID;
                skuSerialItemData.OWNER_ID = receivingData.OWNER_ID;
                receipSerialDetailData.Add(skuSerialItemData);
            }

            if (receipSerialDetailData != null && receipSerialDetailData.Any())
            {
                var serialItemReceiving = unity.Resolve<Service.Common.Processor.Serial.ReceiptSerialService>();
                // The whole batch is processed under the first item's SKU.
                serialItemReceiving.SetProcessData(_yyOptions.RECEIPT_ID, receivingData.OWNER_ID, lpnSerialList.First().SKU_ID);
                serialItemReceiving.SetProcessData(receipSerialDetailData);
                var returnReceiptData = serialItemReceiving.SaveReceiptSerialAndReceiving("NoSerialHistoryReceiving");
                // The rows returned by the serial receiving are turned into the returned list
                // through CheckSkuSys.
                serialReceivingReceiptDataList = CheckSkuSys(returnReceiptData);
            }



            if (caseSerialList == null || !caseSerialList.Any())
            {
                return serialReceivingReceiptDataList;
            }
            var caseSerialNoList = caseSerialList?.Select(p => p.SERIAL_NO).Distinct().ToList();
            // Container serials already present in inv_serial are skipped, so repeated scans do
            // not insert them twice.
            var existSerialNoList = baseRepository.GetQueryableByQuery<inv_serial>(p => caseSerialNoList.Contains(p.SERIAL_NO)).Select(s => s.SERIAL_NO).Distinct().ToList();
            if (existSerialNoList != null && existSerialNoList.Any())
            {
                caseSerialList = caseSerialList.Where(p => !existSerialNoList.Contains(p.SERIAL_NO)).ToList();
            }
            if (caseSerialList == null || !caseSerialList.Any())
            {
                return serialReceivingReceiptDataList;
            }
            var caseSerialReceivingData = new List<ReceiptSerialDetailHistoryEditDTO>();
            foreach (var item in caseSerialList)
            {
                var skuSerialItemData = new ReceiptSerialDetailHistoryEditDTO();
                Mapper.Map<receipt_serial_detail, ReceiptSerialDetailHistoryEditDTO>(item, skuSerialItemData);
                skuSerialItemData.LPN_ID = _yyOptions.LPN_ID;
                skuSerialItemData.OWNER_ID = receivingData.OWNER_ID;
                caseSerialReceivingData.Add(skuSerialItemData);
            }


            // The remaining container records are mapped to inv_serial with status New and an RF
            // receiving source, then inserted in one batch and committed.
            var saveToInv = new List<inv_serial>();
            Mapper.Map(caseSerialReceivingData, saveToInv);
            saveToInv.ForEach(n =>
            {
                n.SERIAL_STATUS = CommonStatus.New;
                n.SERIAL_FROM = C.R("RF收货");
            });
            baseRepository.BatchInsert(saveToInv.ToArray());
            unitOfWork.Commit();
            return serialReceivingReceiptDataList;
        }

        /// <summary>
        /// 明细收货
        /// </summary>
        /// <returns></returns>
        private List<receiptDto> DetailReceiving(List<receipt_detail> details, ReceiptDetailHistoryDto skuItem)
        {
            // Receives the quantity in skuItem on the first receipt line that can take it, through
            // the receiving processor. The lot rows of the whole receipt are loaded once for all
            // lines.
            var receiptId = details.First().RECEIPT_ID;
            var saveToInv = new List<ReceiptDetailHistoryEditDTO>();
            var detailLotInfoQueryData = baseRepository.GetByQuery<receipt_detail_lot>(q => q.RECEIPT_ID == receiptId);
            foreach (var detailitem in details)
            {
                // The processor is bound to each line examined, so the last line examined is the
                // one Exceute works on.
                _receivingProcessor.SetProcessData(detailitem);
                // Every line examined needs a lot row with the same LINE_ID; otherwise First
                // throws InvalidOperationException.
                var result = GenerateRecevingByDetails(detailitem, detailLotInfoQueryData.First(f => f.LINE_ID == detailitem.LINE_ID), skuItem);
                // GenerateRecevingByDetails sets skuItem.RECEIVED_QTY to zero when it passes a
                // line over.
                if (skuItem.RECEIVED_QTY <= 0)
                {
                    continue;
                }

                saveToInv.AddRange(result);
                // Only one line is received per call.
                break;
            }
            if (!saveToInv.Any())
            {
                // Throws when no line accepted the quantity.
                throw new BusinessException(C.R("未查询到可收货的收货明细"));
            }
            _receivingProcessor.Exceute(saveToInv);
            return CheckSkuSys(saveToInv);
        }

        /// <summary>
        /// 按收货明细生成收货数据
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GenerateRecevingByDetails(receipt_detail detail, receipt_detail_lot lotData,
            ReceiptDetailHistoryDto skuItem)
        {
            // Builds a history row from the line and its lot. If that row's quantity exceeds the
            // request, the request in skuItem is zeroed so the caller skips the line; otherwise
            // the row takes the requested quantity. For example, a built quantity of 10 against a
            // request of 4 skips the line, while 3 against 4 receives 4.
            var item = _inboundfunction.GenerateReceiptDetailHistory(detail, lotData);
            if (item.RECEIVED_QTY > skuItem.RECEIVED_QTY)
            {
                skuItem.RECEIVED_QTY = 0;
            }
            else
            {
                item.RECEIVED_QTY = skuItem.RECEIVED_QTY;
            }
            // A non-empty pallet or external lot from the scan replaces the line's value.
            if (!CommonMethod.CheckIsNull(skuItem.LPN_ID))
            {
                item.LPN_ID = skuItem.LPN_ID;
            }
            if (!CommonMethod.CheckIsNull(skuItem.EXTERNAL_LOT))
            {
                item.EXTERNAL_LOT = skuItem.EXTERNAL_LOT;
            }
            return new List<ReceiptDetailHistoryEditDTO> { item };
        }
    }
}
