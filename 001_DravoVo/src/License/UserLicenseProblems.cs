namespace DravoVo.License
{
    /// <summary>
    /// Why the signed-in user's account has no licence to use, if any.
    /// </summary>
    public enum UserLicenseProblems
    {
        None,
        UserApp_FullLicense_None_Licenses_Left
    }
}
