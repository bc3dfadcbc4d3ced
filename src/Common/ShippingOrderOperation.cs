/*
 * Builds shipping_operation log records in memory and writes them in one batch. The constructor
 * fixes the warehouse, the acting user and the repository. AddOperationInfo appends records,
 * InsertOperation batch-inserts them, and GetOperationList exposes the pending list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI.SuperWeb;
using SCM.QuantumService.Near.ServiceInterface;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Common
{
	/// <summary>
	/// 绫诲悕:ShippingOrderOperation
	/// 鎻忚堪 :鍙戣繍鍗曟搷浣滄棩蹇楁柟娉曟湇鍔?
	/// </summary>
	public partial class ShippingOrderOperation
	{
		private string whGid;

		private CrudRepository<shipping_operation> repository;

		private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO user;

		/// <summary>
		/// Pending records; nothing clears this list, so it only grows during the object's life.
		/// </summary>
		private List<shipping_operation> operationModelList = new List<shipping_operation>();

		/// <summary>
		/// Operation records of the context's warehouse, made by the user given (by default the
		/// context's user).
		/// </summary>
		public ShippingOrderOperation(Quantum.Framework.IWmsWorkContext unity, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO user)
		{
			this.whGid = unity.GetWhGid();
			this.user = user ?? unity.User;
			this.repository = unity.Resolve<CrudRepository<shipping_operation>>();
		}

		/// <summary>
		/// 鎵归噺鏂板鍗曞彿鎿嶄綔淇℃伅
		/// </summary>
		/// <param name="orderIds">鍗曞彿闆嗗悎</param>
		/// <param name="operationStatus">鎿嶄綔绫诲瀷(姣忕被鍗曟簮鐨勭姸鎬侊級</param>
		/// <param name="operationName">鎿嶄綔鍚嶇О</param>
		/// <param name="operationLog">鎿嶄綔鏃ュ織</param>
		/// <param name="operationType">鎿嶄綔绫诲瀷锛岀洰鍓嶆彁渚汵PERATION_ORDER=鍙戣繍鍗曪紝WAVE=娉㈡锛孎EEDBACK=鍙嶉</param>
		public void AddOperationInfo(IEnumerable<string> orderIds, string operationStatus, string operationName, string operationLog, string operationType = "SHIPPING_ORDER")

		{
			// A null or empty sequence adds nothing. Null or empty ids inside it are skipped one
			// by one by the single-id overload.
			if (orderIds != null && orderIds.Count() > 0)
			{
				foreach (string item in orderIds)
				{
					AddOperationInfo(item, operationStatus, operationName, operationLog, operationType);
				}
			}
		}

		/// <summary>
		/// 鏂板鍗曞彿鎿嶄綔淇℃伅
		/// </summary>
		/// <param name="orderId">鍗曞彿Id</param>
		/// <param name="operationStatus">鎿嶄綔绫诲瀷(姣忕被鍗曟簮鐨勭姸鎬?</param>
		/// <param name="operationName">鎿嶄綔鍚嶇О</param>
		/// <param name="operationLog">鎿嶄綔鏃ュ織</param>
		/// <param name="operationType">鎿嶄綔绫诲瀷锛岀洰鍓嶆彁渚汵PERATION_ORDER=鍙戣繍鍗曪紝WAVE=娉㈡锛孎EEDBACK=鍙嶉</param>
		public void AddOperationInfo(string orderId, string operationStatus, string operationName, string operationLog, string operationType = "SHIPPING_ORDER")
		{
			if (!string.IsNullOrEmpty(orderId))
			{
				// The record is only built in memory here; it is stored only when InsertOperation
				// runs.
				operationModelList.Add(BuildOperation(orderId, operationStatus, operationName, operationLog, operationType));
			}
		}

		/// <summary>
		/// 鎵归噺鎻掑叆鏂板鍗曞彿鎿嶄綔淇℃伅
		/// </summary>
		public void InsertOperation()
		{
			if (operationModelList.Count > 0)
			{
				// The list is not cleared afterwards, so a second call submits the same records
				// again.
				repository.BatchInsert(operationModelList.ToArray());
			}
		}

		private shipping_operation BuildOperation(string orderId, string operationStatus, string operationName, string operationLog, string operationType)
		{
			return new shipping_operation
			{
				SHIPPING_ORDER_ID = orderId,
				OPERATION_ID = Guid.NewGuid().ToString("N"),
				OPERATION_USER = user.UserID,
				OPERATION_USER_NAME = user.UserName,
				OPERATION_DATE = DateTime.Now,
				OPERATION_STATUS = operationStatus,
				OPERATION_NAME = operationName,
				OPERATION_LOG = "【" + operationName + "】" + operationLog,
				WH_ID = whGid,
				OPERATION_TYPE = operationType
			};
		}

		public List<shipping_operation> GetOperationList()
		{
			// Returns the live list, so changes made by the caller alter what InsertOperation
			// writes.
			return operationModelList;
		}
	}
}
