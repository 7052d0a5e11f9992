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
        Deserialize
    }
}
