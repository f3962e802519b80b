using System;

namespace DravoVo.Utils
{
    /// <summary>
    /// 字符解析异常。
    /// </summary>
    [Serializable]
    public partial class ParseUnknownException : ParseException
    {
    }
}
