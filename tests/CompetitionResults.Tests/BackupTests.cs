/*
 * Tests the whole-database backup as a round trip: a backup is taken, the data is cleared, a stray
 * competition is added, and the backup is restored. The test expects a second backup to equal the
 * first, down to the stored ids. Other tests check that text which is not a full backup throws and
 * leaves the data as it was, and that clearing one competition's results leaves the others alone.
 * FillAsync gives each test two competitions, each with one category, one divided discipline, one
 * thrower and one 7.5 score.
 */
using System.Text.Json;
using CompetitionResults.Data;
using Microsoft.EntityFrameworkCore;

namespace CompetitionResults.Tests
{
    public class BackupTests : IDisposable
    {
        private readonly AppFactory app = new();

        public void Dispose() => app.Dispose();

        /// <summary>
        /// Both competitions get the same set of rows, so any row of one competition that a clear
        /// or restore left behind or lost would show up in the counts. The second argument "u2"
        /// gives Cup a manager link, which the restore test reads back.
        /// </summary>
        private async Task<(Competition Open, Competition Cup)> FillAsync()
        {
            var open = await app.AddCompetitionAsync("Open");
            var cup = await app.AddCompetitionAsync("Cup", "u2");
            foreach (var competition in new[] { open, cup })
            {
                var category = await app.AddCategoryAsync(competition.Id, "Men");
                var discipline = await app.AddDisciplineAsync(competition.Id, "Axe", divided: true);
                var thrower = await app.AddThrowerAsync(competition.Id, "Jan", category.Id);
                await app.Get<ResultService>().UpdateScoresAsync(competition.Id, thrower.Id, new() { [discipline.Id] = 7.5 });
            }
            return (open, cup);
        }

        [Fact]
        public async Task BackupClearAndImportGiveBackTheSameData()
        {
            await FillAsync();
            var service = app.Get<CompetitionService>();
            var backup = await service.BackupAllAsync();

            await service.ClearDBAsync();
            using (var db = app.Db())
            {
                Assert.False(await db.Competitions.AnyAsync() || await db.Throwers.AnyAsync() || await db.Results.AnyAsync());
            }
            // This competition is not in the backup, so the later equality only holds if the
            // restore replaces what it finds instead of merging with it.
            await app.AddCompetitionAsync("Added after the backup");
            await service.RestoreAllAsync(backup);

            Assert.Equal(backup, await service.BackupAllAsync());
            using var restored = JsonDocument.Parse(backup);
            // Two results, one per competition, because FillAsync scores each thrower once.
            Assert.Equal(2, restored.RootElement.GetProperty("Results").GetArrayLength());
            // Cup was the second competition created, so its manager link must still name id 2
            // after the restore; new ids would break the link.
            Assert.Equal(2, restored.RootElement.GetProperty("Competitions")[1].GetProperty("CompetitionManagers")[0].GetProperty("CompetitionId").GetInt32());
        }

        [Fact]
        public async Task TextThatIsNotABackupLeavesTheDataAsItWas()
        {
            await FillAsync();
            var service = app.Get<CompetitionService>();
            var before = await service.BackupAllAsync();

            // Only the Competitions key is present, and the test expects a JsonException. The
            // equality check below then shows the restore failed before removing anything.
            await Assert.ThrowsAsync<JsonException>(() => service.RestoreAllAsync("{\"Competitions\": []}"));

            Assert.Equal(before, await service.BackupAllAsync());
        }

        [Fact]
        public async Task ClearScoresLeavesOtherCompetitionsResults()
        {
            var (open, cup) = await FillAsync();

            // Only Open's results are deleted; Cup's single result must stay.
            await app.Get<ResultService>().DeleteResultsAsync(open.Id);

            using var db = app.Db();
            Assert.Equal([cup.Id], await db.Results.Select(r => r.CompetitionId).ToListAsync());
        }
    }
}
