/*
 * Lists the outcomes of an app activation request as a data-contract enum; members serialise by
 * name, so renaming one changes the wire value.
 */
using System.Runtime.Serialization;
namespace AppAndSiteShared.ApiV2
{
	[DataContract]
	public enum ActivationResponse
	{
		[EnumMember]
		Success,
		[EnumMember]
		BadKeyOrUserName,
		[EnumMember]
		InvalidLogin,
		[EnumMember]
		InternalError,
		[EnumMember]
		InvalidRequest,
		[EnumMember]
		LicenseKeyAlreadyInUse,
		[EnumMember]
		LicenseTooOld
	}
}
