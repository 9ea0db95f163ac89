/*
 * Builds a results page that shows competition results as HTML tables: one table per category, an
 * overall table, and a second overall table when there are more than six overall disciplines. Each
 * table has a button that asks a JavaScript function to export it to PDF. LoadScores reads
 * categories, disciplines and result lists for the selected competition into two dictionaries. The
 * render code reads those dictionaries through lookup helpers, which return "N/A" or null for
 * positions that have no entry. A reload runs after the first render, when the competition state
 * service raises its change event, and when the SignalR hub sends "CompetitionChanged"; a
 * semaphore makes overlapping reloads run one at a time.
 */
using CompetitionResults.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;

namespace CompetitionResults.Pages
{
	/// <summary>
	/// Serves the page at /resultsstatic. IAsyncDisposable lets DisposeAsync detach the
	/// state-service handler and close the hub connection when the component is removed.
	/// </summary>
	[Route("/resultsstatic")]
	public class ResultsListStatic : ComponentBase, IAsyncDisposable
	{
		[Inject] private IJSRuntime JSRuntime { get; set; }
		[Inject] private NavigationManager Navigation { get; set; }
		[Inject] private CompetitionStateService CompetitionState { get; set; }
		[Inject] private CategoryService CategoryService { get; set; }
		[Inject] private DisciplineService DisciplineService { get; set; }
		[Inject] private ResultService ResultsService { get; set; }

		/// <summary>
		/// Both lists stay null until the first LoadScores finishes, and the render shows
		/// "Loading..." while either one is null.
		/// </summary>
		private List<Category>? categories;
		private List<Discipline>? disciplines;
		/// <summary>
		/// Holds one ranked list per (category, discipline) pair, only for disciplines whose
		/// IsDividedToCategories is true. A list index is used as the rank minus one.
		/// </summary>
		private Dictionary<(int categoryId, int disciplineId), List<ResultDto>> resultsDictionary = new();
		/// <summary>
		/// Holds one list per discipline whose IsDividedToCategories is false, plus the total list
		/// stored under key 0.
		/// </summary>
		private Dictionary<int, List<ResultDto>> resultsOverallDictionary = new();
		private HubConnection _hubConnection;
		/// <summary>
		/// The single permit lets only one LoadScores run at a time.
		/// </summary>
		private readonly SemaphoreSlim loadLock = new(1, 1);

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Colours the first three zero-based positions gold, silver and bronze. For example,
			// position 2 is shown as rank 3 on the bronze hex colour, and every later position
			// gets no extra style.
			static string RankStyle(int position) => position switch
			{
				0 => "background-color: gold;",
				1 => "background-color: silver;",
				2 => "background-color: #CD7F32;",
				_ => ""
			};

			// AuthorizeView chooses the Authorized or NotAuthorized fragment from the
			// authentication state. Sequence numbers are fixed literals for each call site, so
			// repeated loop iterations reuse the same numbers and the renderer can match elements
			// between renders.
			builder.OpenComponent<AuthorizeView>(0);
			builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)(context => content =>
			{
				if (disciplines == null || categories == null)
				{
					content.AddMarkupContent(2, "<p><em>Loading...</em></p>");
					return;
				}

				content.OpenElement(3, "div");
				content.AddAttribute(4, "class", "container m-0 p-0 small-font row");
				content.OpenElement(5, "div");
				content.AddAttribute(6, "class", "col-12");
				foreach (var category in categories)
				{
					// A category with no results in any split discipline is skipped completely,
					// with no button and no table.
					if (MaxResultsCount(category.Id) < 1)
					{
						continue;
					}

					content.OpenElement(7, "button");
					// Each foreach iteration has its own category variable, so every button
					// exports only the div of its own category.
					content.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportAsPDF("resultContent" + category.Id)));
					content.AddAttribute(9, "class", "m-2");
					content.AddContent(10, "Export to PDF");
					content.CloseElement();

					content.OpenElement(11, "div");
					content.AddAttribute(12, "id", "resultContent" + category.Id);
					content.OpenElement(13, "h7");
					content.AddAttribute(14, "class", "mb-1 p-0");
					content.AddContent(15, category.Name);
					content.CloseElement();

					content.OpenElement(17, "table");
					content.AddAttribute(18, "class", "table table-hover table-bordered m-0 p-0 mb-1");
					content.OpenElement(19, "thead");
					content.AddAttribute(20, "class", "thead-light");
					content.OpenElement(21, "tr");
					content.AddMarkupContent(22, "<th style=\"width: 30px;\">Rank</th>");
					// The header uses the same IsDividedToCategories filter as the body cells,
					// which keeps the columns lined up with their headings.
					foreach (var discipline in disciplines.Where(d => d.IsDividedToCategories))
					{
						content.OpenElement(23, "th");
						content.AddContent(24, discipline.Name);
						content.CloseElement();
					}
					content.CloseElement();
					content.CloseElement();

					content.OpenElement(26, "tbody");
					// The row count is the longest list in this category. For example, with lists
					// of 5 and 7, seven rows render, and the shorter column shows "N/A" with a red
					// tint in rows 6 and 7.
					for (int position = 0; position < MaxResultsCount(category.Id); position++)
					{
						content.OpenElement(27, "tr");
						content.OpenElement(28, "td");
						content.AddAttribute(29, "class", "m-0");
						content.AddAttribute(30, "style", "width: 30px;padding: 3px !important;" + RankStyle(position));
						content.AddContent(31, position + 1);
						content.CloseElement();
						foreach (var discipline in disciplines.Where(d => d.IsDividedToCategories))
						{
							var value = GetResultValueForDiscipline(category.Id, discipline.Id, position);
							var award = GetAwardValueForDiscipline(category.Id, discipline.Id, position);
							content.OpenElement(32, "td");
							content.AddAttribute(33, "class", "results-td");
							// The red tint marks a missing value, either because the position is
							// past the end of the list or because its Points is null.
							content.AddAttribute(34, "style", value.HasValue ? "" : "background-color: rgba(255, 0, 0, 0.1);");
							content.OpenElement(35, "div");
							content.AddAttribute(36, "class", "cell");
							content.OpenElement(37, "span");
							content.AddAttribute(38, "class", "name");
							content.AddContent(39, GetResultNameForDiscipline(category.Id, discipline.Id, position));
							content.CloseElement();
							content.OpenElement(41, "span");
							content.AddAttribute(42, "class", "value");
							// A null value or award adds empty text, so such a cell shows " ()"
							// after the name.
							content.AddContent(43, value);
							content.AddContent(44, " (");
							content.AddContent(45, award);
							content.AddContent(46, ")");
							content.CloseElement();
							content.CloseElement();
							content.CloseElement();
						}
						content.CloseElement();
					}
					content.CloseElement();
					content.CloseElement();
					content.CloseElement();
				}
				content.CloseElement();
				content.CloseElement();

				// Overall disciplines are sorted with HasPositionsInsteadPoints false first (false
				// sorts before true), then by Id. The first six fill the Overall table and the
				// rest go to Overall 2.
				var overallDisciplines = disciplines
					.Where(d => !d.IsDividedToCategories)
					.OrderBy(d => d.HasPositionsInsteadPoints)
					.ThenBy(d => d.Id)
					.ToList();

				content.OpenElement(47, "div");
				content.AddAttribute(48, "class", "container m-0 p-0 small-font row");
				content.OpenElement(49, "div");
				content.AddAttribute(50, "class", "col-12");
				content.OpenElement(51, "button");
				content.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportAsPDF("resultContent")));
				content.AddAttribute(53, "class", "m-2");
				content.AddContent(54, "Export to PDF");
				content.CloseElement();

				content.OpenElement(56, "div");
				content.AddAttribute(57, "id", "resultContent");
				content.AddMarkupContent(58, "<h7 class=\"mb-1 p-0\">Overall</h7>");
				content.OpenElement(59, "table");
				content.AddAttribute(60, "class", "table table-hover table-bordered m-0 p-0 mb-1");
				content.OpenElement(61, "thead");
				content.AddAttribute(62, "class", "thead-light");
				content.OpenElement(63, "tr");
				content.AddMarkupContent(64, "<th style=\"width: 30px;\">Rank</th>");
				// The Total Winner column reads the total list stored under key 0.
				content.AddMarkupContent(65, "<th>Total Winner</th>");
				foreach (var discipline in overallDisciplines.Take(6))
				{
					content.OpenElement(66, "th");
					content.AddContent(67, discipline.Name);
					content.CloseElement();
				}
				content.CloseElement();
				content.CloseElement();

				content.OpenElement(69, "tbody");
				// The row count is the longest of the per-discipline overall lists and the total
				// list at key 0. For example, with lists of 8 and 12 competitors and a total list
				// of 15, 15 rows render.
				for (int position = 0; position < Math.Max(MaxResultsCount(), resultsOverallDictionary.GetValueOrDefault(0)?.Count ?? 0); position++)
				{
					content.OpenElement(70, "tr");
					content.OpenElement(71, "td");
					content.AddAttribute(72, "class", "m-0");
					content.AddAttribute(73, "style", "width: 30px;padding: 3px !important;" + RankStyle(position));
					content.AddContent(74, position + 1);
					content.CloseElement();

					content.OpenElement(76, "td");
					content.AddAttribute(77, "class", "results-td");
					content.OpenElement(78, "div");
					content.AddAttribute(79, "class", "cell");
					content.OpenElement(80, "span");
					content.AddAttribute(81, "class", "name");
					// The total column shows a name and a value only, without the award in
					// parentheses that discipline cells show.
					content.AddContent(82, GetResultNameForDisciplineOverall(0, position));
					content.CloseElement();
					content.OpenElement(84, "span");
					content.AddAttribute(85, "class", "value");
					content.AddContent(86, GetResultValueForDisciplineOverall(0, position));
					content.CloseElement();
					content.CloseElement();
					content.CloseElement();

					foreach (var discipline in overallDisciplines.Take(6))
					{
						var value = GetResultValueForDisciplineOverall(discipline.Id, position);
						var award = GetAwardValueForDisciplineOverall(discipline.Id, position);
						content.OpenElement(87, "td");
						content.AddAttribute(88, "class", "results-td");
						content.AddAttribute(89, "style", value.HasValue ? "" : "background-color: rgba(255, 0, 0, 0.1);");
						content.OpenElement(90, "div");
						content.AddAttribute(91, "class", "cell");
						content.OpenElement(92, "span");
						content.AddAttribute(93, "class", "name");
						content.AddContent(94, GetResultNameForDisciplineOverall(discipline.Id, position));
						content.CloseElement();
						content.OpenElement(96, "span");
						content.AddAttribute(97, "class", "value");
						content.AddContent(98, value);
						content.AddContent(99, " (");
						content.AddContent(100, award);
						content.AddContent(101, ")");
						content.CloseElement();
						content.CloseElement();
						content.CloseElement();
					}
					content.CloseElement();
				}
				content.CloseElement();
				content.CloseElement();
				content.CloseElement();
				content.CloseElement();
				content.CloseElement();

				// The second table appears only for more than six overall disciplines. For
				// example, nine disciplines give three columns here.
				if (overallDisciplines.Count > 6)
				{
					content.OpenElement(102, "div");
					content.AddAttribute(103, "class", "container m-0 p-0 small-font row");
					content.OpenElement(104, "div");
					content.AddAttribute(105, "class", "col-12");
					content.OpenElement(106, "button");
					content.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportAsPDF("resultContentTwo")));
					content.AddAttribute(108, "class", "m-2");
					content.AddContent(109, "Export to PDF");
					content.CloseElement();

					content.OpenElement(111, "div");
					content.AddAttribute(112, "id", "resultContentTwo");
					content.AddMarkupContent(113, "<h7 class=\"mb-1 p-0\">Overall 2</h7>");
					content.OpenElement(114, "table");
					content.AddAttribute(115, "class", "table table-hover table-bordered m-0 p-0 mb-1");
					content.OpenElement(116, "thead");
					content.AddAttribute(117, "class", "thead-light");
					content.OpenElement(118, "tr");
					content.AddMarkupContent(119, "<th style=\"width: 30px;\">Rank</th>");
					foreach (var discipline in overallDisciplines.Skip(6))
					{
						content.OpenElement(120, "th");
						content.AddContent(121, discipline.Name);
						content.CloseElement();
					}
					content.CloseElement();
					content.CloseElement();

					content.OpenElement(123, "tbody");
					// The row count comes from MaxResultsCount(), which covers every overall
					// discipline, including the six in the first table, but not the total list at
					// key 0.
					for (int position = 0; position < MaxResultsCount(); position++)
					{
						content.OpenElement(124, "tr");
						content.OpenElement(125, "td");
						content.AddAttribute(126, "class", "m-0");
						content.AddAttribute(127, "style", "width: 30px;padding: 3px !important;" + RankStyle(position));
						content.AddContent(128, position + 1);
						content.CloseElement();
						foreach (var discipline in overallDisciplines.Skip(6))
						{
							var value = GetResultValueForDisciplineOverall(discipline.Id, position);
							var award = GetAwardValueForDisciplineOverall(discipline.Id, position);
							content.OpenElement(129, "td");
							content.AddAttribute(130, "class", "results-td");
							content.AddAttribute(131, "style", value.HasValue ? "" : "background-color: rgba(255, 0, 0, 0.1);");
							content.OpenElement(132, "div");
							content.AddAttribute(133, "class", "cell");
							content.OpenElement(134, "span");
							content.AddAttribute(135, "class", "name");
							content.AddContent(136, GetResultNameForDisciplineOverall(discipline.Id, position));
							content.CloseElement();
							content.OpenElement(138, "span");
							content.AddAttribute(139, "class", "value");
							content.AddContent(140, value);
							content.AddContent(141, " (");
							content.AddContent(142, award);
							content.AddContent(143, ")");
							content.CloseElement();
							content.CloseElement();
							content.CloseElement();
						}
						content.CloseElement();
					}
					content.CloseElement();
					content.CloseElement();
					content.CloseElement();
					content.CloseElement();
					content.CloseElement();
				}
			}));
			builder.AddAttribute(144, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => content =>
			{
				// Users who are not signed in see only this message.
				content.AddMarkupContent(145, "<p>You're not loggged in.</p>");
			}));
			builder.CloseComponent();
		}

		protected override async Task OnInitializedAsync()
		{
			// The handler subscribed here is removed again in DisposeAsync.
			CompetitionState.OnCompetitionChanged += LoadScores;

			_hubConnection = new HubConnectionBuilder()
				.WithUrl(Navigation.ToAbsoluteUri("/notificationHub"))
				.Build();

			// The hub callback does not run on the component's dispatcher, so InvokeAsync moves
			// LoadScores onto it.
			_hubConnection.On("CompetitionChanged", () =>
			{
				InvokeAsync(LoadScores);
			});

			// Awaiting StartAsync means OnInitializedAsync finishes only after the hub connection
			// is open.
			await _hubConnection.StartAsync();
		}

		/// <summary>
		/// Passes the id of the element to export to the page's generatePDF JavaScript function.
		/// </summary>
		private async Task ExportAsPDF(string htmlId)
		{
			await JSRuntime.InvokeVoidAsync("generatePDF", htmlId);
		}

		/// <summary>
		/// The first load starts only after the first render, so that render shows "Loading...".
		/// </summary>
		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			if (firstRender)
			{
				LoadScores();
			}
		}

		/// <summary>
		/// Unsubscribing removes the state service's reference to this component. The null check
		/// covers a connection that was never built.
		/// </summary>
		public async ValueTask DisposeAsync()
		{
			CompetitionState.OnCompetitionChanged -= LoadScores;
			if (_hubConnection is not null)
			{
				await _hubConnection.DisposeAsync();
			}
		}

		/// <summary>
		/// The void return lets this method serve both as the OnCompetitionChanged handler and as
		/// the Action given to InvokeAsync. Callers cannot await it, so loads that overlap wait on
		/// loadLock and run one at a time.
		/// </summary>
		private async void LoadScores()
		{
			await loadLock.WaitAsync();
			try
			{
				// SelectedCompetitionId is read on every call, so each reload follows the
				// competition that is currently selected.
				categories = await CategoryService.GetAllCategoriesAsync(CompetitionState.SelectedCompetitionId);
				disciplines = await DisciplineService.GetAllDisciplinesAsync(CompetitionState.SelectedCompetitionId);

				// Makes one sequential service call for each category and split-discipline pair.
				// For example, 3 categories and 4 split disciplines give 12 calls.
				foreach (var category in categories)
				{
					foreach (var discipline in disciplines.Where(d => d.IsDividedToCategories == true))
					{
						// Entries are overwritten key by key and never cleared. The render looks
						// up keys only for the current categories and disciplines.
						resultsDictionary[(category.Id, discipline.Id)] = await ResultsService.GetResultsByCategoryAndDisciplineAsync(category.Id, discipline.Id, CompetitionState.SelectedCompetitionId);
					}
				}
				foreach (var discipline in disciplines.Where(d => d.IsDividedToCategories == false))
				{
					resultsOverallDictionary[discipline.Id] = await ResultsService.GetResultsByDisciplineAsync(discipline.Id, CompetitionState.SelectedCompetitionId);
				}
				// The total list goes under key 0, next to the per-discipline overall lists.
				resultsOverallDictionary[0] = await ResultsService.GetResultsTotalAsync(CompetitionState.SelectedCompetitionId);
				// A single re-render follows once all lists are stored.
				StateHasChanged();
			}
			finally
			{
				// Releasing the permit in finally lets later loads proceed even when a service
				// call throws.
				loadLock.Release();
			}
		}

		/// <summary>
		/// Returns the competitor name at the position. It returns "N/A" when the pair has no list
		/// yet or the position is past the end of the list.
		/// </summary>
		private string GetResultNameForDiscipline(int categoryId, int disciplineId, int position)
		{
			if (resultsDictionary.TryGetValue((categoryId, disciplineId), out var competitors) && position < competitors.Count)
			{
				return competitors[position].ThrowerName;
			}
			return "N/A";
		}

		/// <summary>
		/// Returns the points at the position. A missing pair, a position past the end or a null
		/// Points value all give null, which the render shows as a red cell.
		/// </summary>
		private double? GetResultValueForDiscipline(int categoryId, int disciplineId, int position)
		{
			if (resultsDictionary.TryGetValue((categoryId, disciplineId), out var competitors) && position < competitors.Count)
			{
				if (competitors[position].Points is not null)
				{
					return competitors[position].Points;
				}
			}
			return null;
		}

		/// <summary>
		/// The award is returned even when Points is null, so a red cell can still show an award.
		/// </summary>
		private double? GetAwardValueForDiscipline(int categoryId, int disciplineId, int position)
		{
			if (resultsDictionary.TryGetValue((categoryId, disciplineId), out var competitors) && position < competitors.Count)
			{
				return competitors[position].PointsAward;
			}
			return null;
		}

		/// <summary>
		/// Finds the longest list among the split disciplines for one category. The render uses it
		/// both to skip empty categories and to set the number of rows.
		/// </summary>
		private int MaxResultsCount(int categoryId)
		{
			int maxCount = 0;

			foreach (var discipline in disciplines.Where(d => d.IsDividedToCategories == true))
			{
				// A category and split-discipline pair that LoadScores has not stored yet counts
				// as empty.
				var competitorsCount = resultsDictionary.TryGetValue((categoryId, discipline.Id), out var competitors) ? competitors.Count : 0;
				if (competitorsCount > maxCount)
				{
					maxCount = competitorsCount;
				}
			}

			return maxCount;
		}


		/// <summary>
		/// Works like GetResultNameForDiscipline but looks up a discipline id alone. Id 0 reads the
		/// total list.
		/// </summary>
		private string GetResultNameForDisciplineOverall(int disciplineId, int position)
		{
			if (resultsOverallDictionary.TryGetValue( disciplineId, out var competitors) && position < competitors.Count)
			{
				return competitors[position].ThrowerName;
			}
			return "N/A";
		}

		/// <summary>
		/// Null here covers a missing discipline, a position past the end and a null Points value
		/// alike.
		/// </summary>
		private double? GetResultValueForDisciplineOverall(int disciplineId, int position)
		{
			if (resultsOverallDictionary.TryGetValue(disciplineId, out var competitors) && position < competitors.Count)
			{
				if (competitors[position].Points is not null)
				{
					return competitors[position].Points;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns PointsAward whenever the position exists, whatever the value of Points.
		/// </summary>
		private double? GetAwardValueForDisciplineOverall(int disciplineId, int position)
		{
			if (resultsOverallDictionary.TryGetValue(disciplineId, out var competitors) && position < competitors.Count)
			{
				return competitors[position].PointsAward;
			}
			return null;
		}

		/// <summary>
		/// This returns the longest list among the overall disciplines, ignoring key 0. It returns
		/// 0 when there are no overall disciplines.
		/// </summary>
		private int MaxResultsCount()
		{
			int maxCount = 0;

			foreach (var discipline in disciplines.Where(d => d.IsDividedToCategories == false))
			{
				// A discipline with IsDividedToCategories false that LoadScores has not stored yet
				// counts as empty.
				var competitorsCount = resultsOverallDictionary.TryGetValue(discipline.Id, out var competitors) ? competitors.Count : 0;
				if (competitorsCount > maxCount)
				{
					maxCount = competitorsCount;
				}
			}

			return maxCount;
		}

	}
}
