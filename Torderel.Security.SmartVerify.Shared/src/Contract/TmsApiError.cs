/*
 * Outcome codes for transaction server calls. None is the zero default, and Successful is a
 * separate member.
 */
namespace Torderel.Security.SmartVerify.Shared.Contract
{
    public enum TmsApiError
    {
        /// <summary>
        /// None is zero and so the default value; an unset error reads as no failure.
        /// </summary>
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
