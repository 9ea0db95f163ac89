using Microsoft.AspNetCore.Identity;

namespace CompetitionResults.Data
{
    public class ApplicationUser : IdentityUser
    {
        /// <summary>
        /// Managers see the users of their own domain; users who sign up themselves get the empty
        /// domain.
        /// </summary>
        public string DomainName { get; set; } = string.Empty;
    }
}
