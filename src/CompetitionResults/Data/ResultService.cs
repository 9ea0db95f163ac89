/*
 * Stores thrower scores and turns them into ranked lists for a discipline, for a category within a
 * discipline, or for the competition total. RankAsync does the ranking on the caller's context.
 * The public getters only open that context and pass on its output, while the total sums the
 * awards of every list. Both write methods notify every NotificationHub client once their database
 * work is done.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace CompetitionResults.Data
{
    public class ResultService
    {
        private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;
        private readonly IHubContext<NotificationHub> _hubContext;

        public ResultService(IDbContextFactory<ApplicationDbContext> contextFactory, IHubContext<NotificationHub> hubContext)
        {
            _contextFactory = contextFactory;
            _hubContext = hubContext;
        }

        /// <summary>
        /// Discipline id to the stored points of one thrower.
        /// </summary>
        public async Task<Dictionary<int, double?>> GetScoresByThrowerIdAsync(int throwerId, int competitionId)
        {
            using var context = _contextFactory.CreateDbContext();
            // Relies on one result per discipline for the thrower, which UpdateScoresAsync keeps
            // by updating an existing row instead of adding. A second row for the same discipline
            // would make ToDictionaryAsync throw.
            return await context.Results
                .Where(r => r.ThrowerId == throwerId && r.CompetitionId == competitionId)
                .ToDictionaryAsync(r => r.DisciplineId, r => r.Points);
        }

        /// <summary>
        /// Stores one result per discipline in the dictionary, a null as a null score, and tells
        /// the result pages to reload.
        /// </summary>
        public async Task UpdateScoresAsync(int competitionId, int throwerId, Dictionary<int, double?> scores)
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                // Loads the thrower's current rows once, so each dictionary entry is matched in
                // memory instead of with a query per discipline.
                var results = await context.Results.Where(r => r.ThrowerId == throwerId && r.CompetitionId == competitionId).ToListAsync();
                foreach (var score in scores)
                {
                    var result = results.FirstOrDefault(r => r.DisciplineId == score.Key);
                    // With no row yet for this discipline, one is added. Disciplines missing from
                    // the dictionary keep their rows untouched.
                    if (result == null)
                    {
                        result = new Result { CompetitionId = competitionId, ThrowerId = throwerId, DisciplineId = score.Key };
                        context.Results.Add(result);
                    }
                    // Set on tracked and added rows alike, so the single SaveChanges writes both
                    // updates and inserts.
                    result.Points = score.Value;
                }
                await context.SaveChangesAsync();
            }
            // Sent only after the save succeeded and the context is disposed. Every connected
            // client gets it, whichever competition it shows.
            await _hubContext.Clients.All.SendAsync("CompetitionChanged");
        }

        public async Task DeleteResultsAsync(int competitionId)
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                await context.Results.Where(r => r.CompetitionId == competitionId).ExecuteDeleteAsync();
            }
            await _hubContext.Clients.All.SendAsync("CompetitionChanged");
        }

        public async Task<List<ResultDto>> GetResultsByDisciplineAsync(int disciplineId, int competitionId)
        {
            using var context = _contextFactory.CreateDbContext();
            // Drops the thrower ids, which only the total needs.
            return (await RankAsync(context, disciplineId, competitionId, null)).Select(r => r.Result).ToList();
        }

        public async Task<List<ResultDto>> GetResultsByCategoryAndDisciplineAsync(int categoryId, int disciplineId, int competitionId)
        {
            using var context = _contextFactory.CreateDbContext();
            return (await RankAsync(context, disciplineId, competitionId, categoryId)).Select(r => r.Result).ToList();
        }

        /// <summary>
        /// Sums every thrower's awards over all lists of the competition: divided disciplines are
        /// ranked in each category, the others across the competition. Highest sum first.
        /// </summary>
        public async Task<List<ResultDto>> GetResultsTotalAsync(int competitionId)
        {
            using var context = _contextFactory.CreateDbContext();
            var disciplines = await context.Disciplines.Where(d => d.CompetitionId == competitionId).ToListAsync();
            var categories = await context.Categories.Where(c => c.CompetitionId == competitionId).ToListAsync();

            var ranked = new List<(int ThrowerId, ResultDto Result)>();
            foreach (var discipline in disciplines)
            {
                // A divided discipline is ranked once per category, so its awards count from the
                // size of each category's list. With no categories it adds nothing.
                if (discipline.IsDividedToCategories)
                {
                    foreach (var category in categories)
                    {
                        ranked.AddRange(await RankAsync(context, discipline.Id, competitionId, category.Id));
                    }
                }
                else
                {
                    ranked.AddRange(await RankAsync(context, discipline.Id, competitionId, null));
                }
            }

            // Entries without an award (those with null points) are dropped first, so a thrower
            // with no entered score does not appear. Example: awards 4 and 2 in two lists give
            // Points 6.
            return ranked
                .Where(r => r.Result.PointsAward.HasValue)
                .GroupBy(r => r.ThrowerId)
                .Select(g => new ResultDto { ThrowerName = g.First().Result.ThrowerName, Points = g.Sum(r => r.Result.PointsAward) })
                .OrderByDescending(r => r.Points)
                .ToList();
        }

        /// <summary>
        /// One entry per thrower with a stored result in the discipline (of the category, when one
        /// is given), best first: higher points, or lower positions, with null points last. Of n
        /// entries with points, place r gets the award n - r + 1, and equal points share the award
        /// of the better place.
        /// </summary>
        private static async Task<List<(int ThrowerId, ResultDto Result)>> RankAsync(ApplicationDbContext context, int disciplineId, int competitionId, int? categoryId)
        {
            // Sorts ascending when the discipline uses positions; an unknown discipline id reads
            // as false, so points sort descending.
            var positions = await context.Disciplines.Where(d => d.Id == disciplineId).Select(d => d.HasPositionsInsteadPoints).FirstOrDefaultAsync();
            // The join keeps only results whose thrower exists. A null categoryId switches the
            // category filter off; otherwise only throwers with that CategoryId count.
            var rows = await (from r in context.Results
                              join t in context.Throwers on r.ThrowerId equals t.Id
                              where r.DisciplineId == disciplineId && r.CompetitionId == competitionId
                                    && (categoryId == null || t.CategoryId == categoryId)
                              select new { t.Id, t.Name, t.Surname, r.Points }).ToListAsync();

            // False sorts before true, so rows with points come first and null points come last in
            // either order.
            var ordered = positions
                ? rows.OrderBy(r => r.Points == null).ThenBy(r => r.Points).ToList()
                : rows.OrderBy(r => r.Points == null).ThenByDescending(r => r.Points).ToList();
            // This count is the n of the award rule; rows with null points do not count.
            var withPoints = ordered.Count(r => r.Points.HasValue);

            var ranked = new List<(int ThrowerId, ResultDto Result)>();
            for (int i = 0; i < ordered.Count; i++)
            {
                double? award = null;
                if (ordered[i].Points.HasValue)
                {
                    // withPoints - i equals n - r + 1 for the 1-based place r, and a tie copies
                    // the previous award. Points 10, 8, 8, 5 give n = 4 and awards 4, 3, 3, 1;
                    // positions 1, 2, 2 give awards 3, 2, 2.
                    award = i > 0 && ordered[i].Points == ordered[i - 1].Points ? ranked[i - 1].Result.PointsAward : withPoints - i;
                }
                ranked.Add((ordered[i].Id, new ResultDto { ThrowerName = ordered[i].Name + " " + ordered[i].Surname, Points = ordered[i].Points, PointsAward = award }));
            }
            return ranked;
        }
    }
}
