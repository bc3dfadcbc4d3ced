using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebApi.Models;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework.WebApp;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
#if CANNOT_COMPILE // never called; CancelDetailAllocate(moveId, picks, flag) is written nowhere in the tree
        /// <summary>
        /// 取消隔离库存
        /// 业务逻辑
        /// 根据序列号ID取消库存隔离
        /// 已经移动到库存中
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="reason"></param>
        /// <param name="resonDes"></param>
        public void CancelIsolateInvSerials(string ids, string reason, string resonDes)
        {
            var idList = ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            var invSerialList = _repo.GetByQuery<inv_serial>(c => idList.Contains(c.SERIAL_GUID), true);

            if (invSerialList.Any(c => c.SERIAL_STATUS != Convert.ToInt32(SerialStatus.Fregn) || string.IsNullOrEmpty(c.SERIAL_UDF1)))
            {
                throw new BusinessException(C.R(""));
            }

            var invServ = _unity.Resolve<InvInfoService>();

            var moveIds = invSerialList.Where(c => !string.IsNullOrEmpty(c.SERIAL_UDF2)).Select(c => c.SERIAL_UDF2).Distinct().ToList();
            _repo.GetByQuery<inv_move_detail>(c => moveIds.Contains(c.MOVE_ID), true);
            var allPickDetails = _repo.GetByQuery<inv_move_pick_detail>(c => moveIds.Contains(c.MOVE_ID), true);
            var serialNos = invSerialList.Select(c => c.SERIAL_NO).ToList();
            var serialDetails = _repo.GetByQuery<inv_move_serial_detail>(c => moveIds.Contains(c.MOVE_ID) && serialNos.Contains(c.SERIAL_NO), true).GroupBy(c => c.MOVE_ID).ToDictionary(c => c.Key, x => x.ToList()).ToList();

            var invMoves = _repo.GetByIDs<inv_move>(c => c.MOVE_ID, moveIds);

            var invFunction = _unity.Resolve<InvFunction>();
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    foreach (var item in serialDetails)
                    {
                        var itemLineIds = item.Value.Select(c => c.LINE_ID).Distinct().ToList();
                        var relatedPickDetails = allPickDetails.Where(c => c.MOVE_ID == item.Key && itemLineIds.Contains(c.LINE_ID) && c.MOVE_STATUS_SC == (int)InvMoveStatus.ReadyToMove && c.MOVE_QTY > 0).ToList();

                        //还原库存占用
                        CancelDetailAllocate(item.Key, relatedPickDetails, true);
                        _repo.Delete<inv_move_serial_detail>(d => item.Key == d.MOVE_ID && itemLineIds.Contains(d.LINE_ID));//删除查询到的耗材信息
                        _repo.Delete<inv_move_detail>(d => item.Key == d.MOVE_ID && itemLineIds.Contains(d.LINE_ID) && d.MOVE_STATUS_SC == (int)InvMoveStatus.ReadyToMove);//删除查询到的主表信息

                        _invCommonMethod.InventoryOperation(item.Key, OperationType.MOVE, C.R("成功"), C.R("库存移动"), C.R("库存移动明细删除"));
                        _unitofWork.Commit();
                        UpdateInvMoveStatus(item.Key);
                        var moveDetails = _repo.GetQueryableByQuery<inv_move_detail>(c => c.MOVE_ID == item.Key).Any();
                        if (!moveDetails)
                        {
                            UpdateInvMoveStatus(item.Key, InvMoveStatus.Closed);
                            _invCommonMethod.InventoryOperation(item.Key, OperationType.MOVE, C.R("BaseInfoService_000302"), C.R("InvInfoService_000357"), C.R("InvInfoService_000390"));
                            _unitofWork.Commit();
                        }
                    }
                    invSerialList.ForEach(c =>
                    {
                        c.SERIAL_STATUS = Convert.ToInt32(c.SERIAL_UDF1);
                        c.SERIAL_UDF1 = string.Empty;
                        c.SERIAL_UDF2 = string.Empty;
                        c.SERIAL_UDF3 = _user.UserID;
                        c.SERIAL_UDF4 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        c.SERIAL_UDF5 = reason;
                        c.SERIAL_UDF6 = resonDes;
                    });
                    _unitofWork.Commit();
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception sqlEx)
                    {
                        LogEx.LogDebug(sqlEx.Message);
                    }
                    throw;
                }
            }
        }
#endif

        /// <summary>
        /// 拼接serial detail
        /// </summary>
        /// <param name="tempInvList"></param>
        /// <returns></returns>
        public List<inv_move_serial_detail> BuildSerialDetail(List<inv_move_detail> tempInvList)
        {
            List<inv_move_serial_detail> serialDetails = new List<inv_move_serial_detail>();
            foreach (inv_move_detail detail in tempInvList)
            {
                var tempModel = new inv_move_serial_detail()
                {
                    GUID = CommonMethod.GenerateGUID(),
                    LINE_ID = detail.LINE_ID,
                    CASE_ID = detail.CASE_ID,
                    LPN_ID = detail.LPN_ID,
                    TO_LPN_ID = detail.TO_LPN_ID,
                    TO_CASE_ID = detail.TO_CASE_ID,
                    TO_LOC = detail.TO_LOC,
                    LOC = detail.LOC,
                    SKU_ID = detail.SKU_ID,
                    OWNER_ID = detail.OWNER_ID,
                    SKU_NAME = detail.SKU_NAME,
                    MOVE_ID = detail.MOVE_ID,
                    SERIAL_NO = detail.MOVED_UDF1,
                    LOT = detail.LOT
                };
                AutoFillModelData(tempModel);
                serialDetails.Add(tempModel);
            }
            return serialDetails;
        }

        /// <summary>
        /// 更新移动出库单头表状态
        /// <param name="moveid">出库单</param>
        /// <param name="execStep">执行状态</param>
        /// <param name="IsForward">isForward</param>
        /// <param name="wh">仓库信息</param>
        /// <param name="IsExcess">是否可以超收</param>
        /// </summary>
        public void UpdateInvMoveStatus(string moveid, int execStep = 0, bool IsForward = false, WHConfigQueryDTO wh = null, bool IsExcess = false)
        {
            string messageText = string.Empty;
            var userSessionId = UserContext.GetUserSessionID();

            try
            {
                int moveStatus = 0;
                var tempmoveModel = _repo.GetByID<inv_move>(moveid);

                if (execStep == InvMoveStatus.Closed)
                {
                    //更改移动入库单为已完成
                    moveStatus = InvMoveStatus.Closed;

                    new ScopedTask(() =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("Inv_000117"), JsonConvert.JsonSerializer(CommonMethod.MapData<inv_move, InvMoveEditDTO>(tempmoveModel, new InvMoveEditDTO()), false), _user, userSessionId, null, null, null, null, _whModel);
                    }).Start();
                }
                else
                {
                    moveStatus = _invCommonMethod.GetInvMoveStatus(moveid, _unity, null, IsExcess);
                }

                messageText += _invCommonMethod.UpdateInvMoveStatus(moveid, moveStatus, execStep, _unity, false, IsExcess);

                if (string.IsNullOrEmpty(messageText))
                {
                    var tempMoveDetaiModels = _repo.GetByQuery<inv_move_detail>(q => q.MOVE_ID == moveid, true).ToList();

                    if (tempmoveModel != null)
                    {
                        tempmoveModel.TOTAL_MOVE_QTY = tempMoveDetaiModels.Sum(s => s.MOVE_QTY);
                        tempmoveModel.TOTAL_CONFIRM_QTY = tempMoveDetaiModels.Sum(s => s.MOVE_CONFIRM_QTY);
                    }
                    _unitofWork.Commit();
                }
            }
            catch (Exception)
            {
                throw new BusinessException(C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + messageText);
            }
        }

        /// <summary>
        /// 查询移动明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<InvMoveQueryDTO> SearchInvMoveOrder(SearchParameters searchParameters)
        {
            var moveEntity = _repo.GetByPage<inv_move>(searchParameters).ToList();
            var moveIds = moveEntity.Select(c => c.MOVE_ID).Distinct().ToList();
            var moveDetailEntity = _repo.GetByQuery<inv_move_detail>(c => moveIds.Contains(c.MOVE_ID), true);

            foreach (var item in moveEntity)
            {
                item.MOVE_UDF10 = moveDetailEntity.Where(c => c.MOVE_ID == item.MOVE_ID).Select(c => c.SKU_ID).Distinct().Count().ToString();
            }
            var queryDtos = WmsAutoMapper.Mapper.Map<List<inv_move>, List<InvMoveQueryDTO>>(moveEntity);
            var result = new List<InvMoveQueryDTO>();
            foreach (var queryDto in queryDtos)
            {
                var newDto = queryDto.ToConvertValue<InvMoveQueryDTO>(toText: true);
                result.Add(newDto);
            }
            return result;
        }

        /// <summary>
        /// 搜索拣货信息
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<dynamic> SearchMovePickDetailByQuery(SearchParameters searchParameters)
        {
            var conditions = searchParameters.QueryModel.Items;
            if (!conditions.Any(c => c.Field == "MOVE_ID"))
            {
                throw new BusinessException(C.R(""));
            }
            var moveId = searchParameters.QueryModel.Items.First(c => c.Field == "MOVE_ID").Value.ToString();
            IQueryable<inv_move_serial_detail> serialQueryable = _repo.GetQueryableByQuery<inv_move_serial_detail>(c => c.MOVE_ID == moveId);

            if (conditions.Any(c => c.Field == "SERIAL_NO"))
            {
                var serialNoCondition = conditions.First(c => c.Field == "SERIAL_NO");
                serialQueryable = serialQueryable.Where(c => c.SERIAL_NO.Contains(serialNoCondition.Value.ToString()));
                if (!serialQueryable.Any())
                {
                    throw new BusinessException(C.R(""));
                }
                conditions.Remove(serialNoCondition);
            }
            var queryablePick = _repo.GetQueryableByQuery<inv_move_pick_detail>(searchParameters);
            var queryableSN = serialQueryable;

            var queryable = (from pick in queryablePick
                             join serial in queryableSN
                             on new
                             {
                                 MOVE_ID = pick.MOVE_ID,
                                 LINE_ID = pick.LINE_ID
                             } equals new
                             {
                                 MOVE_ID = serial.MOVE_ID,
                                 LINE_ID = serial.LINE_ID
                             }
                             select new
                             {
                                 GUID = pick.GUID,
                                 LINE_ID = pick.LINE_ID,
                                 SERIAL_NO = serial.SERIAL_NO
                             }).OrderBy(c => c.LINE_ID);

            var pageSize = searchParameters.PageInfo.PageSize;

            var pageNum = searchParameters.PageInfo.CurrentPage;

            var result = queryable.Skip((pageNum - 1) * pageSize).Take(pageSize).ToList<dynamic>();
            return result;
        }
    }
}
