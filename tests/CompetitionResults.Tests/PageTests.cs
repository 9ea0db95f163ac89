/*
 * Renders the app's Razor pages with bUnit on a PageTest base, which supplies SignIn, the shared
 * State, the App helpers and the service container. Each test drives a page as a user would: it
 * clicks buttons, changes inputs and waits for re-renders. It then checks both the markup and the
 * data that the services read back. Changes to State.SelectedCompetitionId and other calls that
 * render run through cut.InvokeAsync, so they reach the page on the renderer's thread. Identity's
 * UserManager and RoleManager come from the same container to create users and check roles.
 */
using Bunit;
using CompetitionResults.Data;
using CompetitionResults.Pages;
using CompetitionResults.Shared;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace CompetitionResults.Tests
{
    public class PageTests : PageTest
    {
        [Fact]
        public async Task NewCompetitionIsStoredWithItsManagerAndAnEmptyNameIsRefused()
        {
            SignIn("u1", "Manager");
            var cut = Render<CompetitionsList>();

            // The first button opens the empty form; submitting it with no name must show the
            // required-field message instead of storing anything.
            cut.Find("button").Click();
            cut.Find("button[type=submit]").Click();
            cut.WaitForAssertion(() => Assert.Contains("The Name field is required.", cut.Find(".validation-errors").TextContent));
            cut.Find("#name").Change("Spring Open");
            cut.Find("button[type=submit]").Click();

            cut.WaitForAssertion(() => Assert.Contains("Spring Open", cut.Find("table").TextContent));
            // The new competition is linked to the signed-in manager u1, not just listed on the
            // page.
            Assert.Equal(["Spring Open"], (await App.Get<CompetitionService>().GetCompetitionsForManagerAsync("u1")).Select(c => c.Name));
        }

        [Fact]
        public async Task AdminAddsAManagerAndSeesIdentitysRefusalOfAPassword()
        {
            var users = Services.GetRequiredService<UserManager<ApplicationUser>>();
            // The admin account exists in Identity as well as in the sign-in, so the page can look
            // it up.
            await users.CreateAsync(new ApplicationUser { UserName = "admin@results.example", Email = "admin@results.example" }, "Admin123!");
            SignIn("admin@results.example", "Admin");
            var cut = Render<Administration>();

            cut.WaitForElement("button.btn-success").Click();
            cut.Find("input[placeholder=UserName]").Change("manager@results.example");
            cut.Find("input[placeholder=Email]").Change("manager@results.example");
            // "short" is five characters, and Identity refuses it; the page must show Identity's
            // own message in red and keep the dialog open for a retry.
            cut.Find("input[placeholder=Password]").Change("short");
            cut.Find("select").Change("Manager");
            cut.Find(".modal button.btn-primary").Click();
            cut.WaitForAssertion(() => Assert.Contains("Passwords must be at least 6 characters.", cut.Find("span[style='color:red']").TextContent));
            // The retry in the same dialog has to work after the refusal.
            cut.Find("input[placeholder=Password]").Change("Manager123!");
            cut.Find(".modal button.btn-primary").Click();

            cut.WaitForAssertion(() => Assert.Contains("manager@results.example", cut.Find("tbody").TextContent));
            var manager = await users.FindByNameAsync("manager@results.example");
            // The chosen role in the select is stored through Identity, not only shown in the
            // table.
            Assert.True(await users.IsInRoleAsync(manager!, "Manager"));
        }

        [Fact]
        public async Task AssignedManagerGetsTheCompetition()
        {
            var users = Services.GetRequiredService<UserManager<ApplicationUser>>();
            var manager = new ApplicationUser { UserName = "manager@results.example" };
            // Created without a password, because this test only needs a user to assign.
            await users.CreateAsync(manager);
            await App.AddCompetitionAsync("Cup");
            SignIn("admin", "Admin");
            var cut = Render<Managers>();

            cut.Find("button.btn-link").Click();
            cut.Find("button.btn-primary").Click();

            // The assignment is read back by the user's Id, which CreateAsync filled in on the
            // object.
            cut.WaitForAssertion(async () => Assert.Equal(["Cup"], (await App.Get<CompetitionService>().GetCompetitionsForManagerAsync(manager.Id)).Select(c => c.Name)));
        }

        [Fact]
        public async Task CategoriesAreAddedEditedAndFollowTheSelectedCompetition()
        {
            var open = await App.AddCompetitionAsync("Open");
            var cup = await App.AddCompetitionAsync("Cup");
            await App.AddCategoryAsync(cup.Id, "Veterans");
            // The page starts on Open, while Veterans belongs to Cup; the last checks only pass if
            // the list reloads on a competition change.
            State.SelectedCompetitionId = open.Id;
            SignIn("u1", "Admin");
            var cut = Render<CategoriesList>();

            cut.Find("button").Click();
            cut.Find("#name").Change("Juniors");
            cut.Find("button[type=submit]").Click();
            cut.WaitForAssertion(() => Assert.Contains("Juniors", cut.Find("tbody").TextContent));
            // The first row's button edits Juniors, which is the only category of Open.
            cut.FindAll("tbody button")[0].Click();
            cut.Find("#name").Change("Kids");
            cut.Find("button[type=submit]").Click();
            cut.WaitForAssertion(() => Assert.Equal("Kids", cut.Find("tbody td").TextContent));

            // Set on the renderer's thread, because the page re-renders in response to the state
            // change.
            await cut.InvokeAsync(() => State.SelectedCompetitionId = cup.Id);
            cut.WaitForAssertion(() => Assert.Contains("Veterans", cut.Find("tbody").TextContent));
            // Kids belongs to Open, so it must not appear in Cup's list.
            Assert.DoesNotContain("Kids", cut.Find("tbody").TextContent);
        }

        [Fact]
        public async Task DisciplineIsAddedWithItsFlags()
        {
            var open = await App.AddCompetitionAsync("Open");
            State.SelectedCompetitionId = open.Id;
            SignIn("u1", "Admin");
            var cut = Render<DisciplinesList>();

            cut.Find("button").Click();
            cut.Find("#name").Change("Duel");
            // Only the positions flag is set, so the divided flag must stay false; this shows the
            // two checkboxes are bound to separate properties.
            cut.Find("#positions").Change(true);
            cut.Find("button[type=submit]").Click();

            cut.WaitForAssertion(() => Assert.Contains("Duel", cut.Find("tbody").TextContent));
            var discipline = Assert.Single(await App.Get<DisciplineService>().GetAllDisciplinesAsync(open.Id));
            Assert.True(discipline.HasPositionsInsteadPoints);
            Assert.False(discipline.IsDividedToCategories);
        }

        [Fact]
        public async Task ThrowerIsAddedInTheChosenCategoryAndCountedInTheSummary()
        {
            var open = await App.AddCompetitionAsync("Open");
            await App.AddCategoryAsync(open.Id, "Men");
            var women = await App.AddCategoryAsync(open.Id, "Women");
            // Jan is already in Women with country GB, so the summary counts Women 2 and countries
            // 2 once Eva is added.
            await App.AddThrowerAsync(open.Id, "Jan", women.Id, "GB");
            State.SelectedCompetitionId = open.Id;
            SignIn("u1", "Admin");
            var cut = Render<ThrowersList>();

            cut.Find("button").Click();
            // Categories load after the form opens, so the select is only filled once the options
            // exist.
            cut.WaitForElement("#category option");
            cut.Find("#name").Change("Eva");
            cut.Find("#surname").Change("Mala");
            cut.Find("#category").Change(women.Id.ToString());
            cut.Find("#camping").Change(true);
            cut.Find("#tshirtsize").Change("M");
            cut.Find("button[type=submit]").Click();

            cut.WaitForAssertion(() => Assert.Contains("Eva", cut.Find("tbody").TextContent));
            var summary = cut.Find("div[style='margin-top: 20px;']").TextContent;
            // The summary below the table counts every thrower of the competition, per category,
            // camping and T-shirt size; Men appears with 0 though it is empty.
            Assert.Contains("Total countries: 2", summary);
            Assert.Contains("Men: 0", summary);
            Assert.Contains("Women: 2", summary);
            Assert.Contains("Total campers: 1", summary);
            Assert.Contains("M: 1", summary);
        }

        [Fact]
        public async Task VisitorRegistersWithCampingAndShirtOnlyWhereTheCompetitionOffersThem()
        {
            var plain = await App.AddCompetitionAsync("Plain");
            var open = new Competition { Name = "Open", CampingOnSiteAvailable = true, TShirtAvailable = true, TShirtLink = "shirt.png" };
            await App.Get<CompetitionService>().AddCompetitionAsync(open);
            await App.AddCategoryAsync(open.Id, "Men");
            // No SignIn: the registration page is used as a visitor, starting on Plain, which
            // offers neither camping nor T-shirts.
            var cut = Render<Registration>(parameters => parameters.Add(p => p.CompetitionId, plain.Id));

            cut.Find("button").Click();
            cut.WaitForElement(".modal.show");
            // Plain offers neither, so the form leaves both fields out entirely instead of
            // disabling them.
            Assert.Empty(cut.FindAll("#camping"));
            Assert.Empty(cut.FindAll("#tshirt"));

            // Choosing another competition in the styled select moves the shared selection, which
            // the next form opening reads.
            cut.Find("select[style]").Change(open.Id.ToString());
            cut.WaitForAssertion(() => Assert.Equal(open.Id, State.SelectedCompetitionId));
            cut.Find("button").Click();
            cut.WaitForElement("#camping");
            // The T-shirt image comes from the competition's TShirtLink.
            Assert.Equal("shirt.png", cut.Find(".modal.show img").GetAttribute("src"));
            cut.Find("#surname").Change("Vis");
            // The surname alone is not enough; the missing name must be refused before anything is
            // stored.
            cut.Find("button[type=submit]").Click();
            cut.WaitForAssertion(() => Assert.Contains("The Name field is required.", cut.Find(".validation-errors").TextContent));
            cut.Find("#name").Change("Ana");
            cut.Find("#camping").Change(true);
            cut.Find("#tshirt").Change(true);
            cut.Find("#tshirtsize").Change("S");
            cut.Find("button[type=submit]").Click();

            cut.WaitForAssertion(() => Assert.Contains("Ana", cut.Find("tbody").TextContent));
            Assert.Contains("Total campers: 1", cut.Markup);
            var thrower = Assert.Single(await App.Get<ThrowerService>().GetAllThrowersAsync(open.Id));
            // The shirt checkbox reaches the stored thrower as WantTShirt.
            Assert.True(thrower.WantTShirt);
        }

        [Fact]
        public async Task EditedScoresAreSavedFromTheScoresPage()
        {
            var open = await App.AddCompetitionAsync("Open");
            var axe = await App.AddDisciplineAsync(open.Id, "Axe");
            var jan = await App.AddThrowerAsync(open.Id, "Jan");
            State.SelectedCompetitionId = open.Id;
            // A plain User may edit scores.
            SignIn("u1", "User");
            var cut = Render<ScoresList>();

            cut.WaitForElement("tbody button").Click();
            // The dialog's number input appears only after the row's button is clicked; 12.5
            // checks that decimals survive the round trip.
            cut.WaitForElement(".modal.show input[type=number]").Change("12.5");
            cut.Find(".modal.show .btn-primary").Click();

            cut.WaitForAssertion(() => Assert.Contains("12.5", cut.Find("tbody").TextContent));
            Assert.Equal(12.5, (await App.Get<ResultService>().GetScoresByThrowerIdAsync(jan.Id, open.Id))[axe.Id]);
        }

        [Fact]
        public async Task HomePageBacksUpAndClearsTheDatabaseAfterTheConfirm()
        {
            await App.AddCompetitionAsync("Open");
            // Every confirm call answers true, so both the backup and the clear go ahead without a
            // real browser dialog.
            JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
            SignIn("admin", "Admin");
            var cut = Render<CompetitionResults.Pages.Index>();

            cut.Find("button:nth-of-type(1)").Click();
            // downloadJson gets the JSON first and then exactly one further argument, a file name
            // starting with "backup_".
            cut.WaitForAssertion(() => Assert.Single(JSInterop.VerifyInvoke("downloadJson").Arguments.Skip(1), name => ((string)name!).StartsWith("backup_")));
            Assert.Contains("Open", (string)JSInterop.VerifyInvoke("downloadJson").Arguments[0]!);
            // The third button is the clear; after the confirm, no competitions remain.
            cut.Find("button:nth-of-type(3)").Click();

            cut.WaitForAssertion(async () => Assert.Empty(await App.Get<CompetitionService>().GetAllCompetitionsAsync()));
        }

        private async Task<ApplicationUser> AddUserAsync(string name, params string[] roles)
        {
            var users = Services.GetRequiredService<UserManager<ApplicationUser>>();
            var roleManager = Services.GetRequiredService<RoleManager<IdentityRole>>();
            // All users share the same DomainName, so the domain filter on the Administration page
            // puts them together; the password meets Identity's rules.
            var user = new ApplicationUser { UserName = name, Email = name, DomainName = "" };
            await users.CreateAsync(user, "Secret123!");
            foreach (var role in roles)
            {
                // Roles are created on first use, because a fresh store has none.
                if (!await roleManager.RoleExistsAsync(role)) await roleManager.CreateAsync(new IdentityRole(role));
                await users.AddToRoleAsync(user, role);
            }
            return user;
        }

        [Fact]
        public async Task ManagerSeesTheUsersOfTheirDomainWithoutTheAdmins()
        {
            await AddUserAsync("admin@results.example", "Admin");
            await AddUserAsync("manager@results.example", "Manager");
            await AddUserAsync("thrower@results.example", "User");
            SignIn("manager@results.example", "Manager");
            var cut = Render<Administration>();

            cut.WaitForAssertion(() => Assert.Contains("thrower@results.example", cut.Find("tbody").TextContent));
            // The admin is in the same domain, yet a manager must not see them in the list.
            Assert.DoesNotContain("admin@results.example", cut.Find("tbody").TextContent);
        }

        [Fact]
        public async Task AnAdminWhoIsAlsoAUserKeepsEveryRoleAndEditsShowTheHighestRole()
        {
            await AddUserAsync("admin@results.example", "Admin", "User");
            // No roles, so the edit dialog has to show the lowest choice.
            await AddUserAsync("viewer@results.example");
            SignIn("admin@results.example", "Admin", "User");
            var cut = Render<Administration>();

            cut.WaitForAssertion(() => Assert.Contains("viewer@", cut.Find("tbody").TextContent));
            cut.FindAll("tbody tr").First(r => r.TextContent.Contains("admin@")).QuerySelector("button")!.Click();
            // The admin holds Admin and User, and the dialog shows Admin, the highest of them.
            cut.WaitForAssertion(() => Assert.Equal("Admin", cut.Find("select").GetAttribute("value")));
            // The options run from lowest to highest rank.
            Assert.Equal(["Viewer", "User", "Manager", "Admin"], cut.FindAll("option").Select(o => o.TextContent));
            cut.Find("button.close").Click();
            cut.FindAll("tbody tr").First(r => r.TextContent.Contains("viewer@")).QuerySelector("button")!.Click();
            cut.WaitForAssertion(() => Assert.Equal("Viewer", cut.Find("select").GetAttribute("value")));
            // Saving Viewer unchanged must not give the user any role.
            cut.Find(".modal button.btn-primary").Click();

            var users = Services.GetRequiredService<UserManager<ApplicationUser>>();
            cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".modal")));
            Assert.Empty(await users.GetRolesAsync((await users.FindByNameAsync("viewer@results.example"))!));
        }

        [Fact]
        public async Task CompetitionPassedToTheModalIsEditedAndUpdated()
        {
            var cup = await App.AddCompetitionAsync("Cup");
            // The competition is passed in as a parameter; Open() is then called on the renderer's
            // thread because it changes what is shown.
            var cut = Render<CompetitionEditModal>(parameters => parameters.Add(p => p.Competition, cup));

            await cut.InvokeAsync(() => cut.Instance.Open());
            // The input starts with the passed name, so the dialog edits this row instead of
            // creating a new one.
            Assert.Equal("Cup", cut.Find("#name").GetAttribute("value"));
            cut.Find("#name").Change("Winter Cup");
            cut.Find("button[type=submit]").Click();

            // Still one competition, now renamed, so the submit updated the row instead of adding
            // one.
            cut.WaitForAssertion(async () => Assert.Equal(["Winter Cup"], (await App.Get<CompetitionService>().GetAllCompetitionsAsync()).Select(c => c.Name)));
        }

        [Fact]
        public async Task ScoresOfAThrowerDeletedElsewhereAreNotShownAsSavedNorOpened()
        {
            var open = await App.AddCompetitionAsync("Open");
            await App.AddDisciplineAsync(open.Id, "Axe");
            var jan = await App.AddThrowerAsync(open.Id, "Jan");
            var eva = await App.AddThrowerAsync(open.Id, "Eva");
            State.SelectedCompetitionId = open.Id;
            SignIn("u1", "User");
            var cut = Render<ScoresList>();

            // Both rows are shown before Jan is removed behind the page's back.
            cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("tbody tr").Count));
            await App.Get<ThrowerService>().DeleteThrowerAsync(jan.Id);
            // The list still shows Jan, but his scores can no longer be loaded, so the click must
            // not open the dialog.
            cut.FindAll("tbody tr").Single(r => r.TextContent.Contains("Jan")).QuerySelector("button")!.Click();
            // The dialog stays closed and still renders, as it does on the next competition change.
            cut.FindComponent<ScoreEditModal>().Render();
            Assert.Empty(cut.FindAll(".modal.show"));

            cut.FindAll("tbody tr").Single(r => r.TextContent.Contains("Eva")).QuerySelector("button")!.Click();
            cut.WaitForElement(".modal.show input[type=number]").Change("7");
            await App.Get<ThrowerService>().DeleteThrowerAsync(eva.Id);
            // Eva's dialog is already open when she is deleted; saving throws, and the check below
            // expects the dialog still open with the entered value.
            Assert.ThrowsAny<Exception>(() => cut.Find(".modal.show .btn-primary").Click());
            Assert.NotEmpty(cut.FindAll(".modal.show"));
        }

        /// <summary>
        /// Open, where Jan of the category Men has 10 in Axe, its only discipline, split by category.
        /// </summary>
        private async Task<Competition> AddCompetitionWhereAllDisciplinesAreSplitAsync()
        {
            var open = await App.AddCompetitionAsync("Open");
            var men = await App.AddCategoryAsync(open.Id, "Men");
            var axe = await App.AddDisciplineAsync(open.Id, "Axe", divided: true);
            var jan = await App.AddThrowerAsync(open.Id, "Jan", men.Id);
            await App.Get<ResultService>().UpdateScoresAsync(open.Id, jan.Id, new() { [axe.Id] = 10 });
            return open;
        }

        [Fact]
        public async Task ResultCardsShowTheTotalWinnerAndFollowACompetitionChangeFromACategoryView()
        {
            // Open's only discipline is split by category, and Cup has one split and one unsplit
            // discipline, so the buttons differ between the two competitions.
            var open = await AddCompetitionWhereAllDisciplinesAreSplitAsync();
            var cup = await App.AddCompetitionAsync("Cup");
            await App.AddDisciplineAsync(cup.Id, "Knife", divided: true);
            await App.AddDisciplineAsync(cup.Id, "Star");
            State.SelectedCompetitionId = open.Id;
            SignIn("u1", "User");
            var cut = Render<Results>();

            // Jan appears in the total even though his only score is in a discipline split by
            // category.
            cut.WaitForAssertion(() => Assert.Contains("Jan S", cut.Find("#resultsOfGame").TextContent));
            // Clicked on the renderer's thread, so no render that the hub's start brings comes
            // between finding the button and clicking it.
            await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent == "Men Axe").Click());
            // The heading names the category and discipline whose card was chosen.
            cut.WaitForAssertion(() => Assert.Contains("Men Axe", cut.Find("#resultsOfGame h3").TextContent));
            // The competition changes while a category view is shown; the page must leave that
            // view and build Cup's buttons.
            await cut.InvokeAsync(() => State.SelectedCompetitionId = cup.Id);

            cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("button"), b => b.TextContent == "Star"));
        }

        [Fact]
        public async Task TotalWinnerColumnsListEveryThrowerWhenAllDisciplinesAreSplit()
        {
            var open = await AddCompetitionWhereAllDisciplinesAreSplitAsync();
            State.SelectedCompetitionId = open.Id;
            SignIn("u1", "User");

            // Both the live list and the printable list are rendered, and each must put Jan in the
            // total winner table.
            var live = Render<ResultsList>();
            var printable = Render<ResultsListStatic>();

            live.WaitForAssertion(() => Assert.Contains("Jan S", live.FindAll("table").Last().TextContent));
            printable.WaitForAssertion(() => Assert.Contains("Jan S", printable.Find("#resultContent").TextContent));
        }
    }
}
