/*
 * Reads and writes the disciplines of a competition. Each call opens a separate context from the
 * factory, so no tracked state carries over between calls.
 */
using Microsoft.EntityFrameworkCore;

namespace CompetitionResults.Data
{
    public class DisciplineService
    {
        private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;

        public DisciplineService(IDbContextFactory<ApplicationDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public async Task<List<Discipline>> GetAllDisciplinesAsync(int competitionId)
        {
            using var context = _contextFactory.CreateDbContext();
            return await context.Disciplines.Where(d => d.CompetitionId == competitionId).ToListAsync();
        }

        public async Task AddDisciplineAsync(Discipline discipline)
        {
            using var context = _contextFactory.CreateDbContext();
            context.Disciplines.Add(discipline);
            await context.SaveChangesAsync();
        }

        public async Task UpdateDisciplineAsync(Discipline discipline)
        {
            using var context = _contextFactory.CreateDbContext();
            // Update writes every column of the discipline by its Id, so changed ranking flags
            // apply to every list computed afterwards.
            context.Disciplines.Update(discipline);
            await context.SaveChangesAsync();
        }

        public async Task DeleteDisciplineAsync(int id)
        {
            using var context = _contextFactory.CreateDbContext();
            // A single DELETE; the database cascade also removes the discipline's results.
            await context.Disciplines.Where(d => d.Id == id).ExecuteDeleteAsync();
        }
    }
}
