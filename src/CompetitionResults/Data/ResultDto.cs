/*
 * One ranked row. In totals, Points holds the summed awards and PointsAward stays null.
 */
namespace CompetitionResults.Data
{
    public class ResultDto
    {
        public string ThrowerName { get; set; } = string.Empty;
        public double? Points { get; set; }
        public double? PointsAward { get; set; }
    }
}
