/*
 * A discipline of one competition. ResultService ranks it per category when IsDividedToCategories
 * is set, and lowest first when HasPositionsInsteadPoints is set.
 */
using System.ComponentModel.DataAnnotations;

namespace CompetitionResults.Data
{
    public class Discipline
    {
        public int Id { get; set; }
        [Required]
        public string Name { get; set; } = string.Empty;
        public int CompetitionId { get; set; }
        public bool IsDividedToCategories { get; set; }
        public bool HasPositionsInsteadPoints { get; set; }
        public bool HasDecimalPoints { get; set; }
    }
}
