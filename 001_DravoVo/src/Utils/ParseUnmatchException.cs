using System;

namespace DravoVo.Utils
{
    /// <summary>
    /// 语义不匹配异常。
    /// </summary>
    [Serializable]
    public partial class ParseUnmatchException : ParseException
    {

    }
}
