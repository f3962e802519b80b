using System;

namespace DravoVo.Utils
{
    /// <summary>
    /// 运算错误符号异常。
    /// </summary>
    [Serializable]
    public partial class ParseWrongSymbolException : ParseException
    {
    }
}
