/*
 * Hands out serial numbers made of an id, a separator and a zero-padded counter. The counter
 * continues from the highest existing serial, which is fetched on the first Generate call and then
 * counted on in memory. A null result means the counter has reached the maximum or the existing
 * serial could not be read.
 */
using System;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 按规则生成序列号及种子
    /// </summary>
    public class GenerateSerialNo
    {
        private decimal maxSerialNo;
        private decimal maxNumber;
        private int numberLength;
        private string separator;
        /// <summary>
        /// 构造方法
        /// </summary>
        public GenerateSerialNo()
        {
            // The defaults give 001 through 999 with no separator.
            maxNumber = new decimal(999);
            numberLength = 3;
            separator = string.Empty;
        }

        /// <summary>
        /// 设置最大号码
        /// </summary>
        /// <param name="maxNumber"></param>
        public void SetMaxNumber(decimal maxNumber)
        {
            this.maxNumber = maxNumber;
            // The number of digits in the maximum sets the padding: 9999 gives 4 after four
            // divisions by ten.
            numberLength = 0;
            while (maxNumber > 0)
            {
                maxNumber = decimal.Truncate(maxNumber / 10);
                numberLength++;
            }
        }
        /// <summary>
        /// 设置分隔符
        /// </summary>
        /// <param name="separator"></param>
        public void SetSeparator(string separator)
        {
            this.separator = separator;
        }

        /// <summary>
        /// 生成序列号
        /// </summary>
        /// <param name="id">一般为popnumber</param>
        /// <param name="getMaxSerialNoFunc">获取当前最大序列号的方法</param>
        /// <returns></returns>
        public string Generate(string id, Func<string> getMaxSerialNoFunc)
        {
            if (maxNumber < 1)
            {
                return null;
            }
            // Zero means the counter is not loaded yet; later calls reuse it without calling the
            // function again.
            if (maxSerialNo == 0)
            {
                var str = getMaxSerialNoFunc.Invoke();
                var number = 0;
                if (!string.IsNullOrEmpty(str))
                {
                    // Reads the last numberLength characters as the current number. Text that is not
                    // numeric makes Generate return null.
                    if (!int.TryParse(str.Substring(str.Length - numberLength, numberLength), out number))
                    {
                        return null;
                    }
                    if (number == maxNumber)
                    {
                        return null;
                    }
                }
                maxSerialNo = number;
            }
            if (maxSerialNo >= maxNumber)
            {
                return null;
            }
            maxSerialNo++;
            // For example, with id "P1", separator "-" and a stored maximum of "P1-007", the
            // counter goes from 7 to 8 and the result is "P1-008".
            return id + separator + maxSerialNo.ToString().PadLeft(numberLength, '0');
        }
    }
}
