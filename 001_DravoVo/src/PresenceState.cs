namespace DravoVo
{
    /// <summary>
    /// A participant's presence, as DrawingAccess's callbacks report it; no member is read here.
    /// </summary>
    public enum PresenceState
    {
    }
}
