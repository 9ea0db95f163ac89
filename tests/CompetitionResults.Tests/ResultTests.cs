/*
 * Tests how the result service ranks scores and turns them into awards. In a points discipline the
 * highest score ranks first, and in a positions discipline the lowest does. Equal scores share the
 * better award, and throwers with no score go last with no award. The award equals the number of
 * scored throwers minus the rank plus one. A discipline divided into categories ranks each
 * category on its own, and the total adds each thrower's awards from every list. Each test sets
 * the competition field before ScoreAsync stores one score per thrower.
 */
using CompetitionResults.Data;

namespace CompetitionResults.Tests
{
    public class ResultTests : IDisposable
    {
        private readonly AppFactory app = new();
        /// <summary>
        /// Set at the start of each test; ScoreAsync reads it, so a test must assign it before
        /// scoring.
        /// </summary>
        private Competition competition = null!;

        public void Dispose() => app.Dispose();

        private ResultService Results => app.Get<ResultService>();

        /// <summary>
        /// Each thrower's score is sent in a separate update holding only this discipline; a null
        /// points value stores an empty score.
        /// </summary>
        private async Task ScoreAsync(Discipline discipline, params (Thrower Thrower, double? Points)[] scores)
        {
            foreach (var (thrower, points) in scores)
            {
                await Results.UpdateScoresAsync(competition.Id, thrower.Id, new() { [discipline.Id] = points });
            }
        }

        /// <summary>
        /// Reduces each result to name, points and award so that whole lists compare in one
        /// assertion.
        /// </summary>
        private static IEnumerable<(string, double?, double?)> Rows(List<ResultDto> results) =>
            results.Select(r => (r.ThrowerName, r.Points, r.PointsAward));

        [Fact]
        public async Task PointsRankHighestFirstWithEqualPointsSharingAndNullsLastWithoutAward()
        {
            competition = await app.AddCompetitionAsync("Open");
            var axe = await app.AddDisciplineAsync(competition.Id, "Axe");
            var a = await app.AddThrowerAsync(competition.Id, "A");
            var b = await app.AddThrowerAsync(competition.Id, "B");
            var c = await app.AddThrowerAsync(competition.Id, "C");
            var d = await app.AddThrowerAsync(competition.Id, "D");
            var e = await app.AddThrowerAsync(competition.Id, "E");
            await ScoreAsync(axe, (a, 10), (b, null), (c, 20), (d, 5), (e, 20));

            var list = await Results.GetResultsByDisciplineAsync(axe.Id, competition.Id);

            // Four throwers have scores. C and E tie for first and both get 4; A is third and gets
            // 4 - 3 + 1 = 2; D gets 1; and B, with no score, is last with no award.
            Assert.Equal([("C S", 20, 4), ("E S", 20, 4), ("A S", 10, 2), ("D S", 5, 1), ("B S", null, null)], Rows(list));
        }

        [Fact]
        public async Task PositionsRankLowestFirst()
        {
            competition = await app.AddCompetitionAsync("Open");
            var duel = await app.AddDisciplineAsync(competition.Id, "Duel", positions: true);
            var a = await app.AddThrowerAsync(competition.Id, "A");
            var b = await app.AddThrowerAsync(competition.Id, "B");
            var c = await app.AddThrowerAsync(competition.Id, "C");
            await ScoreAsync(duel, (a, 2), (b, null), (c, 1));

            var list = await Results.GetResultsByDisciplineAsync(duel.Id, competition.Id);

            // With positions, 1 beats 2. Two throwers are ranked, so C gets 2 and A gets 1, and B
            // has none.
            Assert.Equal([("C S", 1, 2), ("A S", 2, 1), ("B S", null, null)], Rows(list));
        }

        [Fact]
        public async Task CategoryListHoldsOnlyThatCategoryAndTheTotalSumsAwardsOverEveryList()
        {
            competition = await app.AddCompetitionAsync("Open");
            var men = await app.AddCategoryAsync(competition.Id, "Men");
            var women = await app.AddCategoryAsync(competition.Id, "Women");
            var axe = await app.AddDisciplineAsync(competition.Id, "Axe", divided: true);
            var knife = await app.AddDisciplineAsync(competition.Id, "Knife");
            var jan = await app.AddThrowerAsync(competition.Id, "Jan", men.Id);
            var tom = await app.AddThrowerAsync(competition.Id, "Tom", men.Id);
            var eva = await app.AddThrowerAsync(competition.Id, "Eva", women.Id);
            await ScoreAsync(axe, (jan, 30), (tom, 40), (eva, 10));
            await ScoreAsync(knife, (jan, 9), (tom, 1), (eva, 5));

            // Axe is divided, so the Men list ranks only Jan and Tom: Tom 40 gets 2 and Jan 30
            // gets 1, and Eva's 10 counts only in Women.
            var menAxe = await Results.GetResultsByCategoryAndDisciplineAsync(men.Id, axe.Id, competition.Id);
            var total = await Results.GetResultsTotalAsync(competition.Id);

            // The total fills Points with the summed awards and leaves PointsAward empty.
            Assert.Equal([("Tom S", 40, 2), ("Jan S", 30, 1)], Rows(menAxe));
            // Jan 1 + 3, Tom 2 + 1, Eva 1 (alone in Women) + 2.
            Assert.Equal([("Jan S", 4, null), ("Tom S", 3, null), ("Eva S", 3, null)], Rows(total));
        }

        [Fact]
        public async Task ScoresAreStoredPerDisciplineAndUpdatedInPlace()
        {
            competition = await app.AddCompetitionAsync("Open");
            var axe = await app.AddDisciplineAsync(competition.Id, "Axe");
            var knife = await app.AddDisciplineAsync(competition.Id, "Knife");
            var jan = await app.AddThrowerAsync(competition.Id, "Jan");

            // The null for Knife is stored as a score entry without a value.
            await Results.UpdateScoresAsync(competition.Id, jan.Id, new() { [axe.Id] = 12.5, [knife.Id] = null });
            // The second update names only Axe, so Knife's entry stays as it was and Axe's is
            // overwritten.
            await Results.UpdateScoresAsync(competition.Id, jan.Id, new() { [axe.Id] = 14 });

            var scores = await Results.GetScoresByThrowerIdAsync(jan.Id, competition.Id);
            // Both disciplines are keys, because the earlier null was stored as an entry, not
            // skipped.
            Assert.Equal(new Dictionary<int, double?> { [axe.Id] = 14, [knife.Id] = null }, scores);
        }
    }
}
