/*
 * A thrower entered in one competition, with nationality, club and e-mail, the category
 * ResultService filters on, and the camping, T-shirt and payment details kept for them.
 */
using System.ComponentModel.DataAnnotations;

namespace CompetitionResults.Data
{
    public class Thrower
    {
        public int Id { get; set; }
        [Required]
        public string Name { get; set; } = string.Empty;
        [Required]
        public string Surname { get; set; } = string.Empty;
        [Required]
        public string Nationality { get; set; } = string.Empty;
        public string? ClubName { get; set; }
        public string? Email { get; set; }
        /// <summary>
        /// A plain column without a foreign key, so deleting a category leaves its throwers.
        /// </summary>
        public int CategoryId { get; set; }
        /// <summary>
        /// Ties the thrower to its competition through the cascading key set up in the context.
        /// </summary>
        public int CompetitionId { get; set; }
        public bool IsCampingOnSite { get; set; }
        public bool WantTShirt { get; set; }
        public string? TShirtSize { get; set; }
        public bool PaymentDone { get; set; }
        public decimal Payment { get; set; }
    }
}
