/*
 * Lists the throwers of the selected competition for Admin and Manager roles, with add, edit and
 * delete actions and a summary of countries, categories, campers and T-shirt sizes. LoadData
 * fetches throwers and categories, recomputes every summary field, then requests a re-render. It
 * runs on init, on each competition change event, and after a delete, a form submit or a modal
 * close. One ThrowerEditModal is shared: AddNew and EditThrower set selectedThrower, which flows
 * into the modal as its Thrower parameter, and then open it. Dispose detaches the competition
 * change handler.
 */
namespace CompetitionResults.Pages;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CompetitionResults.Data;
using CompetitionResults.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

[Route("/throwers")]
public class ThrowersList : ComponentBase, IDisposable
{
    [Inject] 
    private IJSRuntime JSRuntime { get; set; }
    
    [Inject]
    private CategoryService CategoryService { get; set; }
    
    [Inject]
    private CompetitionStateService CompetitionState { get; set; }

    [Inject]
    private ThrowerService ThrowerService { get; set; }
    
    private List<Thrower> throwers;
    
    /// <summary>
    /// Starts as an empty instance so the modal receives a non-null Thrower before any add or edit.
    /// </summary>
    private Thrower selectedThrower = new Thrower();
    
    // Dictionary of Category Name -> Count of Throwers
    private Dictionary<string, int> categoriesDict = new Dictionary<string, int>();

    // Total unique nationalities
    private int countryCount;

    // Country flags list
    private List<string> countryFlags = new List<string>();
    
    // Total campers
    private int campersCount;
    
    // T-shirt size dictionary
    private Dictionary<string, int> tshirtDict = new Dictionary<string, int>();
    
    /// <summary>
    /// Assigned by AddComponentReferenceCapture in RenderThrowers. AddNew and EditThrower call Open
    /// on it.
    /// </summary>
    private ThrowerEditModal throwerEditModal; // Reference to ThrowerEditModal

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h3>Throwers List</h3>");
        builder.OpenComponent<AuthorizeView>(1);
        builder.AddAttribute(2, "Roles", "Admin, Manager");
        builder.AddAttribute(3, "Authorized", (RenderFragment<AuthenticationState>)(context => RenderThrowers));
        builder.AddAttribute(4, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => notAuthorized =>
            notAuthorized.AddMarkupContent(0, "<p>You're not loggged in.</p>")));
        builder.CloseComponent();
    }

    // Renders the modal, the thrower table and the summaries
    private void RenderThrowers(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
        builder.AddContent(2, "Add New Thrower");
        builder.CloseElement();

        builder.OpenComponent<ThrowerEditModal>(3);
        builder.AddAttribute(4, "OnClose", EventCallback.Factory.Create(this, HandleModalClose));
        // The modal sees whatever selectedThrower holds at the last render. A replaced instance
        // therefore reaches the modal only after this component renders again.
        builder.AddAttribute(5, "Thrower", selectedThrower);
        builder.AddAttribute(6, "OnFormSubmit", EventCallback.Factory.Create(this, HandleFormSubmit));
        builder.AddComponentReferenceCapture(7, value => throwerEditModal = (ThrowerEditModal)value);
        builder.CloseComponent();

        if (throwers == null)
        {
            builder.AddMarkupContent(8, "<p><em>Loading...</em></p>");
            return;
        }

        builder.OpenElement(9, "table");
        builder.AddAttribute(10, "class", "table");
        // This header is static markup. Its column order must match the order of the cells added
        // for each row below.
        builder.AddMarkupContent(11, "<thead><tr><th>Name</th>\r\n<th>Surname</th>\r\n<th>Nationality</th>\r\n<th>Flag</th>\r\n<th>Club Name</th>\r\n<th>Email</th>\r\n<th>Camping on site</th>\r\n<th>Want T-Shirt (size)</th>\r\n<th>Is paid (amount)</th>\r\n<th>Actions</th></tr></thead>");

        builder.OpenElement(12, "tbody");
        foreach (var thrower in throwers)
        {
            // The flag image address is built from the lowercased nationality code, so "CZ"
            // becomes "cz".png at the public flag image service.
            var flagUrl = "https://flagcdn.com/32x24/" + thrower.Nationality.ToLowerInvariant() + ".png";

            builder.OpenElement(13, "tr");

            builder.OpenElement(14, "td");
            builder.AddContent(15, thrower.Name);
            builder.CloseElement();

            builder.OpenElement(16, "td");
            builder.AddContent(17, thrower.Surname);
            builder.CloseElement();

            builder.OpenElement(18, "td");
            builder.AddContent(19, thrower.Nationality);
            builder.CloseElement();

            builder.OpenElement(20, "td");
            builder.OpenElement(21, "img");
            builder.AddAttribute(22, "src", flagUrl);
            builder.AddAttribute(23, "alt", thrower.Nationality);
            builder.AddAttribute(24, "title", thrower.Nationality);
            builder.AddAttribute(25, "style", "height:20px; width:30px;");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(26, "td");
            builder.AddContent(27, thrower.ClubName);
            builder.CloseElement();

            builder.OpenElement(28, "td");
            builder.AddContent(29, thrower.Email);
            builder.CloseElement();

            builder.OpenElement(30, "td");
            builder.AddContent(31, thrower.IsCampingOnSite ? "Yes" : "No");
            builder.CloseElement();

            builder.OpenElement(32, "td");
            builder.AddContent(33, thrower.WantTShirt ? "Yes" : "No");
            builder.AddContent(34, " (");
            builder.AddContent(35, thrower.TShirtSize);
            builder.AddContent(36, ")");
            builder.CloseElement();

            builder.OpenElement(37, "td");
            // Unpaid throwers get a red cell. The amount is shown in parentheses either way, so an
            // unpaid row with 500 reads "No (500)".
            builder.AddAttribute(38, "style", "background-color: " + (thrower.PaymentDone ? "white" : "red") + ";");
            builder.AddContent(39, thrower.PaymentDone ? "Yes" : "No");
            builder.AddContent(40, " (");
            builder.AddContent(41, thrower.Payment);
            builder.AddContent(42, ") ");
            builder.CloseElement();

            builder.OpenElement(43, "td");
            builder.OpenElement(44, "button");
            // foreach gives each iteration a fresh variable, so each row's Edit and Delete buttons
            // act on that row's thrower.
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditThrower(thrower)));
            builder.AddContent(46, "Edit");
            builder.CloseElement();
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteThrower(thrower.Id)));
            builder.AddContent(49, "Delete");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        // Summary section
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "style", "margin-top: 20px;");

        builder.OpenElement(52, "p");
        builder.OpenElement(53, "h4");
        builder.AddContent(54, "Total countries: ");
        builder.AddContent(55, countryCount);
        builder.CloseElement();
        // Renders one image per entry in countryFlags, which holds lowercase codes without
        // duplicates.
        foreach (var flag in countryFlags)
        {
            builder.OpenElement(56, "img");
            builder.AddAttribute(57, "src", "https://flagcdn.com/32x24/" + flag + ".png");
            builder.AddAttribute(58, "alt", flag);
            builder.AddAttribute(59, "title", flag);
            builder.AddAttribute(60, "style", "height:20px; width:30px; margin-left: 5px;");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(61, "<h4>Categories:</h4>");
        builder.OpenElement(62, "ul");
        foreach (var category in categoriesDict)
        {
            builder.OpenElement(63, "li");
            builder.AddContent(64, category.Key);
            builder.AddContent(65, ": ");
            builder.AddContent(66, category.Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(67, "p");
        builder.OpenElement(68, "h4");
        builder.AddContent(69, "Total campers: ");
        builder.AddContent(70, campersCount);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(71, "<h4>T-shirts:</h4>");
        builder.OpenElement(72, "ul");
        foreach (var tshirt in tshirtDict)
        {
            builder.OpenElement(73, "li");
            builder.AddContent(74, tshirt.Key);
            builder.AddContent(75, ": ");
            builder.AddContent(76, tshirt.Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribing means a change of competition reloads the list and recomputes all summaries.
        CompetitionState.OnCompetitionChanged += LoadData;
        LoadData();
    }

    private async void LoadData()
    {

        // Load all throwers
        throwers = await ThrowerService.GetAllThrowersAsync(CompetitionState.SelectedCompetitionId);

        // Count campers
        campersCount = throwers.Count(t => t.IsCampingOnSite);

        // Get categories
        var categories = await CategoryService.GetAllCategoriesAsync(CompetitionState.SelectedCompetitionId);

        // Rebuilt on every load so that categories from a previously selected competition do not
        // linger.
        categoriesDict = new Dictionary<string, int>();
        // A category with no throwers still appears, with a count of 0. Throwers whose CategoryId
        // matches no category are not counted under any entry.
        foreach (var category in categories)
        {
            // Count how many throwers belong to this category
            categoriesDict.Add(category.Name, throwers.Count(t => t.CategoryId == category.Id));
        }

        // Groups by the exact size string and leaves out throwers with a null size. Sizes are
        // counted regardless of WantTShirt, so a thrower with WantTShirt false and size "M" still
        // adds one to "M".
        tshirtDict = throwers
            .GroupBy(t => t.TShirtSize)
            .Where(g => g.Key != null)
            .ToDictionary(g => g.Key, g => g.Count());

        // Count how many unique nationalities we have, ignoring case as the flags below do
        countryCount = throwers.GroupBy(t => t.Nationality.ToLowerInvariant()).Count();

        // Extract distinct nationalities as lowercase strings (to reference flagcdn codes)
        countryFlags = throwers
            .GroupBy(t => t.Nationality)
            .Select(g => g.Key.ToLowerInvariant()) // e.g. "CZ" -> "cz"
            .Distinct()
            .ToList();

        // Needed because LoadData is an event handler and also runs without being awaited, so
        // Blazor does not re-render on its own when it finishes.
        StateHasChanged();
    }
    
    public void Dispose()
    {
        CompetitionState.OnCompetitionChanged -= LoadData;
    }
    
	/// <summary>
	/// A new thrower defaults to nationality "CZ" and the selected competition. Its category is the
	/// first one the service returns, or 0 when the competition has no categories.
	/// </summary>
	private async void AddNew()
	{
		selectedThrower = new Thrower
		{
			Nationality = "CZ",
			CompetitionId = CompetitionState.SelectedCompetitionId
		};
		selectedThrower.CategoryId = (await CategoryService.GetAllCategoriesAsync(CompetitionState.SelectedCompetitionId)).FirstOrDefault()?.Id ?? 0;
		// Open is called before the re-render, and StateHasChanged then pushes the new
		// selectedThrower into the modal's Thrower parameter.
		throwerEditModal.Open();
		StateHasChanged();
	}
    

    private void EditThrower(Thrower thrower)
    {
        // The list's own instance is handed to the modal, not a copy.
        selectedThrower = thrower;
        throwerEditModal.Open();
    }
    
    // Deletes a thrower
    private async Task DeleteThrower(int id)
    {
        // Calls the browser's confirm dialog through JS interop. It yields true only when the user
        // accepts.
        var confirm = await JSRuntime.InvokeAsync<bool>("confirm", "Are you sure you want to delete this thrower?");
        if (confirm)
        {
            await ThrowerService.DeleteThrowerAsync(id);
            // LoadData is not awaited, so the table refreshes when that load completes rather than
            // before this method returns.
            LoadData();
        }
    }
    
    // Handles the form submission result
    private async Task HandleFormSubmit()
    {
        // Reloads everything after a submit so the table and summaries reflect the saved thrower.
        LoadData();
    }
    
    // Handles the modal close event
    private async Task HandleModalClose()
    {
        // Closing the modal also reloads, which restores the displayed data after any edit that
        // was not saved.
        LoadData();
    }
}
