namespace DravoVo.Utils
{
    /// <summary>
    /// Shows whether a hosted-network setting came from the user or from group policy, or is
    /// read-only.
    /// </summary>
    internal enum WlanOpCodeValueType
    {
        QueryOnly,
        SetByGroupPolicy,
        SetByUser,
        Invalid,
    }
}
