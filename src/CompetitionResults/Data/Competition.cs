/*
 * A competition and its settings: camping and T-shirt offers, a T-shirt link and two e-mail footer
 * texts. CompetitionManagers holds the user ids allowed to manage it.
 */
using System.ComponentModel.DataAnnotations;

namespace CompetitionResults.Data
{
    public class Competition
    {
        public int Id { get; set; }
        [Required]
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public bool CampingOnSiteAvailable { get; set; }
        public bool TShirtAvailable { get; set; }
        public string? TShirtLink { get; set; }
        public string? EmailTemplateFooter { get; set; }
        public string? EmailTemplateFooterCZ { get; set; }
        public List<CompetitionManager> CompetitionManagers { get; set; } = [];
    }
}
