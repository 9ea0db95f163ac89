namespace CompetitionResults.Data
{
    /// <summary>
    /// Links a competition to the user id of one of its managers; the pair is the key.
    /// </summary>
    public class CompetitionManager
    {
        public int CompetitionId { get; set; }
        public string ManagerId { get; set; } = string.Empty;
    }
}
