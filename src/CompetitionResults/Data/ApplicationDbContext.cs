/*
 * Maps the competition data and the Identity tables into one EF Core model. Every competition row
 * carries its CompetitionId. The relations below are foreign keys with no navigation properties.
 * They keep the default cascade, so the database itself removes dependent rows when the services
 * delete with ExecuteDeleteAsync, which bypasses the change tracker.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace CompetitionResults.Data
{
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
            : base(options)
        {
        }

        public DbSet<Competition> Competitions { get; set; }
        public DbSet<CompetitionManager> CompetitionManagers { get; set; }
        public DbSet<Category> Categories { get; set; }
        public DbSet<Discipline> Disciplines { get; set; }
        public DbSet<Thrower> Throwers { get; set; }
        public DbSet<Result> Results { get; set; }

        /// <summary>
        /// The foreign keys cascade: a competition takes its managers, categories, disciplines,
        /// throwers and results with it, and a thrower or a discipline takes its results.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Maps the Identity user, role and claim tables that AddEntityFrameworkStores relies
            // on.
            base.OnModelCreating(builder);
            // There is no surrogate id, so one user can manage one competition only once;
            // AssignManagerToCompetitionAsync checks the pair before inserting.
            builder.Entity<CompetitionManager>().HasKey(m => new { m.CompetitionId, m.ManagerId });
            builder.Entity<Category>().HasOne<Competition>().WithMany().HasForeignKey(c => c.CompetitionId);
            builder.Entity<Discipline>().HasOne<Competition>().WithMany().HasForeignKey(d => d.CompetitionId);
            builder.Entity<Thrower>().HasOne<Competition>().WithMany().HasForeignKey(t => t.CompetitionId);
            builder.Entity<Result>().HasOne<Competition>().WithMany().HasForeignKey(r => r.CompetitionId);
            builder.Entity<Result>().HasOne<Thrower>().WithMany().HasForeignKey(r => r.ThrowerId);
            builder.Entity<Result>().HasOne<Discipline>().WithMany().HasForeignKey(r => r.DisciplineId);
        }
    }
}
