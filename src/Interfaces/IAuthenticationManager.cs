/*
 * Declares one asynchronous sign-in returning an ADAL AuthenticationResult for an authority,
 * resource, client id and return URI.
 */
using System.Threading.Tasks;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace GaltaTia.Interfaces
{
    public interface IAuthenticationManager
    {
        Task<AuthenticationResult> Authenticate(string authority, string resource, string clientId, string returnUri);
    }
}
