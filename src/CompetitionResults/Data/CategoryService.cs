/*
 * Reads and writes the categories of a competition. Each method opens its own context from the
 * factory, so nothing stays tracked between calls and a category passed in is attached fresh.
 */
using Microsoft.EntityFrameworkCore;

namespace CompetitionResults.Data
{
    public class CategoryService
    {
        private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;

        public CategoryService(IDbContextFactory<ApplicationDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public async Task<List<Category>> GetAllCategoriesAsync(int competitionId)
        {
            using var context = _contextFactory.CreateDbContext();
            // The filter runs in the query, so only this competition's categories are read.
            return await context.Categories.Where(c => c.CompetitionId == competitionId).ToListAsync();
        }

        public async Task AddCategoryAsync(Category category)
        {
            using var context = _contextFactory.CreateDbContext();
            // The database assigns the Id, and SaveChanges writes it back onto the passed
            // category.
            context.Categories.Add(category);
            await context.SaveChangesAsync();
        }

        public async Task UpdateCategoryAsync(Category category)
        {
            using var context = _contextFactory.CreateDbContext();
            context.Categories.Update(category);
            await context.SaveChangesAsync();
        }

        public async Task DeleteCategoryAsync(int id)
        {
            using var context = _contextFactory.CreateDbContext();
            // A single DELETE by id that loads nothing; an id with no row deletes nothing.
            await context.Categories.Where(c => c.Id == id).ExecuteDeleteAsync();
        }
    }
}
