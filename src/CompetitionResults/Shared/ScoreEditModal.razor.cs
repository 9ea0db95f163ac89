/*
 * Shows a modal dialog, built as a hand-written render tree, for editing one thrower's scores
 * across the disciplines of the selected competition. A parent calls Open with a thrower id. Open
 * loads the thrower, the competition's disciplines and the thrower's stored scores, builds one
 * EditableScore row per discipline, then shows the dialog. Inputs write straight into those rows.
 * Saving packs the rows into a ThrowerScores keyed by discipline id and passes it to OnSave before
 * closing. The component also re-renders when the competition changes, through a handler
 * subscribed at initialization and removed in Dispose.
 */
using System.Globalization;
using CompetitionResults.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CompetitionResults.Shared
{
    public class ScoreEditModal : ComponentBase, IDisposable
    {
        [Inject]
        private CompetitionStateService CompetitionState { get; set; }
        [Inject]
        private ResultService ResultService { get; set; }
        [Inject]
        private ThrowerService ThrowerService { get; set; }
        [Inject]
        private DisciplineService DisciplineService { get; set; }
        [Parameter]
        public EventCallback OnClose { get; set; }
        [Parameter]
        public EventCallback<ThrowerScores> OnSave { get; set; }

        /// <summary>
        /// Only Open sets this to true and only Close sets it to false; the dialog stays in the DOM
        /// and is hidden by its class and display style.
        /// </summary>
        public bool IsOpen { get; private set; } = false;
        public List<EditableScore> EditableScores { get; set; }
        /// <summary>
        /// Set to an empty Thrower at initialization so the header can render before Open; the
        /// header reads Name and Surname directly, so a null here would throw during rendering.
        /// </summary>
        public Thrower thrower { get; set; }
        private List<Discipline> disciplines;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal fade " + (IsOpen ? "show" : ""));
            builder.AddAttribute(2, "style", "display: " + (IsOpen ? "block" : "none") + ";");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "modal-dialog modal-lg");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "modal-content");

            // Header with title and close button
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "modal-header");
            builder.OpenElement(9, "h5");
            builder.AddAttribute(10, "class", "modal-title");
            builder.AddContent(11, "Edit Scores for ");
            builder.AddContent(12, thrower.Name);
            builder.AddContent(13, " ");
            builder.AddContent(14, thrower.Surname);
            builder.CloseElement();
            builder.AddMarkupContent(15, "\r\n                ");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "class", "btn-close");
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(20, "\r\n            ");

            // Body with one input per discipline
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "modal-body");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "form-grid");
            // Before the first Open the list is empty, so the body renders no inputs.
            if (EditableScores != null)
            {
                foreach (var score in EditableScores)
                {
                    // Each loop pass reuses sequence numbers 25–36, which the renderer allows;
                    // without a key, rows are matched to earlier renders by their order.
                    builder.OpenElement(25, "div");
                    builder.AddAttribute(26, "class", "mb-3");
                    builder.OpenElement(27, "label");
                    builder.AddContent(28, score.DisciplineName);
                    builder.CloseElement();
                    builder.AddMarkupContent(29, "\r\n                                ");
                    builder.OpenElement(30, "input");
                    builder.AddAttribute(31, "type", "number");
                    builder.AddAttribute(32, "class", "form-control");
                    // A red field marks a discipline with no score, either one never stored or one
                    // the user cleared.
                    builder.AddAttribute(33, "style", "background-color: " + (score.Score.HasValue ? "white" : "red") + ";");
                    // Discipline.HasDecimalPoints picks the browser's step: for example, 9.25 is a
                    // valid step for a 0.01 discipline but not for a whole-number one.
                    builder.AddAttribute(34, "step", score.HasDecimalPoints ? "0.01" : "1");
                    builder.AddAttribute(35, "value", BindConverter.FormatValue(score.Score, CultureInfo.InvariantCulture));
                    // The binder parses the text with the invariant culture, so "9.5" works
                    // whatever the server culture is, and an empty field becomes null. Each pass
                    // gets a fresh foreach variable, so every lambda writes to its own row.
                    builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this, (double? value) => score.Score = value, score.Score, CultureInfo.InvariantCulture));
                    // Tells the renderer that the browser changes "value" itself, so diffing
                    // accounts for what the user typed.
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(37, "\r\n            ");

            // Footer with close and save buttons
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "modal-footer");
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "class", "btn btn-secondary");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddContent(44, "Close");
            builder.CloseElement();
            builder.AddMarkupContent(45, "\r\n                ");
            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "type", "button");
            builder.AddAttribute(48, "class", "btn btn-primary");
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveChanges));
            builder.AddContent(50, "Save changes");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Nothing here is awaited, so this runs synchronously; it sets up empty state so the first
        /// render works before Open.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Re-renders whenever the selected competition changes; Dispose removes the handler.
            CompetitionState.OnCompetitionChanged += StateHasChanged;
            thrower = new Thrower();
            EditableScores = new List<EditableScore>();
            disciplines = new List<Discipline>();
        }

        /// <summary>
        /// The caller awaits this, so an exception here reaches it; the dialog only shows once all
        /// three loads finish, and stays closed for a thrower deleted since the list was loaded.
        /// </summary>
        public async Task Open(int throwerId)
        {
            var found = await ThrowerService.GetThrowerByIdAsync(throwerId);
            if (found == null) return;
            thrower = found;
            disciplines = await DisciplineService.GetAllDisciplinesAsync(CompetitionState.SelectedCompetitionId);
            var scores = await ResultService.GetScoresByThrowerIdAsync(thrower.Id, CompetitionState.SelectedCompetitionId);
            // The same list is reused, so rows from an earlier opening are replaced rather than
            // added to.
            EditableScores.Clear();
            foreach (var discipline in disciplines)
            {
                EditableScores.Add(new EditableScore
                {
                    DisciplineId = discipline.Id,
                    DisciplineName = discipline.Name,
                    Score = scores.ContainsKey(discipline.Id) ? scores[discipline.Id] : null,
                    HasDecimalPoints = discipline.HasDecimalPoints
                });
            }
            IsOpen = true;
            StateHasChanged();
        }

        private void Close()
        {
            IsOpen = false;
            StateHasChanged();
            // The returned task is not awaited, so Close returns before the parent's handler
            // finishes.
            OnClose.InvokeAsync();
        }

        private async Task SaveChanges()
        {
            var throwerScores = new ThrowerScores
            {
                ThrowerId = thrower.Id,
                Scores = EditableScores.ToDictionary(es => es.DisciplineId, es => es.Score)
            };
            // Close runs only after the parent's save has finished, so a failed save leaves the
            // dialog open.
            await OnSave.InvokeAsync(throwerScores);
            Close();
        }

        public void Dispose()
        {
            // Removes the handler added in OnInitializedAsync so that the state service stops
            // calling into a disposed component.
            CompetitionState.OnCompetitionChanged -= StateHasChanged;
        }

        /// <summary>
        /// One input row: the discipline's id and display name, the score being edited, and whether
        /// the input allows two decimal places.
        /// </summary>
        public class EditableScore
        {
            public int DisciplineId { get; set; }
            public string DisciplineName { get; set; }
            public double? Score { get; set; }
            public bool HasDecimalPoints { get; set; }
        }

        /// <summary>
        /// Payload for OnSave: the edited thrower's id mapped to one score per discipline id, where
        /// null means no score.
        /// </summary>
        public class ThrowerScores
        {
            public int ThrowerId { get; set; }
            public Dictionary<int, double?> Scores { get; set; }
        }
    }
}
