/*
 * AppFactory starts the app through Program with its own database and creates data through the
 * app's own services. PageTest renders components with bUnit on top of one AppFactory. bUnit's
 * container holds only fake authorization, navigation and UserIdStateService. Every other service
 * falls back to one scope of the running app, so pages and tests share its data.
 */
using Bunit;
using Bunit.TestDoubles;
using CompetitionResults.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CompetitionResults.Tests
{
    /// <summary>
    /// The app as Program joins it, on a database file of its own.
    /// </summary>
    public class AppFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// A fresh temp file per factory keeps tests apart; Program's EnsureCreated builds the
        /// schema in it at start.
        /// </summary>
        private readonly string _database = Path.Combine(Path.GetTempPath(), $"competition-results-{Guid.NewGuid():N}.db");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Overrides the configured connection string before Program reads it.
            builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={_database}");
        }

        /// <summary>
        /// Each call opens a new scope, so scoped services come back as new instances.
        /// </summary>
        public T Get<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

        public ApplicationDbContext Db() => Get<IDbContextFactory<ApplicationDbContext>>().CreateDbContext();

        public async Task<Competition> AddCompetitionAsync(string name, string managerId = "manager")
        {
            // The link leaves CompetitionId unset. EF fills it from the generated competition id
            // on save, and the returned competition then carries its Id.
            var competition = new Competition { Name = name, CompetitionManagers = [new CompetitionManager { ManagerId = managerId }] };
            await Get<CompetitionService>().AddCompetitionAsync(competition);
            return competition;
        }

        public async Task<Thrower> AddThrowerAsync(int competitionId, string name, int categoryId = 0, string nationality = "CZ")
        {
            // Surname is fixed to "S", so ranked names read like "Jan S".
            var thrower = new Thrower { Name = name, Surname = "S", Nationality = nationality, CompetitionId = competitionId, CategoryId = categoryId };
            await Get<ThrowerService>().AddThrowerAsync(thrower);
            return thrower;
        }

        public async Task<Discipline> AddDisciplineAsync(int competitionId, string name, bool divided = false, bool positions = false)
        {
            var discipline = new Discipline { Name = name, CompetitionId = competitionId, IsDividedToCategories = divided, HasPositionsInsteadPoints = positions };
            await Get<DisciplineService>().AddDisciplineAsync(discipline);
            return discipline;
        }

        public async Task<Category> AddCategoryAsync(int competitionId, string name)
        {
            var category = new Category { Name = name, CompetitionId = competitionId };
            await Get<CategoryService>().AddCategoryAsync(category);
            return category;
        }
    }

    /// <summary>
    /// Renders the app's pages with its own services, one circuit's scope, and a signed-in user
    /// whose roles each test sets; the app listens on a free port, where the result pages reach
    /// its hub.
    /// </summary>
    public abstract class PageTest : BunitContext
    {
        protected readonly AppFactory App = new();
        protected readonly BunitAuthorizationContext Auth;

        protected PageTest()
        {
            DefaultWaitTimeout = TimeSpan.FromSeconds(10);
            // Port 0 lets the system pick a free port. This must come before App.Services is first
            // read, because that read starts the server.
            App.UseKestrel(0);
            // Registered in bUnit's container so it reads the fake authentication state that
            // SignIn sets.
            Services.AddScoped<UserIdStateService>();
            Services.AddFallbackServiceProvider(App.Services.CreateScope().ServiceProvider);
            // The base URI is the address Kestrel actually bound, which is known only once the
            // server has started above.
            Services.AddSingleton<NavigationManager>(new ServerNavigation(App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/"));
            JSInterop.Mode = JSRuntimeMode.Loose;
            Auth = AddAuthorization();
        }

        protected CompetitionStateService State => Services.GetRequiredService<CompetitionStateService>();

        protected void SignIn(string userId, params string[] roles)
        {
            Auth.SetAuthorized(userId);
            Auth.SetRoles(roles);
            // UserIdStateService reads this claim, so the user id has to be set here as well.
            Auth.SetClaims(new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.NameIdentifier, userId));
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The app is disposed last, after bUnit has disposed the components that use its
            // services.
            App.Dispose();
        }

        private sealed class ServerNavigation : NavigationManager
        {
            public ServerNavigation(string baseUri) => Initialize(baseUri, baseUri);
        }
    }
}
