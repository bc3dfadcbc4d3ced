// CalculatorStockupInfo is no type of SCM.WMS7.DTO.InternalCall.Parameter: the code means the namespace
// SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Order.CalculatorStockupInfo
// (CalculatorStockupInfo.CalculatorStockupInfoBuilder.Create(...)), which a class of this name hid.
