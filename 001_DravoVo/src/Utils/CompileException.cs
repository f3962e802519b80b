using System;

namespace DravoVo.Utils
{
    /// <summary>
    /// 编译器异常。
    /// </summary>
    [Serializable]
    public abstract partial class CompileException : Exception
    {
        /// <summary>
        /// 构造函数。
        /// </summary>
        /// <param name="message">异常信息。</param>
        /// <param name="errorIndex">异常发生索引。</param>
        public CompileException(string message, int errorIndex)
            : this(message, errorIndex, null)
        {

        }
    }
}
