/*
 * Ships one load order through LoadOrderAppService. Init keeps the load order and fills the cached
 * related data for its LOAD_ID with empty order and detail lists. Execute then initialises the
 * pick-data generation and additional shipping processes with the same load order, installs them
 * on the application service, and ships the load by its id, returning the service's sync results.
 * Init must be called first, because Execute reads the stored load order.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.ConvertValue;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using static SCM.WMS7.Service.CustomsDeclaration.QUALADOR.LoadOrder.ShipResoucePickData;

namespace SCM.WMS7.Service.CustomsDeclaration.QUALADOR.LoadOrder
{
    public class LoadOrderShippedService
    {
        IWmsWorkContext _unity;
        UnitOfWork<scmwmsContext> _unitOfWork;
        UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        CrudRepositoryBase _repo;

        /// <summary>
        /// 相关数据
        /// </summary>
        protected CacheLoadOrderRelatedData relatedData;

        /// <summary>
        /// 内部+外部运单信息
        /// </summary>
        private LoadOrderQueryDTO loadOrder { get; set; }

        private LoadOrderAppService loadAppService;

        private GenerateShippingPickDataProcess generateDataProcess;
        private LoadOrderShipAdditionalProcess additionalProcess;

        public LoadOrderShippedService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, CrudRepositoryBase repo,
            CacheLoadOrderRelatedData relatedData, LoadOrderAppService loadAppService, GenerateShippingPickDataProcess generateDataProcess, LoadOrderShipAdditionalProcess additionalProcess)
        {
            _unity = unity;
            _unitOfWork = unitOfWork;
            _unitOfWorkWrap = unitOfWorkWrap;
            _repo = repo;
            this.relatedData = relatedData;
            this.loadAppService = loadAppService;
            this.generateDataProcess = generateDataProcess;
            this.additionalProcess = additionalProcess;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(LoadOrderQueryDTO loadOrder)
        {
            this.loadOrder = loadOrder;
            // The related-data cache is given this one load id, with empty lists passed for load
            // orders and load order details.
            relatedData.Fill(new List<string> { loadOrder.LOAD_ID }, new List<load_order>(), new List<load_order_detail>());
        }

        public List<SyncResult> Execute()
        {
            // Both processes receive the load order first and are only then set on the application
            // service, so they already hold it when shipping starts.
            generateDataProcess.Init(loadOrder);
            additionalProcess.Init(loadOrder);
            loadAppService.SetGenerateProcess(generateDataProcess);
            loadAppService.SetAdditionalProcess(additionalProcess);

            // The load id is passed as the only entry of the id list, so the batch call handles
            // just this single load.
            return loadAppService.BatchShippingByPickIds(new List<string> { loadOrder.LOAD_ID });
        }
    }
}
