/*
 * A named group of throwers in one competition; throwers refer to it by CategoryId.
 */
using System.ComponentModel.DataAnnotations;

namespace CompetitionResults.Data
{
    public class Category
    {
        public int Id { get; set; }
        [Required]
        public string Name { get; set; } = string.Empty;
        public int CompetitionId { get; set; }
    }
}
