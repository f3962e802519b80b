using System;

namespace DravoVo.Utils
{
    [Serializable]
    public partial class ParseUnfindTypeException : ParseException
    {
    }
}
