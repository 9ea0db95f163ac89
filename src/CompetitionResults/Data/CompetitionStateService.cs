namespace CompetitionResults.Data
{
    /// <summary>
    /// The competition chosen in this browser circuit; every list page reads it and reloads on
    /// OnCompetitionChanged.
    /// </summary>
    public class CompetitionStateService
    {
        private int _selectedCompetitionId;

        public event Action? OnCompetitionChanged;

        public int SelectedCompetitionId
        {
            get { return _selectedCompetitionId; }
            set
            {
                if (_selectedCompetitionId != value)
                {
                    _selectedCompetitionId = value;
                    OnCompetitionChanged?.Invoke();
                }
            }
        }
    }
}
