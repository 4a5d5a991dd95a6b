/*
 * Maps each activation outcome to an HTTP status code: success to 200, client-side rejections to
 * 400 and internal errors to 503.
 */
using System;

namespace AppAndSiteShared.ApiV2
{
	public static class EnumExtensionMethods
	{
        public static int ToStatusCode(this ActivationResponse ar)
        {
            switch (ar)
            {
                case ActivationResponse.Success:
                    return 200;
                case ActivationResponse.InvalidLogin:
                case ActivationResponse.BadKeyOrUserName:
                case ActivationResponse.InvalidRequest:
                case ActivationResponse.LicenseKeyAlreadyInUse:
                case ActivationResponse.LicenseTooOld:
                    return 400;
                case ActivationResponse.InternalError:
                    return 503;
                default:
                    // A value outside the named members, e.g. a cast int, throws instead of
                    // getting a code, so a new enum member needs a case here.
                    throw new NotSupportedException(ar.ToString());
            }
        }
    }
}
