/*
 * Outcome codes for transaction server calls. None is the zero default, and Successful is a
 * separate member.
 */
namespace Torderel.Security.SmartVerify.Shared.Contract
{
    public enum TmsApiError
    {
        None,
        Authentication,
        HttpRequest,
        NotSuccessful,
        Deserialize,
        TimeDifference,
        InvalidGrant,
        Successful
    }
}
