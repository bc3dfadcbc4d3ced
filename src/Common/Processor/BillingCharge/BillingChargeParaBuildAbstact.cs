/*
 * Turns a document object into billing charge parameters. Initialize logs the object, then finds
 * each billing object type listed as a public static field of BillObjectType for which the
 * document has a non-empty id property, and reads the document's primary key. Build then returns
 * one BillingChargePara per type found. Before each one, it sets CurrentBillingType so that
 * subclass hooks (RateFieldName, GetObjectId, GetPriceObjectId) can act per type. Initialize must
 * be called before Build.
 */
using FENLARIA.WMS7.Service.Common.Processor.BillingCharge;
using System;
using System.Collections.Generic;
using System.Reflection;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.ConvertValue;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Reflection;

namespace SCM.WMS7.Service.Common.Processor.BillingCharge
{
    public abstract class BillingChargeParaBuildAbstact
    {
        /// <summary>
        /// Stamped on every rate contract type this builder produces.
        /// </summary>
        public abstract string BusinessType { get; }

        /// <summary>
        /// Name of the document property read into PrimaryValue; it is also passed along as the
        /// price's PrimaryName.
        /// </summary>
        public abstract string PrimaryField { get; }

        /// <summary>
        /// Billing object type mapped to the id the document holds for that type.
        /// </summary>
        protected Dictionary<string, string> BillingObjectMap { get; set; }

        protected object BillingObject { get; set; }

        public string PrimaryValue { get; set; }

        /// <summary>
        /// Null by default, which means the rate object is the document's own id for the current
        /// type.
        /// </summary>
        protected virtual string RateFieldName
        {
            get { return null; }
        }

        private string _currentBillingType;

        /// <summary>
        /// Set by Build before each map entry is turned into parameters; subclass overrides read
        /// it.
        /// </summary>
        protected string CurrentBillingType
        {
            get
            {
                return _currentBillingType;
            }
            private set
            {
                _currentBillingType = value;
            }
        }

        public void Initialize(object obj)
        {
            if (obj == null)
            {
                throw new BusinessException(C.R("Billing_000037"));
            }

            CommonMethod.InsertTxt(string.Format(C.R("Processor_BillingCharge_000001"), obj.JsonSerializer()));

            this.BillingObject = obj;
            // The map is built before the primary key is read; a document without the PrimaryField
            // property throws at that point.
            this.BuildBillingObjectMap();
            this.SetPrimaryValue();
        }

        private void SetPrimaryValue()
        {
            var prop = BillingObject.GetType().GetPropertyInfoFromCache(PrimaryField);
            if (prop != null)
            {
                PrimaryValue = Convert.ToString(prop.GetValue(BillingObject));
            }
            else
            {
                throw new BusinessException(C.R("Processor_BillingCharge_000002"));
            }
        }

        /// <summary>
        /// 从单据中获取可用收费对象
        /// </summary>
        private void BuildBillingObjectMap()
        {
            BillingObjectMap = new Dictionary<string, string>();
            // Every public static field of BillObjectType is read as a string. Fields whose value
            // is empty are skipped.
            FieldInfo[] fields = typeof(BillObjectType).GetFields(BindingFlags.Static | BindingFlags.Public);

            Type type = this.BillingObject.GetType();

            foreach (var field in fields)
            {
                var billType = Convert.ToString(field.GetValue(null));
                if (string.IsNullOrEmpty(billType))
                {
                    continue;
                }

                // Types whose mapped property is missing from the document, or whose value is
                // empty, are left out, so the map lists only the types the document actually
                // carries. Add throws if two fields share the same value.
                string objectField = GetTypeField(billType);
                PropertyInfo objectFieldProperty = type.GetPropertyInfoFromCache(objectField);
                if (objectFieldProperty == null)
                {
                    continue;
                }

                var billingObjectId = Convert.ToString(objectFieldProperty.GetValue(BillingObject));
                if (!string.IsNullOrEmpty(billingObjectId))
                {
                    BillingObjectMap.Add(billType, billingObjectId);
                }
            }
        }

        private string GetBillingObjectValueByField(string field)
        {
            var billingType = this.BillingObject.GetType();
            var prop = billingType.GetPropertyInfoFromCache(field);

            // Unlike map building, which skips missing properties, a missing rate field is an
            // error.
            if (prop == null)
            {
                throw new BusinessException(C.R("Processor_BillingCharge_000003") + ":" + field);
            }
            return Convert.ToString(prop.GetValue(BillingObject));
        }

        protected virtual string GetTypeField(string type)
        {
            //Owner => OwnerId
            return (type + "Id").MapField();
        }

        public List<BillingChargePara> Build(BillingChargeParameters bcParam = null)
        {
            var list = new List<BillingChargePara>();

            //一个单据对象可能对应多个收费对象
            foreach (var item in BillingObjectMap)
            {
                this.SetCurrentBillingType(item.Key); //设置当前收费业务类型

                //一个单据对象收费计价参数
                list.Add(BillingChargePara(item.Key, item.Value, bcParam));
            }

            return list;
        }

        private void SetCurrentBillingType(string type)
        {
            CurrentBillingType = type;
        }

        /// <summary>
        /// The first parameter receives the billing object type (the map key) and the second
        /// receives the document's id for that type.
        /// </summary>
        private BillingChargePara BillingChargePara(string billingObjectId, string objectValue, BillingChargeParameters bcPara)
        {
            var rateObjectId = objectValue;
            // Example: for an inbound document with Owner id "A" and RATE_OBJECT_ID "B", the rate
            // object becomes "B", while the price ObjectId below stays "A". An empty rate field
            // keeps "A".
            if (!string.IsNullOrEmpty(RateFieldName))
            {
                var rateField = GetBillingObjectValueByField(RateFieldName);
                if (!string.IsNullOrEmpty(rateField))
                {
                    rateObjectId = rateField;
                }
            }

            var rateType = new RateContractType
            {
                TypeSC = billingObjectId,
                ObjectId = GetObjectId(rateObjectId),
                BusinessType = BusinessType
            };

            // The price's ObjectId comes from the document's own id, while RateOwnerId and
            // RateOwnerName both carry the possibly substituted rate object.
            var price = new PriceMethodPara
            {
                TypeSC = rateType.TypeSC,
                ObjectId = GetPriceObjectId(objectValue),
                PrimaryName = PrimaryField,
                PrimaryValue = PrimaryValue,
                RateOwnerId = rateObjectId,
                RateOwnerName = rateObjectId,
            };

            // Optional overrides: a non-empty TableName is always applied, and a non-empty
            // ObjectId replaces the price object only for the Owner type.
            if (bcPara != null)
            {
                if (!string.IsNullOrEmpty(bcPara.TableName))
                {
                    price.TableName = bcPara.TableName;
                }
                if (!string.IsNullOrEmpty(bcPara.ObjectId) && billingObjectId == BillObjectType.Owner)
                {
                    price.ObjectId = bcPara.ObjectId;
                }
                if (!string.IsNullOrEmpty(bcPara.ObjectId) && billingObjectId == BillObjectType.Owner)
                {
                    price.ObjectId = bcPara.ObjectId;
                }
            }

            CommonMethod.InsertTxt(string.Format(C.R("Processor_BillingCharge_000004"), rateType.JsonSerializer()));
            CommonMethod.InsertTxt(string.Format(C.R("Processor_BillingCharge_000005"), price.JsonSerializer()));
            return new BillingChargePara
            {
                RateType = rateType,
                PriceMethod = price,
            };
        }

        /// <summary>
        /// 获取计价用对象ID
        /// </summary>
        /// <param name="objectValue"></param>
        /// <returns></returns>
        protected virtual string GetPriceObjectId(string objectValue)
        {
            // By default, the price uses the document's id for the current type unchanged.
            return objectValue;
        }

        /// <summary>
        /// 获取计费项用对象ID
        /// </summary>
        /// <param name="rateObjectId"></param>
        /// <returns></returns>
        protected virtual string GetObjectId(string rateObjectId)
        {
            // By default, the rate contract uses the rate object id unchanged.
            return rateObjectId;
        }
    }
}
