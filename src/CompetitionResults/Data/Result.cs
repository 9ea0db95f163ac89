namespace CompetitionResults.Data
{
    /// <summary>
    /// One stored score of a thrower in a discipline; a null Points is a score not entered yet.
    /// </summary>
    public class Result
    {
        public int Id { get; set; }
        public int CompetitionId { get; set; }
        public int ThrowerId { get; set; }
        public int DisciplineId { get; set; }
        public double? Points { get; set; }
    }
}
