/*
 * Shows competition results to logged-in users, with one table per category for disciplines
 * divided into categories, then one or two overall tables for undivided disciplines plus a total
 * ranking. LoadScores fills two dictionaries from the services, and the render methods read them
 * by zero-based position through getters that fall back to "N/A" or null. A load starts after the
 * first render, on the competition-state event and on a SignalR "CompetitionChanged" message, and
 * a semaphore lets only one load run at a time. Disposal undoes the event subscription, the hub
 * connection and the JavaScript scrolling started after the first render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.SignalR.Client;

using CompetitionResults.Data;

namespace CompetitionResults.Pages;

/// <summary>
/// Razor page at /results whose markup is built by hand in BuildRenderTree rather than from a
/// .razor template.
/// </summary>
[Route("/results")]
public class ResultsList : ComponentBase, IAsyncDisposable {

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
	/// Null until the first LoadScores assigns it, and RenderResults shows a loading message until
	/// both lists are set.
	/// </summary>
	private List<Category> categories;
	private List<Discipline> disciplines;
    private HubConnection _hubConnection;
    /// <summary>
    /// With one slot of one, this acts as an async mutex around LoadScores.
    /// </summary>
    private readonly SemaphoreSlim loadLock = new(1, 1);

    /// <summary>
    /// Holds lists only for disciplines divided into categories; each list is in rank order, so
    /// index 0 is first place.
    /// </summary>
    private Dictionary<(int categoryId, int disciplineId), List<ResultDto>> resultsDictionary = new Dictionary<(int, int), List<ResultDto>>();
    /// <summary>
    /// Keyed by discipline id for undivided disciplines; key 0 holds the total ranking from
    /// GetResultsTotalAsync, which RenderTotalCell reads.
    /// </summary>
    private Dictionary<int, List<ResultDto>> resultsOverallDictionary = new Dictionary<int, List<ResultDto>>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Logged-in users get RenderResults and others get a fixed message; the authentication
        // state passed in is not used.
        builder.OpenComponent<AuthorizeView>(0);
        builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)(context => RenderResults));
        builder.AddAttribute(2, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => notAuthorized =>
            notAuthorized.AddMarkupContent(0, "<p>You're not loggged in.</p>")));
        builder.CloseComponent();
    }

    private void RenderResults(RenderTreeBuilder builder)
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
            // A category with no results in any divided discipline gets no heading and no table.
            if (MaxResultsCount(category.Id) >= 1)
            {
                // Each region gives the helper its own sequence numbers, so helpers can start
                // again at 0 without clashing with the caller's sequence numbers.
                builder.OpenRegion(5);
                RenderCategoryTable(builder, category);
                builder.CloseRegion();
            }
        }

        builder.CloseElement();
        builder.CloseElement();

        // false sorts before true, so point-based disciplines come first and position-based ones
        // last, each group by id.
        var overallDisciplines = disciplines
            .Where(d => d.IsDividedToCategories == false)
            .OrderBy(d => d.HasPositionsInsteadPoints)
            .ThenBy(d => d.Id)
            .ToList();

        builder.OpenRegion(6);
        // The first table holds at most six discipline columns plus the total; with eight
        // undivided disciplines, six go here and two go in "Overall 2".
        RenderOverallTable(builder, "Overall", overallDisciplines.Take(6).ToList(), true);
        builder.CloseRegion();

        if (overallDisciplines.Count > 6)
        {
            builder.OpenRegion(7);
            RenderOverallTable(builder, "Overall 2", overallDisciplines.Skip(6).ToList(), false);
            builder.CloseRegion();
        }
    }

    private void RenderCategoryTable(RenderTreeBuilder builder, Category category)
    {
        // Every category shows the same divided disciplines, so a pair with no results still gets
        // a column filled with N/A.
        var categoryDisciplines = disciplines.Where(d => d.IsDividedToCategories == true).ToList();

        builder.OpenElement(0, "h6");
        builder.AddAttribute(1, "class", "mb-1 p-0");
        builder.AddContent(2, category.Name);
        builder.CloseElement();

        builder.OpenElement(3, "table");
        builder.AddAttribute(4, "class", "table table-hover table-bordered m-0 p-0 mb-1");

        builder.OpenRegion(5);
        RenderHeader(builder, categoryDisciplines, false);
        builder.CloseRegion();

        builder.OpenElement(6, "tbody");
        // Rows run to the longest list among this category's disciplines; shorter columns are
        // padded with N/A and empty values.
        for (int position = 0; position < MaxResultsCount(category.Id); position++)
        {
            builder.OpenElement(7, "tr");

            builder.OpenRegion(8);
            RenderRankCell(builder, position);
            builder.CloseRegion();

            foreach (var discipline in categoryDisciplines)
            {
                builder.OpenRegion(9);
                RenderResultCell(builder,
                    GetResultNameForDiscipline(category.Id, discipline.Id, position),
                    GetResultValueForDiscipline(category.Id, discipline.Id, position),
                    GetAwardValueForDiscipline(category.Id, discipline.Id, position));
                builder.CloseRegion();
            }

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The row count from MaxResultsCount covers every undivided discipline, not just this table's
    /// columns, so "Overall 2" gets as many rows as the longest overall list.
    /// </summary>
    private void RenderOverallTable(RenderTreeBuilder builder, string title, List<Discipline> columns, bool withTotal)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container m-0 p-0 small-font row");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-12");

        builder.OpenElement(4, "h6");
        builder.AddAttribute(5, "class", "mb-1 p-0");
        builder.AddContent(6, title);
        builder.CloseElement();

        builder.OpenElement(7, "table");
        builder.AddAttribute(8, "class", "table table-hover table-bordered m-0 p-0 mb-1");

        builder.OpenRegion(9);
        RenderHeader(builder, columns, withTotal);
        builder.CloseRegion();

        builder.OpenElement(10, "tbody");
        // The row count is the longest discipline list, or the total at key 0 where this table
        // shows it and it is longer, so every total winner gets a row.
        for (int position = 0; position < (withTotal ? Math.Max(MaxResultsCount(), resultsOverallDictionary.GetValueOrDefault(0)?.Count ?? 0) : MaxResultsCount()); position++)
        {
            builder.OpenElement(11, "tr");

            builder.OpenRegion(12);
            RenderRankCell(builder, position);
            builder.CloseRegion();

            if (withTotal)
            {
                builder.OpenRegion(13);
                RenderTotalCell(builder, position);
                builder.CloseRegion();
            }

            foreach (var discipline in columns)
            {
                builder.OpenRegion(14);
                RenderResultCell(builder,
                    GetResultNameForDisciplineOverall(discipline.Id, position),
                    GetResultValueForDisciplineOverall(discipline.Id, position),
                    GetAwardValueForDisciplineOverall(discipline.Id, position));
                builder.CloseRegion();
            }

            builder.CloseElement();
        }
        builder.CloseElement();

        // These three closes end the table, the col-12 div and the container div, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits Rank, then Total Winner if asked, then one heading per discipline in the same order
    /// the row loops emit their cells.
    /// </summary>
    private static void RenderHeader(RenderTreeBuilder builder, List<Discipline> columns, bool withTotal)
    {
        builder.OpenElement(0, "thead");
        builder.AddAttribute(1, "class", "thead-light");
        builder.OpenElement(2, "tr");
        builder.AddMarkupContent(3, "<th style=\"width: 30px;\">Rank</th>");

        if (withTotal)
        {
            builder.AddMarkupContent(4, "<th>Total Winner</th>");
        }

        foreach (var discipline in columns)
        {
            builder.OpenElement(5, "th");
            builder.AddContent(6, discipline.Name);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// position is zero-based and shown as position + 1; the first three rows get gold, silver and
    /// bronze backgrounds.
    /// </summary>
    private static void RenderRankCell(RenderTreeBuilder builder, int position)
    {
        string medalStyle = position switch
        {
            0 => "background-color: gold;",
            1 => "background-color: silver;",
            2 => "background-color: #CD7F32;",
            _ => ""
        };

        builder.OpenElement(0, "td");
        builder.AddAttribute(1, "class", "m-0");
        builder.AddAttribute(2, "style", "width: 30px;padding: 3px !important;" + medalStyle);
        builder.AddContent(3, position + 1);
        builder.CloseElement();
    }

    /// <summary>
    /// Reads the total ranking stored at key 0 and shows name and value, with no award in brackets
    /// unlike a result cell.
    /// </summary>
    private void RenderTotalCell(RenderTreeBuilder builder, int position)
    {
        builder.OpenElement(0, "td");
        builder.AddAttribute(1, "class", "results-td");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "cell");

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "name");
        builder.AddContent(6, GetResultNameForDisciplineOverall(0, position));
        builder.CloseElement();

        builder.AddMarkupContent(7, " ");

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "value");
        builder.AddContent(10, GetResultValueForDisciplineOverall(0, position));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// A cell with no value gets a light red background; value and award show as, for example,
    /// "12.5 (3)", and a null award leaves the brackets empty.
    /// </summary>
    private static void RenderResultCell(RenderTreeBuilder builder, string name, double? value, double? award)
    {
        builder.OpenElement(0, "td");
        builder.AddAttribute(1, "class", "results-td");
        builder.AddAttribute(2, "style", value.HasValue ? "" : "background-color: rgba(255, 0, 0, 0.1);");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cell");

        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "name");
        builder.AddContent(7, name);
        builder.CloseElement();

        builder.AddMarkupContent(8, " ");

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "value");
        builder.AddContent(11, value);
        builder.AddContent(12, " (");
        builder.AddContent(13, award);
        builder.AddContent(14, ")");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The hub handler runs outside the component's dispatcher, so InvokeAsync moves LoadScores
    /// onto it; the returned task is not awaited.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        CompetitionState.OnCompetitionChanged += LoadScores;


        // The hub URL is made absolute from the app's base address, so the connection goes to this
        // app's /notificationHub.
        _hubConnection = new HubConnectionBuilder()
        .WithUrl(Navigation.ToAbsoluteUri("/notificationHub"))
        .Build();

        _hubConnection.On("CompetitionChanged", () =>
        {
            InvokeAsync(LoadScores);

        });

       

        await _hubConnection.StartAsync();

    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JavaScript interop is only usable after rendering, which is why the load and the
        // scrolling start here and the page first shows its loading text.
        if (firstRender)
        {
            LoadScores();
            RunScrolling();
        }

    }


    /// <summary>
    /// Nothing awaits this call; it relies on a JavaScript function scrollToH6Elements on the page,
    /// presumably scrolling through the h6 table headings.
    /// </summary>
    private async void RunScrolling()
    {
        await JSRuntime.InvokeVoidAsync("scrollToH6Elements");
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first stops new competition changes from starting a load while the
        // component is torn down.
        CompetitionState.OnCompetitionChanged -= LoadScores;

        if (_hubConnection != null)
        {
            await _hubConnection.DisposeAsync();
        }

        // Calls a JavaScript function cancelScrolling on the page to end the scrolling that
        // RunScrolling started.
        await JSRuntime.InvokeVoidAsync("cancelScrolling");

    }


    /// <summary>
    /// async void, so nothing awaits completion. Overlapping triggers (first render, competition
    /// change, hub message) wait for each other, so one load at a time writes the dictionaries.
    /// </summary>
    private async void LoadScores()
    {
        await loadLock.WaitAsync();
        try
        {
            // Every query here uses the competition selected at the moment of that call.
            categories = await CategoryService.GetAllCategoriesAsync(CompetitionState.SelectedCompetitionId);

            disciplines = await DisciplineService.GetAllDisciplinesAsync(CompetitionState.SelectedCompetitionId);

            foreach (var category in categories)
            {
                foreach (var d in disciplines.Where(d => d.IsDividedToCategories == true))
                {
                    // One sequential call per category and divided discipline, for example 3
                    // categories times 4 disciplines gives 12 calls; each key is overwritten with
                    // the new list.
                    resultsDictionary[(category.Id, d.Id)] = await ResultsService.GetResultsByCategoryAndDisciplineAsync(category.Id, d.Id, CompetitionState.SelectedCompetitionId);
                }

            }

		foreach (var d in disciplines.Where(d => d.IsDividedToCategories == false))
			{
			    // Undivided disciplines are ranked once for all throwers, so these lists are keyed
			    // by discipline id alone.
			    resultsOverallDictionary[d.Id] = await ResultsService.GetResultsByDisciplineAsync(d.Id, CompetitionState.SelectedCompetitionId);
			}

		// Stored at key 0 next to the discipline ids, where RenderTotalCell and the overall row
		// count look for it.
		resultsOverallDictionary[0] = await ResultsService.GetResultsTotalAsync(CompetitionState.SelectedCompetitionId);



            // The re-render is requested only after every dictionary has been written.
            StateHasChanged();
        }
        finally
        {
            // Releasing in finally means a failed service call does not leave later loads waiting
            // for ever.
            loadLock.Release();
        }
    }

    /// <summary>
    /// Returns "N/A" when the pair has not been loaded or the list is shorter than position.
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
    /// Null when the entry is missing or has no points, which RenderResultCell marks with a red
    /// background.
    /// </summary>
    private double? GetResultValueForDiscipline(int categoryId, int disciplineId, int position)
    {
        if (resultsDictionary.TryGetValue((categoryId, disciplineId), out var results) && position < results.Count)
        {
            if (results[position].Points.HasValue)
            {
                return results[position].Points.Value;
            }
        }
       
        return null;
    }

	/// <summary>
	/// Returns the entry's award as it is, or null when there is no entry at this position.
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
    /// For a category with lists of 5, 3 and 0 results it returns 5; 0 means the category is left
    /// out of the page.
    /// </summary>
    private int MaxResultsCount(int categoryId)
    {
        int maxResults = 0;

        foreach (var d in disciplines.Where(d => d.IsDividedToCategories == true))
        {
            // A (category, discipline) pair that is not loaded yet counts as empty.
            int count = resultsDictionary.TryGetValue((categoryId, d.Id), out var results) ? results.Count : 0;

            if (count > maxResults)
            {
                maxResults = count;
            }
        }

        return maxResults;
    }


    /// <summary>
    /// Same lookup as the per-category version, keyed by discipline id alone; id 0 gives the total
    /// ranking.
    /// </summary>
    private string GetResultNameForDisciplineOverall(int disciplineId, int position)
    {
        if (resultsOverallDictionary.TryGetValue(disciplineId, out var results) && position < results.Count)
        {
            return results[position].ThrowerName;
        }

        return "N/A";
    }

    /// <summary>
    /// Null when the entry is missing or has no points; RenderTotalCell uses this with id 0 for the
    /// total's value.
    /// </summary>
    private double? GetResultValueForDisciplineOverall(int disciplineId, int position)
    {
        if (resultsOverallDictionary.TryGetValue(disciplineId, out var results) && position < results.Count)
        {
            if (results[position].Points.HasValue)
            {
                return results[position].Points.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the entry's award as it is, or null when the discipline has no entry at this
    /// position.
    /// </summary>
    private double? GetAwardValueForDisciplineOverall(int disciplineId, int position)
    {
        if (resultsOverallDictionary.TryGetValue(disciplineId, out var results) && position < results.Count)
        {
            return results[position].PointsAward;
        }

        return null;
    }

    /// <summary>
    /// Only undivided disciplines count here, so the total at key 0 is left out and
    /// RenderOverallTable compares its length separately.
    /// </summary>
    private int MaxResultsCount()
    {
        int maxResults = 0;

        foreach (var d in disciplines.Where(d => d.IsDividedToCategories == false))
        {
            // An undivided discipline that is not loaded yet counts as empty.
            int count = resultsOverallDictionary.TryGetValue(d.Id, out var results) ? results.Count : 0;

            if (count > maxResults)
            {
                maxResults = count;
            }
        }

        return maxResults;
    }



}
