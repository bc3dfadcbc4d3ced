/*
 * Holds one disassembly order's data as a flat set of public get/set properties, with no
 * validation, defaults or behaviour of its own. Every property starts as null and stays null until
 * a caller assigns it, so any code reading these values must handle missing identifiers and dates.
 * Its fields match the assembly class one for one and in the same order, with disassembly-specific
 * names for the key, location and date.
 */
using Panda.DynamicWebApi.Attributes;
using SCM.Contract.WMS7.IService.CustomsDeclaration;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.Model.CustomsDeclaration;
using System;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class DisassemblyOrderInvAdjDTO
    {
        /// <summary>
        /// 单据内部主键
        /// </summary>
        public string DISASSEMBLY_ID
        {
            get;
            set;
        }

        /// <summary>
        /// 货主ID
        /// </summary>
        public string SKU_OWNER_ID
        {
            get; set;
        }

        /// <summary>
        /// 生产线ID
        /// </summary>
        public string PRODUCTION_LINE
        {
            get; set;
        }

        /// <summary>
        /// 拆装目标储位
        /// </summary>
        public string DISASSEMBLY_LOC
        {
            get; set;
        }

        /// <summary>
        /// OWNER_ID is a separate property from SKU_OWNER_ID, and the class neither copies nor
        /// compares them, so each must be set on its own.
        /// </summary>
        public string OWNER_ID
        {
            get; set;
        }

        /// <summary>
        /// 序列号
        /// </summary>
        public string SERIAL_NO
        {
            get; set;
        }

        /// <summary>
        /// 拆装日期
        /// </summary>
        public DateTime? DISASSEMBLY_DATE
        {
            // The nullable type lets an order with no disassembly date hold null instead of a
            // placeholder date.
            get; set;
        }


        /// <summary>
        /// 拆装商品ID
        /// </summary>
        public string SKU_ID
        {
            get; set;
        }


        /// <summary>
        /// 拆装商品名
        /// </summary>
        public string SKU_NAME
        {
            get; set;
        }

        /// <summary>
        /// 注记时间
        /// </summary>
        public DateTime? REWORK_TIME
        {
            get; set;
        }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime? CREATED_DATE
        {
            get; set;
        }

    }
}
