/*
 * Manages competitions, their manager links, and whole-database backup, restore and clearing. Each
 * method opens its own context from the factory and disposes it before returning, so entities
 * handed in arrive untracked. Deletions rely on the database cascades. BackupAllAsync and
 * RestoreAllAsync share the private Backup shape, so a text from one round-trips through the other
 * with its ids.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace CompetitionResults.Data
{
    public class CompetitionService
    {
        private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;

        public CompetitionService(IDbContextFactory<ApplicationDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public async Task<List<Competition>> GetAllCompetitionsAsync()
        {
            using var context = _contextFactory.CreateDbContext();
            return await context.Competitions.ToListAsync();
        }

        public async Task<List<Competition>> GetCompetitionsForManagerAsync(string userId)
        {
            using var context = _contextFactory.CreateDbContext();
            // Keeps competitions with at least one link whose ManagerId equals the user id. The
            // Any becomes a subquery, so no links are loaded, and a null user id matches no link.
            return await context.Competitions.Where(c => c.CompetitionManagers.Any(m => m.ManagerId == userId)).ToListAsync();
        }

        /// <summary>
        /// The managers already in the competition's collection are stored with it.
        /// </summary>
        public async Task AddCompetitionAsync(Competition competition)
        {
            using var context = _contextFactory.CreateDbContext();
            context.Competitions.Add(competition);
            await context.SaveChangesAsync();
        }

        public async Task UpdateCompetitionAsync(Competition competition)
        {
            using var context = _contextFactory.CreateDbContext();
            // Update attaches the whole graph. With an Id set, the competition is written as
            // modified under that key; with an Id of 0 it becomes an insert.
            context.Competitions.Update(competition);
            await context.SaveChangesAsync();
        }

        public async Task DeleteCompetitionAsync(int id)
        {
            using var context = _contextFactory.CreateDbContext();
            await context.Competitions.Where(c => c.Id == id).ExecuteDeleteAsync();
        }

        public async Task AssignManagerToCompetitionAsync(string userId, int competitionId)
        {
            using var context = _contextFactory.CreateDbContext();
            // Checks first, so a repeated call does nothing instead of violating the composite
            // key.
            if (!await context.CompetitionManagers.AnyAsync(m => m.ManagerId == userId && m.CompetitionId == competitionId))
            {
                context.CompetitionManagers.Add(new CompetitionManager { ManagerId = userId, CompetitionId = competitionId });
                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// All competition data with its ids as one JSON text; the manager links travel inside
        /// their competitions. Users and roles are not part of it.
        /// </summary>
        public async Task<string> BackupAllAsync()
        {
            using var context = _contextFactory.CreateDbContext();
            var backup = new Backup
            {
                Competitions = await context.Competitions.Include(c => c.CompetitionManagers).ToListAsync(),
                Categories = await context.Categories.ToListAsync(),
                Disciplines = await context.Disciplines.ToListAsync(),
                Throwers = await context.Throwers.ToListAsync(),
                Results = await context.Results.ToListAsync()
            };
            // Default serializer options are used: property names as declared and no reference
            // handling. This works because no entity here points back to its parent.
            return JsonSerializer.Serialize(backup);
        }

        /// <summary>
        /// Replaces all competition data with the backup's. A text that is not a backup fails to
        /// deserialize before anything is removed, and the transaction undoes a failed insert.
        /// </summary>
        public async Task RestoreAllAsync(string json)
        {
            // The required members make a text that lacks any of the five lists throw here too.
            var backup = JsonSerializer.Deserialize<Backup>(json)!;
            using var context = _contextFactory.CreateDbContext();
            using var transaction = await context.Database.BeginTransactionAsync();
            // The cascade clears categories, disciplines, throwers, results and manager links
            // before the inserts, so the backup's ids cannot collide with old rows.
            await context.Competitions.ExecuteDeleteAsync();
            // Entities keep their backup ids, which EF inserts as given. SaveChanges orders the
            // inserts so competitions precede the rows that refer to them.
            context.Competitions.AddRange(backup.Competitions);
            context.Categories.AddRange(backup.Categories);
            context.Disciplines.AddRange(backup.Disciplines);
            context.Throwers.AddRange(backup.Throwers);
            context.Results.AddRange(backup.Results);
            await context.SaveChangesAsync();
            await transaction.CommitAsync();
        }

        /// <summary>
        /// Removing the competitions cascades to everything that belongs to them; users stay.
        /// </summary>
        public async Task ClearDBAsync()
        {
            using var context = _contextFactory.CreateDbContext();
            await context.Competitions.ExecuteDeleteAsync();
        }

        /// <summary>
        /// The shape of a backup: required makes both the object initializer and the deserializer
        /// supply every list.
        /// </summary>
        private class Backup
        {
            public required List<Competition> Competitions { get; set; }
            public required List<Category> Categories { get; set; }
            public required List<Discipline> Disciplines { get; set; }
            public required List<Thrower> Throwers { get; set; }
            public required List<Result> Results { get; set; }
        }
    }
}
