/*
 * Shows a grid of scores per thrower and discipline for the selected competition, only for users
 * in the Admin, Manager or User roles. LoadScores fills the thrower and discipline lists and a
 * nested score lookup, and rendering reads that lookup through GetPoints. Loading runs once on
 * init and again whenever the competition state raises its change event; Dispose removes that
 * handler. Each row's Edit button opens one shared ScoreEditModal through a captured reference.
 * Saving writes through ResultService, and both saving and closing the modal reload the whole
 * grid.
 */
namespace CompetitionResults.Pages;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CompetitionResults.Data;
using CompetitionResults.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

[Route("/scores")]
public class ScoresList: ComponentBase, IDisposable
{
    [Inject]
    private CompetitionStateService CompetitionState { get; set; }
	
	// State and services
	[Inject]
	private ResultService ResultService { get; set; }
	[Inject]
	private ThrowerService ThrowerService { get; set; }
	[Inject]
	private DisciplineService DisciplineService { get; set; }
	
	/// <summary>
	/// Set by AddComponentReferenceCapture in RenderScores. The modal is rendered before any Edit
	/// button in the same fragment, so the reference exists by the time EditScores can be clicked.
	/// </summary>
	private ScoreEditModal scoreEditModal; // Reference to ScoreEditModal


	// State variables
	
	private List<Thrower> throwers;
	private List<Discipline> disciplines;
	
	// Nested data structure to hold scores
	private Dictionary<int, Dictionary<int, double?>> allScores;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.AddMarkupContent(0, "<h3>Scores List</h3>");
		builder.OpenComponent<AuthorizeView>(1);
		builder.AddAttribute(2, "Roles", "Admin, Manager, User");
		// The Authorized fragment ignores the authentication state and renders RenderScores as its
		// content.
		builder.AddAttribute(3, "Authorized", (RenderFragment<AuthenticationState>)(context => RenderScores));
		builder.AddAttribute(4, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => notAuthorized =>
			notAuthorized.AddMarkupContent(0, "<p>You're not loggged in.</p>")));
		builder.CloseComponent();
	}

	// Renders the modal and the score table
	private void RenderScores(RenderTreeBuilder builder)
	{
		// The modal is emitted ahead of the loading check, so it exists and can be captured even
		// while data is still loading.
		builder.OpenComponent<ScoreEditModal>(0);
		builder.AddAttribute(1, "OnClose", EventCallback.Factory.Create(this, HandleModalClose));
		builder.AddAttribute(2, "OnSave", EventCallback.Factory.Create<ScoreEditModal.ThrowerScores>(this, SaveScores));
		builder.AddComponentReferenceCapture(3, value => scoreEditModal = (ScoreEditModal)value);
		builder.CloseComponent();

		// Both lists stay null until the first LoadScores has finished its awaits.
		if (throwers == null || disciplines == null)
		{
			builder.AddMarkupContent(4, "<p><em>Loading...</em></p>");
			return;
		}

		builder.OpenElement(5, "table");
		builder.AddAttribute(6, "class", "table medium-font");

		builder.OpenElement(7, "thead");
		builder.OpenElement(8, "tr");
		builder.AddMarkupContent(9, "<th>Name</th>");
		builder.AddMarkupContent(10, "<th>Edit</th>");
		foreach (var discipline in disciplines)
		{
			builder.OpenElement(11, "th");
			builder.AddContent(12, discipline.Name);
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(13, "tbody");
		foreach (var thrower in throwers)
		{
			builder.OpenElement(14, "tr");

			builder.OpenElement(15, "td");
			builder.OpenElement(16, "strong");
			builder.AddContent(17, thrower.Name);
			builder.AddContent(18, " ");
			builder.AddContent(19, thrower.Surname);
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(20, "td");
			builder.OpenElement(21, "button");
			builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditScores(thrower)));
			builder.AddContent(23, "Edit");
			builder.CloseElement();
			builder.CloseElement();

			foreach (var discipline in disciplines)
			{
				var points = GetPoints(thrower.Id, discipline.Id);
				builder.OpenElement(24, "td");
				// A missing score gets a red background. For example, a thrower with no entry for
				// discipline 3 shows an empty red cell in that column.
				builder.AddAttribute(25, "style", "background-color: " + (points.HasValue ? "none" : "red") + ";");
				builder.AddContent(26, points);
				builder.CloseElement();
			}

			builder.CloseElement();
		}
		builder.CloseElement();

		builder.CloseElement();
	}

	protected override async Task OnInitializedAsync()
	{
		// Subscribing here means that selecting another competition reloads the grid for that
		// competition.
		CompetitionState.OnCompetitionChanged += LoadScores;
		LoadScores();
	}
	
	public void Dispose()
	{
		// Unsubscribe when the component is destroyed
		CompetitionState.OnCompetitionChanged -= LoadScores;
	}
	
	
	
	// Method to load scores
	private async void LoadScores()
	{
		throwers = await ThrowerService.GetAllThrowersAsync(CompetitionState.SelectedCompetitionId);
		disciplines = await DisciplineService.GetAllDisciplinesAsync(CompetitionState.SelectedCompetitionId);
		allScores = new Dictionary<int, Dictionary<int, double?>>();
		
		foreach (var thrower in throwers)
		{
			// Fetches one score map per thrower, one request after another, keyed by discipline
			// id.
			allScores[thrower.Id] = await ResultService.GetScoresByThrowerIdAsync(thrower.Id, CompetitionState.SelectedCompetitionId);
		}
		// Needed because the load finishes outside Blazor's own event and lifecycle handling, so
		// the component would otherwise not re-render with the new data.
		StateHasChanged();
	}

	private double? GetPoints(int throwerId, int disciplineId)
	{
		// Both lookups must succeed; if either the thrower or the discipline is absent, the method
		// falls through to null.
		if (allScores.TryGetValue(throwerId, out var throwerScores) &&
		    throwerScores.TryGetValue(disciplineId, out var points))
		{
			return points;
		}

		return null; // Return null if no points exist
	}
	
	private async Task EditScores(Thrower thrower)
	{
		await scoreEditModal.Open(thrower.Id); // Pass throwerId to the modal
	}

	private async Task SaveScores(ScoreEditModal.ThrowerScores throwerScores)
	{
		// The competition id comes first, followed by the thrower id and that thrower's edited
		// scores.
		await ResultService.UpdateScoresAsync(CompetitionState.SelectedCompetitionId,throwerScores.ThrowerId, throwerScores.Scores);
		// LoadScores is not awaited, so this returns before the reload finishes; the grid updates
		// when LoadScores calls StateHasChanged.
		LoadScores(); // Refresh scores
	}
	
	private async Task HandleModalClose()
	{
		LoadScores();
	}
}
