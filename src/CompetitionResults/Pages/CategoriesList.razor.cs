/*
 * Shows users in the Admin or Manager role the categories of the currently selected competition,
 * with buttons to add, edit and delete them. LoadData fetches the list from CategoryService for
 * CompetitionStateService.SelectedCompetitionId. It runs at initialization, whenever the state
 * service raises OnCompetitionChanged, after a confirmed delete, and when the edit modal submits
 * or closes. One CategoryEditModal is rendered and reused: AddNew and EditCategory replace
 * currentCategory, which reaches the modal as its Category parameter, and then open the captured
 * modal reference. Dispose removes the event subscription made at initialization.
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
    [Route("/categories")]
    public class CategoriesList : ComponentBase, IDisposable
    {
        [Inject]
        private IJSRuntime JSRuntime { get; set; }
        [Inject]
        private CompetitionStateService CompetitionState { get; set; }
        [Inject]
        private CategoryService CategoryService { get; set; }

        /// <summary>
        /// Set by the reference capture when the authorized branch renders. AddNew and EditCategory
        /// call Open on it, and the buttons that reach them are rendered in that same branch.
        /// </summary>
        private CategoryEditModal? categoryEditModal;
        private Category currentCategory = new();
        /// <summary>
        /// Null means not yet loaded and shows the Loading message; an empty list instead renders a
        /// table with only its header row.
        /// </summary>
        private List<Category>? categories;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3>Categories List</h3>\r\n\r\n");
            builder.OpenComponent<AuthorizeView>(1);
            // AuthorizeView reads Roles as a comma-separated list, so a user in either role gets
            // the Authorized content.
            builder.AddComponentParameter(2, "Roles", "Admin, Manager");
            builder.AddAttribute(3, "Authorized", (RenderFragment<AuthenticationState>)(context => RenderAuthorized));
            builder.AddAttribute(30, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => content =>
                content.AddMarkupContent(31, "<p>You're not loggged in.</p>")));
            builder.CloseComponent();
        }

        private void RenderAuthorized(RenderTreeBuilder builder)
        {
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
            builder.AddContent(6, "Add New Category");
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n\r\n");

            // Emitted before the null check below, so the modal exists and its reference is
            // captured even while the list is still loading.
            builder.OpenComponent<CategoryEditModal>(8);
            builder.AddComponentParameter(9, "OnClose", EventCallback.Factory.Create(this, HandleModalClose));
            builder.AddComponentParameter(10, "Category", currentCategory);
            builder.AddComponentParameter(11, "OnFormSubmit", EventCallback.Factory.Create(this, HandleFormSubmit));
            builder.AddComponentReferenceCapture(12, modal => categoryEditModal = (CategoryEditModal)modal);
            builder.CloseComponent();

            if (categories == null)
            {
                builder.AddMarkupContent(13, "<p><em>Loading...</em></p>");
                return;
            }

            builder.OpenElement(14, "table");
            builder.AddAttribute(15, "class", "table");
            builder.AddMarkupContent(16, "<thead><tr><th>Name</th>\r\n                <th>Actions</th></tr></thead>\r\n        ");
            builder.OpenElement(17, "tbody");
            foreach (var category in categories)
            {
                builder.OpenElement(18, "tr");

                builder.OpenElement(19, "td");
                builder.AddContent(20, category.Name);
                builder.CloseElement();
                builder.AddMarkupContent(21, "\r\n                    ");

                builder.OpenElement(22, "td");
                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditCategory(category)));
                builder.AddContent(25, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(26, "\r\n                        ");
                builder.OpenElement(27, "button");
                // Delete needs only the id, while Edit passes the row's own object, so the modal
                // receives the same instance the table shows.
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteCategory(category.Id)));
                builder.AddContent(29, "Delete");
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
            // with categories still null and the page shows Loading until LoadData renders again.
            CompetitionState.OnCompetitionChanged += LoadData;
            LoadData();
        }

        /// <summary>
        /// Parameterless and void so it can be attached directly to OnCompetitionChanged. The
        /// competition id is read on each call, so a reload after a change queries the newly
        /// selected competition.
        /// </summary>
        private async void LoadData()
        {
            categories = await CategoryService.GetAllCategoriesAsync(CompetitionState.SelectedCompetitionId);
            // The list arrives after the lifecycle method has returned, so without this the table
            // would not re-render.
            StateHasChanged();
        }

        public void Dispose()
        {
            CompetitionState.OnCompetitionChanged -= LoadData;
        }

        private void AddNew()
        {
            // Ties the new category to the competition selected at this moment. StateHasChanged
            // then re-renders so the modal receives this object.
            currentCategory = new Category() { CompetitionId = CompetitionState.SelectedCompetitionId };
            categoryEditModal.Open();
            StateHasChanged();
        }

        private void EditCategory(Category category)
        {
            currentCategory = category;
            categoryEditModal.Open();
            StateHasChanged();
        }

        private async Task DeleteCategory(int categoryId)
        {
            // Uses the browser's confirm dialog; cancelling yields false, and then nothing is
            // deleted or reloaded.
            bool confirm = await JSRuntime.InvokeAsync<bool>("confirm", "Are you sure you want to delete this category?");

            if (confirm)
            {
                await CategoryService.DeleteCategoryAsync(categoryId);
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
