/*
 * Declares the abstract base of the parse errors, and a check that throws when a parsed symbol is
 * not the expected one.
 */
using System;

namespace DravoVo.Utils
{
    /// <summary>
    /// 语义解析异常类。
    /// 异常的子类。
    /// </summary>
    [Serializable]
    public abstract partial class ParseException : Exception
    {
        /// <summary>
        /// 构造函数。
        /// </summary>
        /// <param name="message">异常信息。</param>
        /// <param name="errorIndex">异常位置。</param>
        public ParseException(string message, int errorIndex)
            : this(message, errorIndex, null)
        {
        }

        /// <summary>
        /// 当两个字符串不相等时候，抛异常。
        /// </summary>
        public static void Assert(string strInput, string strNeed, int index)
        {
            // Ordinal comparison: Assert(")", "]", 5) throws, reporting "]" as needed, ")" as
            // found, and index 5. Equal strings, two nulls included, pass.
            if (strInput != strNeed)
            {
                throw new ParseWrongSymbolException(strNeed, strInput, index);
            }
        }
    }
}
