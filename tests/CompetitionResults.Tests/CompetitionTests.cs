/*
 * Tests the competition service's manager links and what each delete removes. A manager sees the
 * competitions created under their id plus those assigned to them, and a repeated assignment adds
 * no second link. Deletes are tried from the smallest item up. Removing a thrower removes their
 * scores, and removing a discipline removes its results. Removing a category leaves its throwers,
 * and removing a competition removes its own throwers, disciplines, results, categories and
 * manager links, while another competition and its rows stay.
 */
using CompetitionResults.Data;
using Microsoft.EntityFrameworkCore;

namespace CompetitionResults.Tests
{
    public class CompetitionTests : IDisposable
    {
        private readonly AppFactory app = new();

        public void Dispose() => app.Dispose();

        [Fact]
        public async Task ManagerSeesOnlyTheCompetitionsTheyManage()
        {
            var service = app.Get<CompetitionService>();
            var first = await app.AddCompetitionAsync("First", "u1");
            var second = await app.AddCompetitionAsync("Second", "u2");

            // The same assignment runs twice to show that the duplicate is ignored: the count
            // below must be 1.
            await service.AssignManagerToCompetitionAsync("u1", second.Id);
            await service.AssignManagerToCompetitionAsync("u1", second.Id);

            // u1 manages First through its creation and Second through the assignment. Order()
            // makes the check independent of query order.
            Assert.Equal(["First", "Second"], (await service.GetCompetitionsForManagerAsync("u1")).Select(c => c.Name).Order());
            Assert.Equal(["Second"], (await service.GetCompetitionsForManagerAsync("u2")).Select(c => c.Name));
            using var db = app.Db();
            Assert.Equal(1, await db.CompetitionManagers.CountAsync(m => m.ManagerId == "u1" && m.CompetitionId == second.Id));
        }

        [Fact]
        public async Task DeletingFollowsWhatBelongsToWhat()
        {
            // Kept and its thrower form a control group that the final competition delete must not
            // touch.
            var kept = await app.AddCompetitionAsync("Kept");
            var keptThrower = await app.AddThrowerAsync(kept.Id, "Stays");
            var competition = await app.AddCompetitionAsync("Open");
            var category = await app.AddCategoryAsync(competition.Id, "Men");
            var axe = await app.AddDisciplineAsync(competition.Id, "Axe");
            var knife = await app.AddDisciplineAsync(competition.Id, "Knife");
            var jan = await app.AddThrowerAsync(competition.Id, "Jan", category.Id);
            var eva = await app.AddThrowerAsync(competition.Id, "Eva", category.Id);
            var results = app.Get<ResultService>();
            await results.UpdateScoresAsync(competition.Id, jan.Id, new() { [axe.Id] = 1, [knife.Id] = 2 });
            await results.UpdateScoresAsync(competition.Id, eva.Id, new() { [axe.Id] = 3, [knife.Id] = 4 });

            await app.Get<ThrowerService>().DeleteThrowerAsync(jan.Id);
            // Jan's two scores went with him.
            Assert.Empty(await results.GetScoresByThrowerIdAsync(jan.Id, competition.Id));

            await app.Get<DisciplineService>().DeleteDisciplineAsync(knife.Id);
            // Only the Knife result was removed, so Eva keeps her Axe score.
            Assert.Equal([axe.Id], (await results.GetScoresByThrowerIdAsync(eva.Id, competition.Id)).Keys);

            await app.Get<CategoryService>().DeleteCategoryAsync(category.Id);
            // After Jan's delete, Eva is the only thrower left. She survives her category's
            // delete, so a category delete does not cascade to throwers.
            Assert.Equal(["Eva"], (await app.Get<ThrowerService>().GetAllThrowersAsync(competition.Id)).Select(t => t.Name));

            await app.Get<CompetitionService>().DeleteCompetitionAsync(competition.Id);
            using var db = app.Db();
            Assert.Equal(["Kept"], await db.Competitions.Select(c => c.Name).ToListAsync());
            Assert.Equal([keptThrower.Id], await db.Throwers.Select(t => t.Id).ToListAsync());
            // The sum is zero only if all three kinds of rows tied to Open are gone.
            Assert.Equal(0, await db.Disciplines.CountAsync() + await db.Results.CountAsync() + await db.Categories.CountAsync());
            // The one remaining manager link belongs to Kept, even though it was created without a
            // named manager.
            Assert.Equal([kept.Id], await db.CompetitionManagers.Select(m => m.CompetitionId).ToListAsync());
        }
    }
}
