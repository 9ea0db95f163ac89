/*
 * Blazor page at /registration, with an optional competition id, that shows a competition picker,
 * a Register button that opens a registration modal, and a table of throwers with summary counts.
 * OnInitializedAsync subscribes LoadData to the shared CompetitionStateService change event, picks
 * the selected competition and starts LoadData. LoadData fetches competitions, categories and
 * throwers for the selected competition, recomputes the per-country, per-category, camper and
 * T-shirt counts, and triggers a re-render. The modal's close and submit callbacks call LoadData
 * again, and Dispose removes the event subscription.
 */
using CompetitionResults.Data;
using CompetitionResults.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace CompetitionResults.Pages
{
    [Route("/registration/{competitionId:int?}")]
    public class Registration : ComponentBase, IDisposable
    {
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        [Inject] private CompetitionService CompetitionService { get; set; } = null!;
        [Inject] private CategoryService CategoryService { get; set; } = null!;
        [Inject] private CompetitionStateService CompetitionState { get; set; } = null!;
        [Inject] private ThrowerService ThrowerService { get; set; } = null!;

        /// <summary>
        /// Rendered only when non-empty, and IsNullOrEmpty also accepts the initial null.
        /// </summary>
        private string errorMessage = null!;

        /// <summary>
        /// Optional <c>competitionId</c>, used to highlight choose in SELECT.
        /// </summary>
        [Parameter]
        public int? CompetitionId { get; set; }

        private List<Competition>? competitions;
        /// <summary>
        /// Passed to the modal as its Thrower parameter; AddNew replaces it with a fresh object
        /// before opening the modal.
        /// </summary>
        private Thrower selectedThrower = new();

        /// <summary>
        /// Filled by the reference capture during render. The modal is emitted before the loading
        /// check, so it exists after the first render.
        /// </summary>
        private ThrowerRegistrationModal? throwerRegistrationModal;

        /// <summary>
        /// Stays null until LoadData finishes; while null, rendering stops after the error alert
        /// and shows a loading message.
        /// </summary>
        private List<Thrower>? throwers = null;
        private Dictionary<string, int> categoriesDict = [];
        private int countryCount = 0;
        private List<string> countryFlags = [];
        private int campersCount = 0;
        private Dictionary<string, int> tshirtDict = [];
        private string? competitionDesc;

        /// <summary>
        /// Sequence numbers are fixed per source position, so loop iterations reuse the same
        /// numbers. Blazor's diff matches frames by these numbers, so new frames need their own
        /// increasing values.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
            builder.AddContent(2, "Register");
            builder.CloseElement();

            builder.OpenComponent<ThrowerRegistrationModal>(3);
            builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, HandleModalClose));
            builder.AddComponentParameter(5, "Thrower", selectedThrower);
            builder.AddComponentParameter(6, "OnFormSubmit", EventCallback.Factory.Create(this, HandleFormSubmit));
            builder.AddComponentReferenceCapture(7, component => throwerRegistrationModal = (ThrowerRegistrationModal)component);
            builder.CloseComponent();

            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "alert alert-danger");
                builder.AddAttribute(10, "role", "alert");
                builder.AddContent(11, errorMessage);
                builder.CloseElement();
            }

            if (throwers == null)
            {
                builder.AddMarkupContent(12, "<p><em>Loading...</em></p>");
                return;
            }

            builder.OpenElement(13, "select");
            builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSelectionChange));
            builder.AddAttribute(15, "style", "width: 400px; margin-top: 15px;");
            // throwers is assigned only in LoadData, after competitions, so competitions has been
            // set when this point is reached.
            foreach (var competition in competitions!)
            {
                builder.OpenElement(16, "option");
                builder.AddAttribute(17, "value", competition.Id);
                // A false boolean attribute is left out of the output, so only the matching option
                // carries selected.
                builder.AddAttribute(18, "selected", IsSelected(competition.Id));
                builder.AddContent(19, competition.Name);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(20, "h3");
            builder.AddContent(21, competitionDesc);
            builder.CloseElement();

            builder.AddMarkupContent(22, "<h3>Registered throwers</h3>");

            builder.OpenElement(23, "table");
            builder.AddAttribute(24, "class", "table");
            builder.AddMarkupContent(25, "<thead><tr><th>#</th><th>Name</th><th>Surname</th><th>Nationality</th><th>Flag</th><th>Club Name</th><th>Payment done</th></tr></thead>");
            builder.OpenElement(26, "tbody");
            var rowNumber = 1;
            foreach (var thrower in throwers)
            {
                // Lowercases the nationality for the flag image name, so "CZ" becomes "cz".
                var flagUrl = "https://flagcdn.com/32x24/" + thrower.Nationality.ToLowerInvariant() + ".png";

                builder.OpenElement(27, "tr");

                builder.OpenElement(28, "td");
                // Postfix increment shows 1 on the first row, then 2, and so on.
                builder.AddContent(29, rowNumber++);
                builder.CloseElement();

                builder.OpenElement(30, "td");
                builder.AddContent(31, thrower.Name);
                builder.CloseElement();

                builder.OpenElement(32, "td");
                builder.AddContent(33, thrower.Surname);
                builder.CloseElement();

                builder.OpenElement(34, "td");
                builder.AddContent(35, thrower.Nationality);
                builder.CloseElement();

                builder.OpenElement(36, "td");
                builder.OpenElement(37, "img");
                builder.AddAttribute(38, "src", flagUrl);
                builder.AddAttribute(39, "alt", thrower.Nationality);
                builder.AddAttribute(40, "title", thrower.Nationality);
                builder.AddAttribute(41, "style", "height:20px; width:30px;");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(42, "td");
                builder.AddContent(43, thrower.ClubName);
                builder.CloseElement();

                builder.OpenElement(44, "td");
                // Unpaid throwers get a red cell.
                builder.AddAttribute(45, "style", "background-color: " + (thrower.PaymentDone ? "white" : "red") + ";");
                builder.AddContent(46, thrower.PaymentDone ? "Yes" : "No");
                builder.CloseElement();

                builder.CloseElement();
            }
            // Closes the tbody, then the table.
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "style", "margin-top: 20px;");

            builder.OpenElement(49, "p");
            builder.OpenElement(50, "h4");
            builder.AddContent(51, "Total countries: ");
            builder.AddContent(52, countryCount);
            builder.CloseElement();
            foreach (var flag in countryFlags)
            {
                builder.OpenElement(53, "img");
                builder.AddAttribute(54, "src", "https://flagcdn.com/32x24/" + flag + ".png");
                builder.AddAttribute(55, "alt", flag);
                builder.AddAttribute(56, "title", flag);
                builder.AddAttribute(57, "style", "height:20px; width:30px; margin-left: 5px;");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(58, "<h4>Categories:</h4>");
            builder.OpenElement(59, "ul");
            foreach (var category in categoriesDict)
            {
                builder.OpenElement(60, "li");
                builder.AddContent(61, category.Key);
                builder.AddContent(62, ": ");
                builder.AddContent(63, category.Value);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(64, "p");
            builder.OpenElement(65, "h4");
            builder.AddContent(66, "Total campers: ");
            builder.AddContent(67, campersCount);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(68, "<h4>T-shirts:</h4>");
            builder.OpenElement(69, "ul");
            foreach (var tshirt in tshirtDict)
            {
                builder.OpenElement(70, "li");
                builder.AddContent(71, tshirt.Key);
                builder.AddContent(72, ": ");
                builder.AddContent(73, tshirt.Value);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Closes the margin div that wraps all the summary sections.
            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            // Subscribes before loading so that changes made elsewhere reload this page; Dispose
            // removes the handler.
            CompetitionState.OnCompetitionChanged += LoadData;

            competitions = await CompetitionService.GetAllCompetitionsAsync();
            // A route id counts only if it matches an existing competition. Otherwise the first
            // competition is chosen, but only when no competition is selected yet (id 0). An
            // existing non-zero selection is kept.
            if (CompetitionId.HasValue && competitions.Any(c => c.Id == CompetitionId.Value))
            {
                CompetitionState.SelectedCompetitionId = CompetitionId.Value;
            }
            else if (competitions != null && competitions.Count > 0 && CompetitionState.SelectedCompetitionId == 0)
            {
                CompetitionState.SelectedCompetitionId = competitions[0].Id;
            }
            // LoadData is not awaited: initialization returns before the data arrives, and
            // LoadData calls StateHasChanged itself.
            LoadData();
        }

        /// <summary>
        /// async void so it fits the OnCompetitionChanged event handler. It runs on every such
        /// event as well as after initialization and modal callbacks.
        /// </summary>
        private async void LoadData()
        {
            competitions = await CompetitionService.GetAllCompetitionsAsync();
            // Repeats the default choice because this method is also reached through the event,
            // not only through initialization.
            if (competitions != null && competitions.Count > 0 && CompetitionState.SelectedCompetitionId == 0)
            {
                CompetitionState.SelectedCompetitionId = competitions[0].Id;
            }

            var categories = await CategoryService.GetAllCategoriesAsync(CompetitionState.SelectedCompetitionId);
            competitionDesc = competitions?.FirstOrDefault(c => c.Id == CompetitionState.SelectedCompetitionId)?.Description;
            throwers = await ThrowerService.GetAllThrowersAsync(CompetitionState.SelectedCompetitionId);

            categoriesDict = [];
            foreach (var category in categories)
            {
                // Counts throwers per category id. For example, categories A (id 1) and B (id 2)
                // with throwers in 1, 1 and 2 give A: 2 and B: 1. Two categories with the same
                // name would make Add throw.
                categoriesDict.Add(category.Name, throwers.Count(t => t.CategoryId == category.Id));
            }

            // Grouping ignores case, so "CZ" and "cz" count as one country, as they give one flag
            // in the list below.
            countryCount = throwers.GroupBy(t => t.Nationality.ToLowerInvariant()).Count();
            // Groups by the exact spelling, then lowercases and removes duplicates. "CZ", "cz" and
            // "SK" give ["cz", "sk"], which matches a countryCount of 2.
            countryFlags = throwers.GroupBy(t => t.Nationality).Select(g => g.Key.ToLowerInvariant()).Distinct().ToList();
            // Comparing with true counts only throwers whose flag is explicitly true.
            campersCount = throwers.Count(t => t.IsCampingOnSite == true);
            // Throwers with no size are dropped. Sizes M, M, null and L give {M: 2, L: 1}.
            tshirtDict = throwers.GroupBy(t => t.TShirtSize).Where(g => g.Key != null).ToDictionary(g => g.Key!, g => g.Count());

            // Needed because LoadData finishes outside a lifecycle method when it is invoked from
            // the event or from callbacks.
            StateHasChanged();
        }

        private bool IsSelected(int competitionId)
        {
            return competitionId == CompetitionState.SelectedCompetitionId;
        }

        public void Dispose()
        {
            CompetitionState.OnCompetitionChanged -= LoadData;
        }

        private async void AddNew()
        {
            // A new object, with a default nationality and the current competition, so the modal
            // receives a fresh Thrower parameter.
            selectedThrower = new Thrower() { Nationality = "CZ", CompetitionId = CompetitionState.SelectedCompetitionId };
            // Defaults to the first category of the competition, or 0 when it has none.
            selectedThrower.CategoryId = (await CategoryService.GetAllCategoriesAsync(CompetitionState.SelectedCompetitionId)).FirstOrDefault()?.Id ?? 0;
            // Open is called first, then StateHasChanged pushes the new selectedThrower to the
            // modal as its parameter.
            throwerRegistrationModal!.Open();
            StateHasChanged();
        }

        /// <summary>
        /// Reloads so that the table and counts include the submitted registration; LoadData is not
        /// awaited.
        /// </summary>
        private async Task HandleFormSubmit()
        {
            LoadData();
        }

        /// <summary>
        /// Also reloads on close, so edits are reflected even without a submit.
        /// </summary>
        private async Task HandleModalClose()
        {
            LoadData();
        }

        private async Task OnSelectionChange(ChangeEventArgs e)
        {
            // selection via combobox
            var competitionId = int.Parse(e.Value!.ToString()!);
            // This local shadows the field and is fetched fresh so the chosen id is checked
            // against current data. The handler does not call LoadData itself.
            var competitions = await CompetitionService.GetAllCompetitionsAsync();

            if (competitions.Any(c => c.Id == competitionId))
            {
                CompetitionState.SelectedCompetitionId = competitionId;
                errorMessage = string.Empty;
            }
            else
            {
                // On an unknown id the previous selection stays, and the alert shows this message.
                errorMessage = "Error: Invalid competition selection.";
            }
        }
    }
}
