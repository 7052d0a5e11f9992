/*
 * Token server settings, bound from the AuthenticationTokenServiceOptions section: the token and
 * revocation endpoints, the client id and the requested scope.
 */
namespace Torderel.Security.SmartVerify.Shared.Services.AuthenticationTokenServiceDtos
{
    public class AuthenticationTokenServiceOptions
    {
        public string TokenEndpoint { get; set; }

        public string RevocationEndpoint { get; set; }

        public string ClientId { get; set; }

        public string Scope { get; set; }
    }
}
