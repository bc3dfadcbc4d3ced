using Dapper;
using MySqlConnector;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.LocStrategy
{
    /// <summary>
    /// Builds the location strategy checks of a location; each is set up through the setters on
    /// LocStrategyValidation.
    /// </summary>
    public class LocStrategyValidationBuilder
    {
        public LocStrategyValidationBuilder()
        {
            
        }

        /// <summary>
        /// The checks of the Common/LocStrategy classes that apply to the location, set up for this
        /// operation: the count limits check their own MAX_* settings, SKU and lot mixing are
        /// checked only where the location does not allow them (IS_MIXSKU / IS_MIXLOT "N"). The
        /// caller runs Check() and then Dispose() on each.
        /// </summary>
        public static List<LocStrategyValidation> Builder(IWmsWorkContext unity, LocStrategyOperationType operationType, LocStrategyBusinessType businessType,
            location loc, LocStrategyData locStrategyData, List<LocStrategyData> nowOrderLocStrategyDatas)
        {
            var validations = new List<LocStrategyValidation>
            {
                new LocStrategyBaseCountLimit(unity),
                new LocStrategySkuCountLimit(unity),
                new LocStrategySkuTypeCountLimit(unity),
                new LocStrategySkuGroupCountLimit(unity),
                new LocStrategyLotCountLimit(unity),
                new LocStrategyLpnCountLimit(unity),
                new LocStrategyCaseCountLimit(unity),
                new LocStrategySkuReplenishmentLimit(unity),
            };
            if (loc?.IS_MIXSKU == "N")
            {
                validations.Add(new LocStrategySkuMixed(unity));
            }
            if (loc?.IS_MIXLOT == "N")
            {
                validations.Add(new LocStrategyLotMixed(unity));
            }
            foreach (var validation in validations)
            {
                // SetLocation comes first: SetLocStrategyData fills an empty target from it.
                validation.SetLocation(loc);
                validation.SetOperationAndBusunessType(operationType, businessType);
                validation.SetNowOrderProcessedDatas(nowOrderLocStrategyDatas);
                validation.SetLocStrategyData(locStrategyData);
            }
            return validations;
        }
    }
}
