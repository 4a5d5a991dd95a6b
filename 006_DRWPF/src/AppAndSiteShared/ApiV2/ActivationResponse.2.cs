/*
 * Lists the outcomes of an activation request as integers with fixed values starting at 1, so each
 * code keeps its number regardless of where it sits.
 */
namespace AppAndSiteShared.ApiV2
{
    public enum ActivationResponse : int
    {
        Success = 1
        ,InvalidLogin = 2
        ,BadKeyOrUserName = 3
        ,InvalidRequest = 4
        ,LicenseKeyAlreadyInUse = 5
        ,LicenseTooOld = 6
        ,InternalError = 7
        ,ClientError_CannotConnect = 8
        ,ClientError_Unknown = 9
        , ServiceUnavailable = 10
    }
}
