/*
 * Part of the shipping pick service: it resolves its collaborators from a work context, shares one
 * related-data object with two processors, and answers pick queries. The search methods run paged
 * queries over pick detail tables and views, and only the detail search adds an owner authority
 * filter. GetGroupSku fetches all grouped pick rows whose sown quantity is below the picked
 * quantity and sorts them in memory. With a usable skip setting it returns the row chosen by
 * GoSkipProcessor; otherwise it returns the first sorted row.
 */
using Autofac.Core;
using Dapper;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework;
using SCM.Common.Service;
using SCM.Contract.Configration.IService;
using SCM.Contract.Message.Common;
using SCM.Contract.WebWork;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.TMS7.DTO.QueryDTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Context;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.UnitMapping;
using SCM.WMS7.Model.Exceptions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BusinessHelper;
using SCM.WMS7.Service.BusinessHelper.InternalModel;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.KeyGenerate;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.WebWorkCustomDataException;
using SCM.WMS7.Service.Processor.Message;
using SCM.WMS7.Service.Processor.Message.Pickup;
using SCM.WMS7.Service.Processor.Message.Shipping;
using SCM.WMS7.Service.RuleEngine;
using SCM.WMS7.Service.StrategyCenter.Common;
using SCM.WMS7.Service.StrategyCenter.InBound;
using SCM.WMS7.Service.StrategyCenter.OutBound;
using SCM.WMS7.Service.StrategyCenter.WorkFlow;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Outbound
{
   public partial class ShippingPickService : SCM.WMS7.Service.IService.IShippingPickService, IHasRelatedData, IHasOwnerData
   {
      private IWmsWorkContext _unity;
      private Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
      private CrudRepositoryBase _repo;
      private OutboundInfoService _outboundService;
      private ShippingOrderRelatedData _relatedData;
      private PickProcessor _processor;
      private ShippingProcessor _shippingProcessor;

      private CacheOwnerInfo _ownerData;
      IProducerConsumerCollection<string> _orderInvIds;
      WHConfigQueryDTO _whModel;

      /// <summary>
      /// 构造函数，构建ShippingPickService
      /// </summary>
      /// <param name="unity"></param>
      public ShippingPickService(IWmsWorkContext unity)
      {
         _unity = unity;
         // InitUnity resolves everything through _unity, so the context must be stored first.
         InitUnity();
      }
      /// <summary>
      /// 初始化需要Unity管理的服务
      /// </summary>
      private void InitUnity()
      {
         _unitofWork = _unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext>>();
         _repo = _unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
         _outboundService = _unity.Resolve<OutboundInfoService>();
         _processor = _unity.Resolve<PickProcessor>();
         _shippingProcessor = _unity.Resolve<ShippingProcessor>();

         // Reading RelatedData here resolves and caches an instance, so both processors start with
         // the same object the service holds.
         _processor.SetRelatedData(RelatedData);
         _shippingProcessor.SetRelatedData(RelatedData);

         _whModel = _unity.Resolve<WHConfigQueryDTO>();
      }

      public void SetRelatedData(ShippingOrderRelatedData relatedData)
      {
         _relatedData = relatedData;
         // Pushes the replacement to both processors so they stop using the instance handed to
         // them during construction.
         _processor.SetRelatedData(RelatedData);
         _shippingProcessor.SetRelatedData(RelatedData);
      }

      /// <summary>
      /// 关联数据
      /// </summary>
      private ShippingOrderRelatedData RelatedData
      {
         get
         {
            // Resolved only on first access while null; later reads return the cached instance.
            if (_relatedData == null) {
               _relatedData = _unity.Resolve<ShippingOrderRelatedData>();
            }
            return _relatedData;
         }
      }



      /// <summary>
      /// 查询
      /// </summary>
      /// <returns></returns>
      public List<ShippingPickDetailQueryDTO> SearchDetails(SearchParameters searchParameters)
      {
         // Appends owner authority conditions to the caller's own query model, so the passed
         // SearchParameters object is changed by this call.
         searchParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(_unity, "OWNER"));
         ///权限过滤
         return _unity.Resolve<BaseDataServiceEx>().GetQueryModeList<shipping_pick_detail, ShippingPickDetailQueryDTO>(searchParameters, pickType: "PC");
      }

      /// <summary>
      /// 查询
      /// </summary>
      /// <returns></returns>
      public List<v_shipping_pick_list> SearchVDetails(SearchParameters searchParameters)
      {
         return _repo.GetByPage<v_shipping_pick_list>(searchParameters).ToList();
      }

      /// <summary>
      /// 多货主明细
      /// </summary>
      /// <param name="searchParameters"></param>
      /// <returns></returns>
      public List<v_shipping_pick_list_by_menu> SearchDetailLists(SearchParameters searchParameters)
      {
         return _repo.GetByPage<v_shipping_pick_list_by_menu>(searchParameters).ToList();
      }

      public List<string> GetShippingPickOrderIds(SearchParameters search)
      {
         // Returns each matching shipping order id once, sorted ascending.
         return _repo.GetQueryableByQuery<shipping_pick_detail>().Where(search.QueryModel).Select(n => n.SHIPPING_ORDER_ID).Distinct().OrderBy(n => n).ToList();

      }
      public VShippingPickOrderWithSkipDTO GetGroupSku(SearchParameters searchParameters,GoSkipSetting skipSetting)
      {
         // The page info is kept aside and cleared so SearchGroupSku returns every matching row
         // rather than one page; the saved sort field drives the in-memory ordering below.
         var pageInfo = searchParameters.PageInfo;
         searchParameters.PageInfo = null;
         List<VShippingPickOrderWithSkipDTO> lst;
         // Only the first condition on SHIPPING_ORDER_ID is removed, so the grouped search is no
         // longer limited to that one order.
         if(skipSetting !=null && !string.IsNullOrEmpty(skipSetting.Field )) {
            //位置锁定的关联查询
            var currentLocationLockSearch = searchParameters.QueryModel.Items.FirstOrDefault(n => n.Field == nameof(DTO.UnitMapping.VShippingPickOrder.SHIPPING_ORDER_ID));
            if (currentLocationLockSearch != null) {
               searchParameters.QueryModel.Items.Remove(currentLocationLockSearch );
            }
         }
         // Keeps rows picked but not fully sown: picked 5 and sown 3 is kept, picked 5 and sown 5
         // is dropped.
         lst =AutoMapperTool.Map<List<v_shipping_pick_order>, List<VShippingPickOrderWithSkipDTO>>(SearchGroupSku(searchParameters, n => n.SOWING_QTY< n.PICKED_QTY));
         if (string.IsNullOrEmpty(pageInfo.SortField))
         {
            // Default ordering when the caller gave none: by shipping order, then by SKU.
            pageInfo.SortField = "SHIPPING_ORDER_ID,SKU_ID";
         }

         if (lst.Count > 0 && skipSetting != null)
         {
            if (skipSetting.Position != null || !string.IsNullOrEmpty(skipSetting.Field))
            {
               // Position conditions replace the order condition. Because lst is already loaded,
               // they only affect the re-query run inside the FillCompletedItem callback.
               if (skipSetting.Position != null)
               {
                  var currentLocationLockSearch = searchParameters.QueryModel.Items.FirstOrDefault(n => n.Field == nameof(DTO.UnitMapping.VShippingPickOrder.SHIPPING_ORDER_ID));
                  if (currentLocationLockSearch != null)
                  {
                     searchParameters.QueryModel.Items.Remove(currentLocationLockSearch);
                  }
                  searchParameters.QueryModel.Items.AddRange( skipSetting.Position.Items);
               }
               lst = CommonMethod.OrderByType(lst, CommonMethod.SplitSortField(pageInfo.SortField)).ToList();
               // The callback re-runs the same filtered search with the current conditions and
               // yields its first mapped row, or null when nothing matches.
               lst.FillCompletedItem( skipSetting, () =>
               {

                  return AutoMapperTool.Map<List<v_shipping_pick_order>, List<VShippingPickOrderWithSkipDTO>>(SearchGroupSku(searchParameters, n => n.SOWING_QTY < n.PICKED_QTY)).FirstOrDefault();
               });

               GoSkipProcessor<VShippingPickOrderWithSkipDTO> goSkipProcessor = new GoSkipProcessor<VShippingPickOrderWithSkipDTO>();
               // An index outside the list, negative or past the end, gives a null result instead
               // of a row.
               var res = goSkipProcessor.CalcSkipIndex(lst, skipSetting);
               if (res >= 0 && res < lst.Count)
               {
                  return lst[res];
               }
               return null;
            }
         }

         // Reached when there is no skip setting, when the list is empty, or when the setting has
         // neither Position nor Field. An empty list yields null.
         lst = CommonMethod.OrderByType(lst, CommonMethod.SplitSortField(pageInfo.SortField)).ToList();

         return lst.FirstOrDefault();
      }

   }
}
