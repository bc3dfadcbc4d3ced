/*
 * Produces one ReceiptEditDTO, taking no input at call time.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptProcess
{
	public interface IGenerateReceiptProcessor 
	{
		ReceiptEditDTO GetProcessData();
	}
}
