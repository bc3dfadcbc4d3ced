using System.Collections.Generic;

/// <summary>
/// GS1序列格式
/// </summary>
public class GS1SerialFormat
{
    /// <summary>
    /// 起始位置
    /// </summary>
    public int Begin_Index { get; set; }

    /// <summary>
    /// 长度
    /// </summary>
    public int Length { get; set; }

    /// <summary>
    /// 有效值
    /// </summary>
    public List<string> ValidValues { get; set; }

    /// <summary>
    /// 字段名
    /// </summary>
    public string FieldName { get; set; }
}
