/*
 * Proxy choice passed to IHttpClientService.SetProxy. Undefined is the enum's zero default.
 */
namespace Torderel.Security.SmartVerify.Shared.Contract
{
    public enum ProxyMode
    {
        Undefined,
        NoProxy,
        SystemProxy,
        CustomProxy
    }
}
