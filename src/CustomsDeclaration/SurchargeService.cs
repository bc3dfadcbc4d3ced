/*
 * Creates, edits, changes the status of, deletes and searches surcharge records for customs
 * declaration. Each write follows the same path: validate the DTO, load the record by id into the
 * shared _surcharge and id fields through Init, check whether it exists, map the DTO onto an
 * entity, and commit through the unit of work. Because _surcharge and id are instance fields, each
 * write method calls Init again before it uses them.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;

using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;

using SCM.WMS7.Client.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService.CustomsDeclaration;


using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Client.Common.Logger;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SurchargeService : ISurchargeService
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// Created lazily on first access. Every write method commits through it, whether the
        /// change was staged with UnitOfWork or with repo.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> UnitOfWork => unitOfWork ??= new UnitOfWorkWrap<scmwmsContext>();
        BaseService baseService;
        private BaseService BaseService => baseService ??= new BaseService();
        /// <summary>
        /// Holds the record loaded by the latest Init. Create replaces it with a newly mapped
        /// entity.
        /// </summary>
        surcharge _surcharge;
        string id;
        List<surcharge> _surcharges;


        public SurchargeService(
            IWmsWorkContext unity
            , CrudRepositoryBase repo
            , CacheParterData cacheParterData

            )
        {
            this.repo = repo;
            this.unity = unity;
        }


        /// <summary>
        /// Returns one page of records as selected by searchParameters, copied into a list.
        /// </summary>
        public List<surcharge> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<surcharge>(searchParameters).ToList();
        }
        public surcharge Get(string id)
        {
            return repo.GetByID<surcharge>(id);
        }


        /// <summary>
        /// CheckAleadyExist and CheckExist read a null _surcharge after this call as meaning no
        /// record has this id.
        /// </summary>
        public void Init(string id)
        {
            this.id = id;
            _surcharge = Get(id);
           
        }

        /// <summary>
        /// Only a null or empty status is replaced, so a status sent by the caller is kept.
        /// </summary>
        void SetDefault(SurchargeEditDTO surchargeDTO)
        {
            if (string.IsNullOrEmpty(surchargeDTO.SURCHARGE_STATUS_SC))
            {
                surchargeDTO.SURCHARGE_STATUS_SC = "10";
            }
        }

        public string Create(SurchargeEditDTO surchargeDTO)
        {
            // The id must be generated before Init so that the lookup and the duplicate check use
            // the final id.
            surchargeDTO = GenerateOrderId(surchargeDTO);
            CheckReqired(surchargeDTO);
            Init(surchargeDTO.SURCHARGE_ID);
            CheckAleadyExist();
            SetDefault(surchargeDTO);

            // Mapping creates a new entity, which replaces the null one left by Init.
            _surcharge = WmsAutoMapper.Mapper.Map<SurchargeEditDTO, surcharge>(surchargeDTO);

            _surcharge.ConvertNULL(true);
            BaseService.AutoFillModelData(_surcharge);

            UnitOfWork.Insert(_surcharge);
            UnitOfWork.Commit();
            // Returns the id, including one generated by GenerateOrderId.
            return surchargeDTO.SURCHARGE_ID;
        }

        public void Edit(SurchargeEditDTO surchargeDTO)
        {
            CheckReqired(surchargeDTO);
            Init(surchargeDTO.SURCHARGE_ID);
            CheckExist();
            SetDefault(surchargeDTO);

            // Maps onto the loaded instance rather than creating a new one, so the existing record
            // is the one that gets updated.
            WmsAutoMapper.Mapper.Map<SurchargeEditDTO, surcharge>(surchargeDTO, _surcharge);

            _surcharge.ConvertNULL(true);
            BaseService.AutoFillModelData(_surcharge);

            repo.Update(_surcharge);
            UnitOfWork.Commit();
        }

        /// <summary>
        /// Stops at the first missing field, so only one error is reported. For example,
        /// SURCHARGE_TYPE "CCF" with an empty RENT_ID throws, while other types do not need
        /// RENT_ID.
        /// </summary>
        void CheckReqired(SurchargeEditDTO surchargeDTO)
        {
            if (string.IsNullOrEmpty(surchargeDTO.OWNER_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("OWNER_ID")));
            }
            if (string.IsNullOrEmpty(surchargeDTO.SURCHARGE_NAME))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("SURCHARGE_NAME")));
            }
            if (string.IsNullOrEmpty(surchargeDTO.SURCHARGE_TYPE))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("SURCHARGE_TYPE")));
            }
            // 类型为仓储费时必须指定仓储费
            if (surchargeDTO.SURCHARGE_TYPE == "CCF")
            {
                if (string.IsNullOrEmpty(surchargeDTO.RENT_ID))
                {
                    throw new BusinessException(string.Format(C.R("类型为仓储费时{0}不能为空"), C.R("RENT_ID")));
                }
            }
        }

        void CheckAleadyExist()
        {
            if (_surcharge != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("SURCHARGE_ID"), id));
            }
        }

        void CheckExist()
        {
            if (_surcharge == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("SURCHARGE_ID"), id));
            }
        }

        /// <summary>
        /// Skips CheckReqired and SetDefault. The whole DTO is mapped onto the record, and an empty
        /// status is not set to "10".
        /// </summary>
        public void UpdateSataus(SurchargeEditDTO surchargeDTO)
        {
            Init(surchargeDTO.SURCHARGE_ID);
            CheckExist();


            WmsAutoMapper.Mapper.Map<SurchargeEditDTO, surcharge>(surchargeDTO, _surcharge);

            repo.Update(_surcharge);

            UnitOfWork.Commit();
        }

        public void delete(string ids)
        {
            // ids is a comma-separated string; only ids that equal one of its entries are deleted.
            // An empty ids string deletes nothing.
            var idList = ids.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // For ids "A1, A2,," the list is ["A1","A2"], and only records with those exact ids
            // are deleted.
            repo.Delete<surcharge>(d => idList.Contains(d.SURCHARGE_ID));
            UnitOfWork.Commit();
        }





        /// <summary>
        /// 没有附加费单号时生成
        /// </summary>
        private SurchargeEditDTO GenerateOrderId(SurchargeEditDTO surchargeDTO)
        {
            // A caller-supplied id is kept, and Create then rejects it if a record with that id
            // already exists. Otherwise the next number in the "SURCHARGE" series is taken for the
            // current warehouse configuration.
            if (string.IsNullOrEmpty(surchargeDTO.SURCHARGE_ID))
            {
                surchargeDTO.SURCHARGE_ID = unity.Resolve<NextNumGenService>().GenNextNumStr("SURCHARGE", CommonMethod.GetCurrentWhConfig(unity));
            }
            return surchargeDTO;
        }
    }
}
