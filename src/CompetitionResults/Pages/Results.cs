/*
 * Shows a competition's results to signed-in users as a row of buttons that each pick a category
 * and discipline, plus ranked cards for the current pick. LoadScores fetches the selected
 * competition's categories, disciplines and every result list into two dictionaries. The rendering
 * code only reads those dictionaries, through the lookup helpers. A load runs after the first
 * render, when CompetitionStateService reports a competition change, and when the SignalR hub
 * sends CompetitionChanged; a semaphore keeps loads from overlapping. Button clicks store the
 * chosen ids and re-render, and a pick of 0 and 0 shows the total ranking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CompetitionResults.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;

namespace CompetitionResults.Pages
{
	[Route("/resultsone")]
	public class Results : ComponentBase, IAsyncDisposable
	{
		[Inject]
		private IJSRuntime JSRuntime { get; set; }

		[Inject]
		private NavigationManager Navigation { get; set; }

		[Inject]
		private CompetitionStateService CompetitionState { get; set; }

		[Inject]
		private CategoryService CategoryService { get; set; }

		[Inject]
		private DisciplineService DisciplineService { get; set; }

		[Inject]
		private ResultService ResultsService { get; set; }

		/// <summary>
		/// Results for disciplines split into categories, keyed by the (category, discipline) pair;
		/// every category gets an entry for every split discipline.
		/// </summary>
		private Dictionary<(int categoryId, int disciplineId), List<ResultDto>> resultsDictionary = new();
		/// <summary>
		/// Results for unsplit disciplines, keyed by discipline id, plus the total ranking stored
		/// under key 0 by LoadScores.
		/// </summary>
		private Dictionary<int, List<ResultDto>> resultsOverallDictionary = new();
		/// <summary>
		/// Null until the first load finishes; RenderAuthorized shows a loading message while
		/// either list is null.
		/// </summary>
		private List<Category> categories;
		private List<Discipline> disciplines;

		private HubConnection _hubConnection;
		private readonly SemaphoreSlim loadLock = new(1, 1);
		/// <summary>
		/// Zero means nothing picked on that axis; unsplit disciplines are picked with category 0,
		/// and a pick of 0 and 0 is the total ranking.
		/// </summary>
		int selectedDisciplineId;
		int selectedCategoryId;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<AuthorizeView>(0);
			// The authentication context is ignored; the authorized content depends only on this
			// component's fields.
			builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)(context => RenderAuthorized));
			builder.AddAttribute(2, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => content =>
			{
				content.AddMarkupContent(0, "<p>You're not logged in.</p>");
			}));
			builder.CloseComponent();
		}

		private void RenderAuthorized(RenderTreeBuilder builder)
		{
			if (disciplines == null || categories == null)
			{
				builder.AddMarkupContent(0, "<p><em>Loading...</em></p>");
				return;
			}

			builder.OpenElement(1, "div");
			builder.AddAttribute(2, "class", "container m-0 p-0 small-font row");
			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "col-12");
			foreach (var category in categories)
			{
				// A category gets buttons only if at least one of its split disciplines has a
				// result, so a category with no loaded results has no buttons.
				if (MaxResultsCount(category.Id) >= 1)
				{
					foreach (var discipline in disciplines.Where(d => d.IsDividedToCategories))
					{
						builder.OpenElement(5, "button");
						builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowResults(category.Id, discipline.Id)));
						builder.AddAttribute(7, "class", "m-2");
						builder.AddContent(8, category.Name);
						builder.AddContent(9, " ");
						builder.AddContent(10, discipline.Name);
						builder.CloseElement();
					}
				}
			}
			// false sorts before true, so disciplines scored in points come before those ranked by
			// positions, each group then ordered by id.
			foreach (var discipline in disciplines.Where(d => !d.IsDividedToCategories).OrderBy(d => d.HasPositionsInsteadPoints).ThenBy(d => d.Id))
			{
				builder.OpenElement(11, "button");
				builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowResults(0, discipline.Id)));
				builder.AddAttribute(13, "class", "m-2");
				builder.AddContent(14, discipline.Name);
				builder.CloseElement();
			}
			builder.OpenElement(15, "button");
			// Clearing both ids makes the result area fall through to the total-winner branch
			// below.
			builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowResults(0, 0)));
			builder.AddAttribute(17, "class", "m-2");
			builder.AddContent(18, "Total winner");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(19, "div");
			builder.AddAttribute(20, "class", "container m-0 p-0 small-font row");
			builder.OpenElement(21, "div");
			builder.AddAttribute(22, "class", "col-12");
			builder.AddAttribute(23, "id", "resultsOfGame");
			if (selectedDisciplineId != 0 || selectedCategoryId != 0)
			{
				builder.OpenElement(24, "h3");
				builder.AddAttribute(25, "class", "mb-1 p-0");
				// When no category matches, as when the pick is an unsplit discipline with
				// category 0, the ?. yields null and the heading holds only the discipline name.
				builder.AddContent(26, categories.FirstOrDefault(c => c.Id == selectedCategoryId)?.Name);
				builder.AddContent(27, " ");
				builder.AddContent(28, disciplines.Where(d => d.Id == selectedDisciplineId).FirstOrDefault()?.Name);
				builder.CloseElement();
				builder.OpenElement(29, "div");
				builder.AddAttribute(30, "class", "d-flex flex-wrap");
				// The card count is the longest list among the category's split disciplines, or
				// among all unsplit disciplines when no category is set. For example, with unsplit
				// lists of 5 and 3 results, picking the 3-result one draws 5 cards, and the last 2
				// show "N/A" with empty points.
				for (int i = 0; i < (selectedCategoryId != 0 ? MaxResultsCount(selectedCategoryId) : MaxResultsCount()); i++)
				{
					string resultName = selectedCategoryId != 0 ? GetResultNameForDiscipline(selectedCategoryId, selectedDisciplineId, i) : GetResultNameForDisciplineOverall(selectedDisciplineId, i);
					double? resultValue = selectedCategoryId != 0 ? GetResultValueForDiscipline(selectedCategoryId, selectedDisciplineId, i) : GetResultValueForDisciplineOverall(selectedDisciplineId, i);
					double? awardValue = selectedCategoryId != 0 ? GetAwardValueForDiscipline(selectedCategoryId, selectedDisciplineId, i) : GetAwardValueForDisciplineOverall(selectedDisciplineId, i);
					RenderResultCard(builder, 31, i, resultName, resultValue, awardValue);
				}
				builder.CloseElement();
			}
			else if (resultsOverallDictionary.GetValueOrDefault(0)?.Count > 0)
			{
				builder.AddMarkupContent(32, "<h3 class=\"mb-1 p-0\">Total winner</h3>");
				builder.OpenElement(33, "div");
				builder.AddAttribute(34, "class", "d-flex flex-wrap");
				for (int i = 0; i < resultsOverallDictionary[0].Count; i++)
				{
					// selectedDisciplineId is 0 in this branch, so these helpers read the total
					// ranking from key 0.
					string resultName = GetResultNameForDisciplineOverall(selectedDisciplineId, i);
					double? resultValue = GetResultValueForDisciplineOverall(selectedDisciplineId, i);
					double? awardValue = GetAwardValueForDisciplineOverall(selectedDisciplineId, i);
					RenderResultCard(builder, 35, i, resultName, resultValue, awardValue);
				}
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// The region gives the card its own sequence numbering, so calling it in a loop with the
		/// same sequence number keeps the inner numbers 0 to 18 valid for every card.
		/// </summary>
		private void RenderResultCard(RenderTreeBuilder builder, int sequence, int i, string resultName, double? resultValue, double? awardValue)
		{
			builder.OpenRegion(sequence);
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "result-card m-2 p-2 border rounded");
			builder.AddAttribute(2, "style", GetBackgroundColor(i));
			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "rank");
			builder.AddContent(5, "Rank: ");
			builder.AddContent(6, i + 1);
			builder.CloseElement();
			builder.OpenElement(7, "div");
			builder.AddAttribute(8, "class", "thrower-name");
			builder.OpenElement(9, "strong");
			builder.AddContent(10, resultName);
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(11, "div");
			builder.AddAttribute(12, "class", "points");
			builder.AddContent(13, "Points: ");
			builder.AddContent(14, resultValue);
			builder.CloseElement();
			builder.OpenElement(15, "div");
			builder.AddAttribute(16, "class", "award-points");
			builder.AddContent(17, "Award Points: ");
			builder.AddContent(18, awardValue);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseRegion();
		}

		/// <summary>
		/// Only the first three positions get a fixed background colour; every other index gets an
		/// empty style.
		/// </summary>
		private static string GetBackgroundColor(int i)
		{
			string backgroundColor;
			switch (i)
			{
				case 0:
					backgroundColor = "background-color: gold;";
					break;
				case 1:
					backgroundColor = "background-color: silver;";
					break;
				case 2:
					backgroundColor = "background-color: #CD7F32;";
					break;
				default:
					backgroundColor = "";
					break;
			}
			return backgroundColor;
		}

		protected override async Task OnInitializedAsync()
		{
			// Both this event and the hub message below lead to LoadScores; DisposeAsync removes
			// this handler so the service no longer holds this component.
			CompetitionState.OnCompetitionChanged += LoadScores; // Subscribe to the event
			_hubConnection = new HubConnectionBuilder()
				.WithUrl(Navigation.ToAbsoluteUri("/notificationHub"))
				.Build();

			_hubConnection.On("CompetitionChanged", () =>
			{
				// Hub callbacks arrive outside the component's dispatcher, so InvokeAsync runs
				// LoadScores on it before the load touches fields and calls StateHasChanged.
				InvokeAsync(LoadScores);
			});

			await _hubConnection.StartAsync();
		}

		/// <summary>
		/// Only stores the pick and re-renders; no data is fetched, because every list is already
		/// in the dictionaries.
		/// </summary>
		private async Task ShowResults(int categoryId, int disciplineId)
		{
			selectedDisciplineId = disciplineId;
			selectedCategoryId = categoryId;
			StateHasChanged();
		}

		/// <summary>
		/// The load starts after the first render, so that render shows the loading message.
		/// LoadScores is async void and is not awaited here.
		/// </summary>
		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			if (firstRender)
			{
				// Initial data load
				LoadScores();
			}
		}

		public async ValueTask DisposeAsync()
		{
			CompetitionState.OnCompetitionChanged -= LoadScores; // Unsubscribe from the event
			if (_hubConnection != null)
			{
				await _hubConnection.DisposeAsync();
			}
		}

		/// <summary>
		/// Reads everything for CompetitionState.SelectedCompetitionId one call at a time, then
		/// re-renders once at the end.
		/// </summary>
		private async void LoadScores()
		{
			// Loads run one at a time, so a hub message and a competition change that come
			// together do not interleave, and a load waits for the one before it to be written.
			await loadLock.WaitAsync();
			try
			{
				// Categories and disciplines are replaced first, so the renderer may already see
				// the new lists while the result dictionaries are still being refilled.
				categories = await CategoryService.GetAllCategoriesAsync(CompetitionState.SelectedCompetitionId);
				disciplines = await DisciplineService.GetAllDisciplinesAsync(CompetitionState.SelectedCompetitionId);

				foreach (var category in categories)
				{
					foreach (var discipline in disciplines.Where(d => d.IsDividedToCategories))
					{
						// Every category is paired with every category-split discipline.
						resultsDictionary[(category.Id, discipline.Id)] = await ResultsService.GetResultsByCategoryAndDisciplineAsync(category.Id, discipline.Id, CompetitionState.SelectedCompetitionId);
					}
				}

				foreach (var discipline in disciplines.Where(d => !d.IsDividedToCategories))
				{
					resultsOverallDictionary[discipline.Id] = await ResultsService.GetResultsByDisciplineAsync(discipline.Id, CompetitionState.SelectedCompetitionId);
				}
				// Key 0 holds the total ranking, read by the total-winner branch and by
				// ShowResults(0, 0).
				resultsOverallDictionary[0] = await ResultsService.GetResultsTotalAsync(CompetitionState.SelectedCompetitionId);

				StateHasChanged();
			}
			finally
			{
				// Released in finally so a failed fetch does not block every later load.
				loadLock.Release();
			}
		}

		/// <summary>
		/// Returns "N/A" when the pair has no entry or the position is past the end of its list;
		/// the other lookups follow the same rule but return null.
		/// </summary>
		private string GetResultNameForDiscipline(int categoryId, int disciplineId, int position)
		{
			if (resultsDictionary.TryGetValue((categoryId, disciplineId), out var results) && position < results.Count)
			{
				return results[position].ThrowerName;
			}
			return "N/A";
		}

		/// <summary>
		/// Null both when the position has no result and when the result has no points.
		/// </summary>
		private double? GetResultValueForDiscipline(int categoryId, int disciplineId, int position)
		{
			if (resultsDictionary.TryGetValue((categoryId, disciplineId), out var results) && position < results.Count)
			{
				if (results[position].Points.HasValue)
				{
					return results[position].Points;
				}
			}
			return null;
		}

		/// <summary>
		/// PointsAward is returned as stored, with no check for a value.
		/// </summary>
		private double? GetAwardValueForDiscipline(int categoryId, int disciplineId, int position)
		{
			if (resultsDictionary.TryGetValue((categoryId, disciplineId), out var results) && position < results.Count)
			{
				return results[position].PointsAward;
			}
			return null;
		}

		/// <summary>
		/// Gives the length of the longest result list the category has across split disciplines.
		/// For example, lists of 4 and 7 results give 7.
		/// </summary>
		private int MaxResultsCount(int categoryId)
		{
			// Category 0 stands for "no category", so it has no split results and the count is 0
			// without a lookup.
			if (categoryId == 0) return 0;
			int maxCount = 0;
			foreach (var discipline in disciplines.Where(d => d.IsDividedToCategories))
			{
				// A pair that is not loaded yet, or a category of another competition, counts as
				// empty.
				var count = resultsDictionary.TryGetValue((categoryId, discipline.Id), out var results) ? results.Count : 0;
				if (count > maxCount)
				{
					maxCount = count;
				}
			}
			return maxCount;
		}

		private string GetResultNameForDisciplineOverall(int disciplineId, int position)
		{
			if (resultsOverallDictionary.TryGetValue(disciplineId, out var results) && position < results.Count)
			{
				return results[position].ThrowerName;
			}
			return "N/A";
		}

		private double? GetResultValueForDisciplineOverall(int disciplineId, int position)
		{
			if (resultsOverallDictionary.TryGetValue(disciplineId, out var results) && position < results.Count)
			{
				if (results[position].Points.HasValue)
				{
					return results[position].Points;
				}
			}
			return null;
		}

		private double? GetAwardValueForDisciplineOverall(int disciplineId, int position)
		{
			if (resultsOverallDictionary.TryGetValue(disciplineId, out var results) && position < results.Count)
			{
				return results[position].PointsAward;
			}
			return null;
		}

		/// <summary>
		/// Gives the length of the longest list among unsplit disciplines; this sets the card count
		/// when a discipline is picked without a category.
		/// </summary>
		private int MaxResultsCount()
		{
			int maxCount = 0;
			foreach (var discipline in disciplines.Where(d => !d.IsDividedToCategories))
			{
				// Like the per-category version, a discipline that is not loaded yet counts as
				// empty. Key 0 is not counted here.
				var count = resultsOverallDictionary.TryGetValue(discipline.Id, out var results) ? results.Count : 0;
				if (count > maxCount)
				{
					maxCount = count;
				}
			}
			return maxCount;
		}
	}
}
