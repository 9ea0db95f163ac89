/*
 * Runs the app in memory through AppFactory's test server. One test checks that the home page,
 * scripts, styles and Identity screens are served; the other checks that both score-changing
 * ResultService methods reach a SignalR client.
 */
using CompetitionResults.Data;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;

namespace CompetitionResults.Tests
{
    public class AppTests
    {
        [Fact]
        public async Task StartServesTheAppItsScriptsAndTheSignInScreens()
        {
            using var app = new AppFactory();
            var client = app.CreateClient();

            var home = await client.GetStringAsync("/");
            Assert.Contains("_framework/blazor.web.js", home);
            // Covers the framework script, an app script, two files mapped from node_modules under
            // /lib, and the Identity UI pages.
            foreach (var path in new[] { "/_framework/blazor.web.js", "/js/app.js", "/lib/bootstrap/dist/css/bootstrap.min.css", "/lib/html2pdf.js/dist/html2pdf.bundle.min.js", "/Identity/Account/Login", "/Identity/Account/Register" })
            {
                var response = await client.GetAsync(path);
                Assert.True(response.IsSuccessStatusCode, path);
            }
        }

        [Fact]
        public async Task SavingAndClearingScoresNotifiesTheResultPages()
        {
            using var app = new AppFactory();
            var connection = new HubConnectionBuilder()
                .WithUrl(new Uri(app.Server.BaseAddress, "notificationHub"), options =>
                {
                    // The hub client goes through the in-memory test server instead of a network
                    // socket.
                    options.HttpMessageHandlerFactory = _ => app.Server.CreateHandler();
                    // Long polling runs over plain HTTP requests, which that handler can carry.
                    options.Transports = HttpTransportType.LongPolling;
                })
                .Build();
            var notices = 0;
            // Each notice releases one count, so each wait consumes exactly one notice.
            var received = new SemaphoreSlim(0);
            connection.On("CompetitionChanged", () => { notices++; received.Release(); });
            // Connects before any data changes, so the first notice cannot be missed.
            await connection.StartAsync();

            var competition = await app.AddCompetitionAsync("Open");
            var thrower = await app.AddThrowerAsync(competition.Id, "Jan");
            var discipline = await app.AddDisciplineAsync(competition.Id, "Axe");
            await app.Get<ResultService>().UpdateScoresAsync(competition.Id, thrower.Id, new Dictionary<int, double?> { [discipline.Id] = 5 });
            // Waits for the first notice before deleting, so both notices are counted in order.
            Assert.True(await received.WaitAsync(TimeSpan.FromSeconds(10)));
            await app.Get<ResultService>().DeleteResultsAsync(competition.Id);
            Assert.True(await received.WaitAsync(TimeSpan.FromSeconds(10)));

            Assert.Equal(2, notices);
            await connection.DisposeAsync();
        }
    }
}
