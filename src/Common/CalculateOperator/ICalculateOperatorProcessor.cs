/*
 * Init takes a CalculationOperator, and IsMatch compares decimal values; its compareMaxVal is
 * optional and null by default.
 */
using System;

namespace SCM.WMS7.Service.Common.CalculateOperator
{
	public interface ICalculateOperatorProcessor
	{
		void Init(DTO.Enum.CalculationOperator calculationOperator);
		bool IsMatch(decimal val, decimal compareVal, decimal? compareMaxVal = null);
	}
}
