namespace DravoVo.Properties
{
    /// <summary>
    /// The program's fixed texts and theme values.
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// Grid line colours of the white, dark and black board themes.
        /// </summary>
        public static string SB_Theme_WhiteGridColor => "#FFD3D3D3";

        public static string SB_Theme_DarkGridColor => "#FF5A5A5A";

        public static string SB_Theme_BlackGridColor => "#FF404040";

        public static string MsgPlanedMeeting_ModifyAfterCurrent => "This planned meeting can be changed once the current meeting has ended.";
    }
}
