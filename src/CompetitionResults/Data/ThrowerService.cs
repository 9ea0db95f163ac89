/*
 * Reads and writes a competition's throwers, each call on its own short-lived context from the
 * factory. A thrower passed in is attached fresh, and a thrower returned is no longer tracked.
 */
using Microsoft.EntityFrameworkCore;

namespace CompetitionResults.Data
{
    public class ThrowerService
    {
        private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;

        public ThrowerService(IDbContextFactory<ApplicationDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public async Task<List<Thrower>> GetAllThrowersAsync(int competitionId)
        {
            using var context = _contextFactory.CreateDbContext();
            return await context.Throwers.Where(t => t.CompetitionId == competitionId).ToListAsync();
        }

        public async Task<Thrower?> GetThrowerByIdAsync(int id)
        {
            using var context = _contextFactory.CreateDbContext();
            // FindAsync looks the thrower up by primary key and returns null when no row has that
            // id; the competition is not checked.
            return await context.Throwers.FindAsync(id);
        }

        public async Task AddThrowerAsync(Thrower thrower)
        {
            using var context = _contextFactory.CreateDbContext();
            // The generated Id is written back onto the passed thrower.
            context.Throwers.Add(thrower);
            await context.SaveChangesAsync();
        }

        public async Task UpdateThrowerAsync(Thrower thrower)
        {
            using var context = _contextFactory.CreateDbContext();
            context.Throwers.Update(thrower);
            await context.SaveChangesAsync();
        }

        public async Task DeleteThrowerAsync(int id)
        {
            using var context = _contextFactory.CreateDbContext();
            // One DELETE by id; the database cascade removes the thrower's results too.
            await context.Throwers.Where(t => t.Id == id).ExecuteDeleteAsync();
        }
    }
}
