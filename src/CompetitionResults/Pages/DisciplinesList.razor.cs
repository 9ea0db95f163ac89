/*
 * Shows users in the Admin or Manager role the disciplines of the currently selected competition,
 * with each one's three flags and buttons to add, edit and delete. LoadData fetches the list from
 * DisciplineService for CompetitionStateService.SelectedCompetitionId. It runs at initialization,
 * whenever the state service raises OnCompetitionChanged, after a confirmed delete, and when the
 * edit modal submits or closes. One DisciplineEditModal is rendered and reused: AddNew and
 * EditDiscipline replace currentDiscipline, which reaches the modal as its Discipline parameter,
 * and then open the captured modal reference. Dispose removes the event subscription made at
 * initialization.
 */
using CompetitionResults.Data;
using CompetitionResults.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace CompetitionResults.Pages
{
    [Route("/disciplines")]
    public class DisciplinesList : ComponentBase, IDisposable
    {
        [Inject]
        private IJSRuntime JSRuntime { get; set; }
        [Inject]
        private CompetitionStateService CompetitionState { get; set; }
        [Inject]
        private DisciplineService DisciplineService { get; set; }

        /// <summary>
        /// Set by the reference capture when the authorized branch renders. The Add and Edit
        /// buttons that call Open on it belong to that same branch.
        /// </summary>
        private DisciplineEditModal disciplineEditModal;
        private Discipline currentDiscipline = new();
        /// <summary>
        /// Null shows the Loading message; an empty list renders a table with only its header row.
        /// </summary>
        private List<Discipline>? disciplines;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3>Disciplines List</h3>\r\n");
            builder.OpenComponent<AuthorizeView>(1);
            // AuthorizeView treats Roles as a comma-separated list, so a user in either role sees
            // the Authorized content.
            builder.AddComponentParameter(2, "Roles", "Admin, Manager");
            builder.AddAttribute(3, "Authorized", (RenderFragment<AuthenticationState>)(context => RenderAuthorized));
            builder.AddAttribute(39, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => content =>
                content.AddMarkupContent(40, "<p>You're not loggged in.</p>")));
            builder.CloseComponent();
        }

        private void RenderAuthorized(RenderTreeBuilder builder)
        {
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
            builder.AddContent(6, "Add New Discipline");
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n\r\n");

            // Rendered before the null check so the modal and its reference exist even while
            // disciplines are loading.
            builder.OpenComponent<DisciplineEditModal>(8);
            builder.AddComponentParameter(9, "OnClose", EventCallback.Factory.Create(this, HandleModalClose));
            builder.AddComponentParameter(10, "Discipline", currentDiscipline);
            builder.AddComponentParameter(11, "OnFormSubmit", EventCallback.Factory.Create(this, HandleFormSubmit));
            builder.AddComponentReferenceCapture(12, modal => disciplineEditModal = (DisciplineEditModal)modal);
            builder.CloseComponent();

            if (disciplines == null)
            {
                builder.AddMarkupContent(13, "<p><em>Loading...</em></p>");
                return;
            }

            builder.OpenElement(14, "table");
            builder.AddAttribute(15, "class", "table");
            // Five header cells, matching the five td cells written for each row below.
            builder.AddMarkupContent(16, "<thead><tr><th>Name</th>\r\n                <th>Is Divided To Categories</th>\r\n                <th>Has Positions Instead of Points</th>\r\n                <th>Has Decimal Points</th>\r\n                <th>Actions</th></tr></thead>\r\n        ");
            builder.OpenElement(17, "tbody");
            foreach (var discipline in disciplines)
            {
                builder.OpenElement(18, "tr");

                builder.OpenElement(19, "td");
                builder.AddContent(20, discipline.Name);
                builder.CloseElement();
                builder.AddMarkupContent(21, "\r\n                            ");

                builder.OpenElement(22, "td");
                // Each of the three flags is shown as Yes or No rather than as true or false.
                builder.AddContent(23, discipline.IsDividedToCategories ? "Yes" : "No");
                builder.CloseElement();
                builder.AddMarkupContent(24, "\r\n                            ");

                builder.OpenElement(25, "td");
                builder.AddContent(26, discipline.HasPositionsInsteadPoints ? "Yes" : "No");
                builder.CloseElement();
                builder.AddMarkupContent(27, "\r\n                            ");

                builder.OpenElement(28, "td");
                builder.AddContent(29, discipline.HasDecimalPoints ? "Yes" : "No");
                builder.CloseElement();
                builder.AddMarkupContent(30, "\r\n                    ");

                builder.OpenElement(31, "td");
                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditDiscipline(discipline)));
                builder.AddContent(34, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(35, "\r\n                        ");
                builder.OpenElement(36, "button");
                // Delete needs only the id, while Edit passes the row's own object, so the modal
                // receives the same instance the table shows.
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteDiscipline(discipline.Id)));
                builder.AddContent(38, "Delete");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            // Subscribes before the first load. LoadData is not awaited, so initialization ends
            // with disciplines still null and Loading stays on screen until LoadData renders
            // again.
            CompetitionState.OnCompetitionChanged += LoadData;
            LoadData();
        }

        /// <summary>
        /// Parameterless and void so it can be attached directly to OnCompetitionChanged. The
        /// competition id is read on each call, so a reload after a change lists the newly selected
        /// competition's disciplines.
        /// </summary>
        private async void LoadData()
        {
            disciplines = await DisciplineService.GetAllDisciplinesAsync(CompetitionState.SelectedCompetitionId);
            // The list arrives after the lifecycle method has returned, so without this the table
            // would not re-render.
            StateHasChanged();
        }

        public void Dispose()
        {
            // Detaching here stops the state service from calling LoadData on a page that is no
            // longer shown.
            CompetitionState.OnCompetitionChanged -= LoadData;
        }

        private void AddNew()
        {
            // Ties the new discipline to the competition selected at this moment. StateHasChanged
            // then re-renders so the modal receives this object.
            currentDiscipline = new Discipline() { CompetitionId = CompetitionState.SelectedCompetitionId };
            disciplineEditModal.Open();
            StateHasChanged();
        }

        private void EditDiscipline(Discipline discipline)
        {
            currentDiscipline = discipline;
            disciplineEditModal.Open();
            StateHasChanged();
        }

        private async Task DeleteDiscipline(int disciplineId)
        {
            // Uses the browser's confirm dialog; cancelling yields false, and then nothing is
            // deleted or reloaded.
            bool confirm = await JSRuntime.InvokeAsync<bool>("confirm", "Are you sure you want to delete this discipline?");

            if (confirm)
            {
                await DisciplineService.DeleteDisciplineAsync(disciplineId);
                LoadData();
            }
        }

        /// <summary>
        /// Both modal callbacks reload the whole list, whether or not anything was saved.
        /// </summary>
        private async Task HandleFormSubmit()
        {
            LoadData();
        }

        private async Task HandleModalClose()
        {
            LoadData();
        }
    }
}
