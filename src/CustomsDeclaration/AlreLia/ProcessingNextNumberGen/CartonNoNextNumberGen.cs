/*
 * Issues carton numbers per shipping order by keeping one GenerateSerialNo for each order id and
 * handing it a callback that looks up the order's highest existing carton number, first from the
 * unit of work and then from the repository.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.DataProcessing.ProcessingNextNumberGen;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia.ProcessingNextNumberGen
{
    public class CartonNoNextNumberGen : IProcessingNextNumberGen
    {
        CrudRepositoryBase repo;
        Quantum.Framework.IWmsWorkContext iocContaier;
        /// <summary>
        /// Keyed by orderId and kept for the life of this instance, so repeated calls for one order
        /// reuse the same generator.
        /// </summary>
        private Dictionary<string, GenerateSerialNo> generateSerialNos;

        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        public CartonNoNextNumberGen(Quantum.Framework.IWmsWorkContext iocContaier, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.iocContaier = iocContaier;
            this.repo = repo;
            generateSerialNos = new Dictionary<string, GenerateSerialNo>();
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public string GenerateId(string id, string orderId)
        {
            // A null orderId makes the Dictionary lookup throw ArgumentNullException.
            if (!generateSerialNos.TryGetValue(orderId, out var generateSerialNo))
            {
                generateSerialNo = new GenerateSerialNo();
                generateSerialNos.Add(orderId, generateSerialNo);
            }
            return generateSerialNo.Generate(id, () => GetOrderMaxCartonId(orderId));
        }

        /// <summary>
        ///正在执行的单据下，最大箱号
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        private string GetOrderMaxCartonId(string orderId)
        {
            // Takes the highest CARTON_NO by string ordering; null or empty here falls through to
            // the repository query.
            string returnVal = unitOfWorkWrap.GetByQuery<shipping_packing_detail>(n => n.SHIPPING_ORDER_ID == orderId).Select(n => n.CARTON_NO).OrderByDescending(n => n).FirstOrDefault();
            if (string.IsNullOrEmpty(returnVal))
            {
                // Same query against the repository.
                returnVal = repo.GetQueryableByQuery<shipping_packing_detail>(n=>n.SHIPPING_ORDER_ID==orderId).Select(n => n.CARTON_NO).OrderByDescending(n => n).FirstOrDefault();
            }
            return returnVal;
        }
    }
}
