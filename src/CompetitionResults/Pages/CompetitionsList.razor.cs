/*
 * Shows users in the Admin or Manager role the competitions managed by the current user, with
 * buttons to add, edit and delete them. LoadData asks UserIdStateService for the user id and
 * passes it to CompetitionService. It runs at initialization, after a confirmed delete, and when
 * the edit modal submits or closes. One CompetitionEditModal is rendered and reused: AddNew and
 * EditCompetition replace currentCompetition, which reaches the modal as its Competition
 * parameter, and then open the captured modal reference. The page subscribes to no events, so it
 * has nothing to undo on disposal.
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
    [Route("/competitions")]
    public class CompetitionsList : ComponentBase
    {
        [Inject]
        private IJSRuntime JSRuntime { get; set; }
        [Inject]
        private UserIdStateService UserIdStateService { get; set; }
        [Inject]
        private CompetitionService CompetitionService { get; set; }

        /// <summary>
        /// Set by the reference capture when the authorized branch renders. The Add and Edit
        /// buttons that call Open on it belong to that same branch.
        /// </summary>
        private CompetitionEditModal competitionEditModal;
        private Competition currentCompetition = new();
        /// <summary>
        /// Null shows the Loading message; an empty list renders just the header row.
        /// </summary>
        private List<Competition>? competitions;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3>Competitions List</h3>\r\n");
            builder.OpenComponent<AuthorizeView>(1);
            // AuthorizeView treats Roles as a comma-separated list, so membership in either role
            // is enough.
            builder.AddComponentParameter(2, "Roles", "Admin, Manager");
            builder.AddAttribute(3, "Authorized", (RenderFragment<AuthenticationState>)(context => RenderAuthorized));
            builder.AddAttribute(42, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => content =>
                content.AddMarkupContent(43, "<p>You're not loggged in.</p>")));
            builder.CloseComponent();
        }

        private void RenderAuthorized(RenderTreeBuilder builder)
        {
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
            builder.AddContent(6, "Add New Competition");
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n\r\n");

            // Rendered before the null check so the modal and its reference exist even while
            // competitions are loading.
            builder.OpenComponent<CompetitionEditModal>(8);
            builder.AddComponentParameter(9, "OnClose", EventCallback.Factory.Create(this, HandleModalClose));
            builder.AddComponentParameter(10, "Competition", currentCompetition);
            builder.AddComponentParameter(11, "OnFormSubmit", EventCallback.Factory.Create(this, HandleFormSubmit));
            builder.AddComponentReferenceCapture(12, modal => competitionEditModal = (CompetitionEditModal)modal);
            builder.CloseComponent();

            if (competitions == null)
            {
                builder.AddMarkupContent(13, "<p><em>Loading...</em></p>");
                return;
            }

            builder.OpenElement(14, "table");
            builder.AddAttribute(15, "class", "table");
            // Six header cells, matching the six td cells written for each row below.
            builder.AddMarkupContent(16, "<thead><tr><th>Name</th>\r\n                <th>Description</th>\r\n                        <th>Camping</th>\r\n                        <th>T-Shirt</th>\r\n                        <th>T-Shirt Link</th>\r\n                <th>Actions</th></tr></thead>\r\n        ");
            builder.OpenElement(17, "tbody");
            foreach (var competition in competitions)
            {
                builder.OpenElement(18, "tr");

                builder.OpenElement(19, "td");
                builder.AddContent(20, competition.Name);
                builder.CloseElement();
                builder.AddMarkupContent(21, "\r\n                    ");

                builder.OpenElement(22, "td");
                builder.AddContent(23, competition.Description);
                builder.CloseElement();
                builder.AddMarkupContent(24, "\r\n                    ");

                builder.OpenElement(25, "td");
                // Boolean flags are shown as Yes or No rather than as true or false.
                builder.AddContent(26, competition.CampingOnSiteAvailable ? "Yes" : "No");
                builder.CloseElement();
                builder.AddMarkupContent(27, "\r\n                    ");

                builder.OpenElement(28, "td");
                builder.AddContent(29, competition.TShirtAvailable ? "Yes" : "No");
                builder.CloseElement();
                builder.AddMarkupContent(30, "\r\n                    ");

                builder.OpenElement(31, "td");
                // Added as text content, not as an anchor, so the link is displayed encoded and is
                // not clickable.
                builder.AddContent(32, competition.TShirtLink);
                builder.CloseElement();
                builder.AddMarkupContent(33, "\r\n                    ");

                builder.OpenElement(34, "td");
                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditCompetition(competition)));
                builder.AddContent(37, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(38, "\r\n                        ");
                builder.OpenElement(39, "button");
                // Delete needs only the id, while Edit passes the row's own object, so the modal
                // receives the same instance the table shows.
                builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteCompetition(competition.Id)));
                builder.AddContent(41, "Delete");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            // Not awaited, so initialization ends with competitions still null and the page shows
            // Loading until LoadData renders again.
            LoadData();
        }

        private async void LoadData()
        {
            // Awaits the user id first and then the filtered list. StateHasChanged is needed
            // because this finishes after the lifecycle method has returned.
            competitions = await CompetitionService.GetCompetitionsForManagerAsync(await UserIdStateService.GetUserIdAsync());
            StateHasChanged();
        }

        /// <summary>
        /// The user id is awaited before Open, so when the modal appears the new competition
        /// already lists the current user as its only CompetitionManager.
        /// </summary>
        private async void AddNew()
        {
            currentCompetition = new Competition();
            currentCompetition.CompetitionManagers = [];
            currentCompetition.CompetitionManagers.Add(new CompetitionManager { ManagerId = await UserIdStateService.GetUserIdAsync() });

            competitionEditModal.Open();
            StateHasChanged();
        }

        private void EditCompetition(Competition competition)
        {
            currentCompetition = competition;
            competitionEditModal.Open();
            StateHasChanged();
        }

        private async Task DeleteCompetition(int competitionId)
        {
            // Uses the browser's confirm dialog; cancelling yields false, and then nothing is
            // deleted or reloaded.
            bool confirm = await JSRuntime.InvokeAsync<bool>("confirm", "Are you sure you want to delete this competition?");

            if (confirm)
            {
                await CompetitionService.DeleteCompetitionAsync(competitionId);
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
