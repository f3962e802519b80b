using System;

namespace DravoVo.Utils
{
    /// <summary>
    /// 语义未完成异常。
    /// </summary>
    [Serializable]
    public partial class ParseNoEndException : ParseException
    {
    }
}
