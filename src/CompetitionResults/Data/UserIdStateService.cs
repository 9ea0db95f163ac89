/*
 * Gives pages the current user's id. Each call asks the authentication state provider afresh and
 * reads the NameIdentifier claim, so a sign-in or sign-out shows on the next call.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;

namespace CompetitionResults.Data
{
    public class UserIdStateService
    {
        private readonly AuthenticationStateProvider _authenticationStateProvider;

        public UserIdStateService(AuthenticationStateProvider authenticationStateProvider)
        {
            _authenticationStateProvider = authenticationStateProvider;
        }

        /// <summary>
        /// The signed-in user's id, or null for a visitor.
        /// </summary>
        public async Task<string> GetUserIdAsync()
        {
            var state = await _authenticationStateProvider.GetAuthenticationStateAsync();
            return state.User.FindFirstValue(ClaimTypes.NameIdentifier)!;
        }
    }
}
