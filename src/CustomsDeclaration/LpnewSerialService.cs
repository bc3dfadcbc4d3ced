/*
 * Keeps tt_lpnew_serial records through the repository: paged search, lookup by id, create, edit,
 * batch import and deletion by GUID list or by owner and query type, plus a bulk status change on
 * inv_serial rows. Create and Edit both load the stored row into the instance fields through Init,
 * validate the DTO, map it onto an entity, convert nulls, autofill, then save and commit through
 * the lazily built unit of work. Because the current record lives in instance fields, overlapping
 * calls on one instance would overwrite each other's record.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LpnewSerialService : IService.CustomsDeclaration.ILpnewSerialService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// Built on first access, so instances that only search or get never create a unit of work.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> UnitOfWork => unitOfWork ??= new UnitOfWorkWrap<scmwmsContext>();
        private BaseService baseService;
        private BaseService BaseService => baseService ??= new BaseService();
        tt_lpnew_serial lpnewSerial;
        string id;
        List<tt_lpnew_serial> lpnewSerialList;
        public LpnewSerialService(IWmsWorkContext unity, CrudRepositoryBase repo, CacheParterData cacheParterData)
        {
            this.repo = repo;
            this.unity = unity;
        }
        public List<tt_lpnew_serial> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<tt_lpnew_serial>(searchParameters).ToList();
        }

        public tt_lpnew_serial Get(string id)
        {
            return repo.GetByID<tt_lpnew_serial>(id);
        }

        /// <summary>
        /// Sets lpnewSerial to the stored row for this id, or to null when no row exists;
        /// CheckExist turns that null into an error.
        /// </summary>
        public void Init(string id)
        {
            this.id = id;
            this.lpnewSerial = this.Get(id);
        }

        /// <summary>
        /// GenerateOrderId runs before CheckReqired, so on create the GUID check cannot fail and
        /// only OWNER_ID or QUERY_TYPE can reject the DTO.
        /// </summary>
        public void Create(LpnewSerialEditDTO lpnewSerial)
        {
            lpnewSerial=GenerateOrderId(lpnewSerial);
            CheckReqired(lpnewSerial);
            this.Init(lpnewSerial.GUID);
            CheckAleadyExist(lpnewSerial);
            // Replaces whatever Init loaded with a new entity built from the DTO.
            this.lpnewSerial = WmsAutoMapper.Mapper.Map<LpnewSerialEditDTO, tt_lpnew_serial>(lpnewSerial);
            SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(this.lpnewSerial);
            this.BaseService.AutoFillModelData(this.lpnewSerial);
            this.UnitOfWork.Insert(this.lpnewSerial);
            this.UnitOfWork.Commit();
        }

        public void Edit(LpnewSerialEditDTO lpnewSerial)
        {
            CheckReqired(lpnewSerial);
            this.Init(lpnewSerial.GUID);
            this.CheckExist();
            // Maps into the loaded entity instead of a new one, so the update targets the stored
            // row.
            WmsAutoMapper.Mapper.Map<LpnewSerialEditDTO, tt_lpnew_serial>(lpnewSerial, this.lpnewSerial);
            SCM.WMS7.Service.Common.CommonMethod.ConvertNULL(this.lpnewSerial);
            this.BaseService.AutoFillModelData(this.lpnewSerial);
            this.repo.Update(this.lpnewSerial);
            this.UnitOfWork.Commit();
        }
        /// <summary>
        /// Checks run in order GUID, OWNER_ID, QUERY_TYPE, and the first empty or null value
        /// throws.
        /// </summary>
        private void CheckReqired(LpnewSerialEditDTO lpnewSerial)
        {
            if (string.IsNullOrEmpty(lpnewSerial.GUID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("GUID")));
            }
            if (string.IsNullOrEmpty(lpnewSerial.OWNER_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("OWNER_ID")));
            }
            if (string.IsNullOrEmpty(lpnewSerial.QUERY_TYPE))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("QUERY_TYPE")));
            }
           
        }
        /// <summary>
        /// An empty QueryType code list gets its own error; otherwise QUERY_TYPE must equal the
        /// SYS_CODE of one of those rows.
        /// </summary>
        private void CheckAleadyExist(LpnewSerialEditDTO lpnewSerial)
        {
            var query_type = repo.GetQueryableByQuery<sys_code_detail>(d=>d.SYS_CODE_TYPE=="QueryType").ToList();
            if(query_type == null || query_type.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("请维护QueryType系统代码")));

            }
            if(query_type.FirstOrDefault(d=>d.SYS_CODE== lpnewSerial.QUERY_TYPE)==null)
            {
                throw new BusinessException(string.Format(C.R(lpnewSerial.QUERY_TYPE+"在系统代码中不存在")));

            }
        }
        private void CheckExist()
        {
            if (this.lpnewSerial == null)
                throw new BusinessException(string.Format(C.R("该记录不存在或已删除")));
        }

        /// <summary>
        /// 批量导入
        /// </summary>
        /// <param name="editDto"></param>
        /// <returns></returns>
        public List<object> BatchCreate(List<LpnewSerialEditDTO> editDto)
        {
            // Each DTO is created and committed on its own, so rows saved before a failure stay
            // saved.
            var errorList = new List<object>();
            editDto.ForEach(d => {
                try
                {
                    this.Create(d);
                    
                }
                catch (Exception ex)
                {
                    // Each failure is recorded as a two-element list of the DTO and its message;
                    // an empty result means every row was created.
                    errorList.Add(new List<object>() { d,ex.Message});
                }
            });
            return errorList;
        }

        public void Delete(List<string> IDs)
        {
            // Removes every row whose GUID is in IDs, then commits.
            repo.BatchDelete<tt_lpnew_serial>(d => IDs.Contains(d.GUID));
            this.UnitOfWork.Commit();
        }
        public void Delete(string ownerID, string QueryType)
        {
            repo.BatchDelete<tt_lpnew_serial>(d => d.OWNER_ID == ownerID && d.QUERY_TYPE == QueryType);
            this.UnitOfWork.Commit();
        }

        public void BatchHoldInvSerial(string gis, int status)
        {
            // Empty entries are dropped, so "a,,b" yields the keys a and b.
            var listKey = gis.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var collection = repo.GetByQuery<inv_serial>(d => listKey.Contains(d.SERIAL_GUID), true).ToList();
            collection.ForEach(d => 
            {
                // With status 20, rows already at 20 or 60 are left as they are; any other row is
                // set to 20.
                if(status==20)
                {
                    if (d.SERIAL_STATUS != 20 &&  d.SERIAL_STATUS!=60)
                    {
                        d.SERIAL_STATUS = status;
                        BaseService.AutoFillModelData(d);
                        UnitOfWork.Update(d);
                    }
                }
                // With status 10, rows already at 10 or 60 are skipped; a status other than 10 or
                // 20 changes no row, but the commit still runs.
                if (status == 10)
                {
                    if (d.SERIAL_STATUS != 10 && d.SERIAL_STATUS != 60)
                    {
                        d.SERIAL_STATUS = status;
                        BaseService.AutoFillModelData(d);
                        UnitOfWork.Update(d);
                    }
                }
            });
            UnitOfWork.Commit();
        }

        /// <summary>
        /// 没有GUID时生成一个
        /// </summary>
        private LpnewSerialEditDTO GenerateOrderId(LpnewSerialEditDTO lpnewSerial)
        {
            if (string.IsNullOrEmpty(lpnewSerial.GUID))
            {
                // The "N" format gives 32 hex digits with no hyphens.
                lpnewSerial.GUID = Guid.NewGuid().ToString("N");
            }
            return lpnewSerial;
        }
    }

}
