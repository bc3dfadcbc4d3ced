/*
 * Attaches vendor details to DTOs that carry a VENDOR_ID. It collects the distinct vendor IDs from
 * all DTOs and loads the matching vendor rows in one query. It then maps each DTO's vendor into a
 * new dtoType instance and stores it in the DTO's property of that type.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// 供应商扩展
    /// </summary>
    public class VendorExtension : DTOExtensionAbstract<vendor>
    {
        public VendorExtension(Type dtoType) : base(dtoType)
        {
        }

        public override void Extend<TVReceiptListDTO>(CrudRepositoryBase repo, List<TVReceiptListDTO> objs)
        {
            if (objs == null)
            {
                return;
            }
            // Both the target property and a VENDOR_ID property must exist; otherwise the DTOs are
            // left unchanged.
            var prop = typeof(TVReceiptListDTO).GetProperties().FirstOrDefault(n => n.PropertyType == dtoType);
            var propInfoVendorId = ReflectionTool.GetPropertyInfoFromCache(typeof(TVReceiptListDTO), "VENDOR_ID");
            if (prop == null || propInfoVendorId == null)
            {
                return;
            }
            var vendorIdList = new List<string>();
            foreach (var obj in objs)
            {
                var vendorId = Convert.ToString(propInfoVendorId.GetValue(obj));
                // The duplicate check keeps each vendor ID once in the query filter, even when
                // many DTOs share a vendor.
                if (!vendorIdList.Contains(vendorId))
                {
                    vendorIdList.Add(vendorId);
                }
            }
            var vendorList = repo.GetByQuery<vendor>(v => vendorIdList.Contains(v.VENDOR_ID));
            foreach (var obj in objs)
            {
                var vendorId = Convert.ToString(propInfoVendorId.GetValue(obj));
                // A DTO whose vendor is not found keeps its current property value.
                var vendor = vendorList.FirstOrDefault(n => n.VENDOR_ID == vendorId);
                if (vendor != null)
                {
                    //使用AutoMapper获得指定DTO类型的新的DTO对象
                    var mappedSourceObj = WmsAutoMapper.Mapper.Map(vendor, Activator.CreateInstance(dtoType));
                    prop.SetValue(obj, mappedSourceObj);
                }
            }
        }
    }
}
