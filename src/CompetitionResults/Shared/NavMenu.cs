/*
 * Renders the site navigation menu by building the render tree by hand instead of through Razor
 * markup. A toggler button flips the collapsed flag, which switches the "collapse" CSS class on
 * the scrollable link area. Link groups are gated by AuthorizeView: management links go to the
 * Admin and Manager roles and a shorter set to User. Results links appear for any authenticated
 * user, and registration appears for anonymous visitors. AddRoleLinks and AddLinks funnel every
 * entry into AddNavItem, and each one opens its own region so that its sequence numbers restart at
 * zero.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace CompetitionResults.Shared
{
	public class NavMenu : ComponentBase
	{
		/// <summary>
		/// Each entry holds the relative href given to NavLink, the visible label, and an optional
		/// tooltip that is left out when null; the Admin and Manager views both render this array.
		/// </summary>
		private static readonly (string Href, string Text, string? Title)[] ManagementLinks =
		{
			("administration", "Users", null),
			("competitions", "Competitions", null),
			("managers", "Managers", null),
			("categories", "Categories", null),
			("disciplines", "Disciplines", null),
			("throwers", "Throwers", null),
			("scores", "Scores", null)
		};

		private static readonly (string Href, string Text, string? Title)[] UserLinks =
		{
			("administration", "Users", null),
			("scores", "Scores", null)
		};

		private static readonly (string Href, string Text, string? Title)[] ResultLinks =
		{
			("results", "Results (D)", "Results Dynamic"),
			("resultsstatic", "Results (S)", "Results Static"),
			("resultsone", "Results (G)", "Results by discipline")
		};

		private static readonly (string Href, string Text, string? Title)[] GuestLinks =
		{
			("registration", "Registration", "Registration")
		};

		/// <summary>
		/// Starts collapsed, so on first render the link area carries the "collapse" class.
		/// </summary>
		private bool collapseNavMenu = true;

		private string? NavMenuCssClass => collapseNavMenu ? "collapse" : null;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "top-row ps-3 navbar navbar-dark");
			builder.OpenElement(2, "div");
			builder.AddAttribute(3, "class", "container-fluid");
			builder.AddMarkupContent(4, "<a class=\"navbar-brand\" href=\"\">Competition</a>");
			builder.OpenElement(5, "button");
			builder.AddAttribute(6, "title", "Navigation menu");
			builder.AddAttribute(7, "class", "navbar-toggler");
			builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavMenu));
			builder.AddMarkupContent(9, "<span class=\"navbar-toggler-icon\"></span>");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(10, "div");
			// When expanded the class is null, and concatenation turns it into an empty string,
			// giving " nav-scrollable".
			builder.AddAttribute(11, "class", NavMenuCssClass + " nav-scrollable");
			// Clicking anywhere in the link area, including a link, toggles the menu again, so
			// choosing a destination collapses it.
			builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavMenu));
			builder.OpenElement(13, "nav");
			builder.AddAttribute(14, "class", "flex-column");

			// The empty href uses NavLinkMatch.All so Home is highlighted only on the root path
			// and not as a prefix of every page.
			AddNavItem(builder, 15, "", "Home", null, "oi-home", NavLinkMatch.All);
			AddRoleLinks(builder, 16, "Admin", ManagementLinks);
			AddRoleLinks(builder, 17, "Manager", ManagementLinks);
			AddRoleLinks(builder, 18, "User", UserLinks);

			// Without Roles, Authorized renders for any authenticated user and NotAuthorized for
			// everyone else.
			builder.OpenComponent<AuthorizeView>(19);
			builder.AddAttribute(20, "Authorized", (RenderFragment<AuthenticationState>)(context => childBuilder => AddLinks(childBuilder, ResultLinks)));
			builder.AddAttribute(21, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => childBuilder => AddLinks(childBuilder, GuestLinks)));
			builder.CloseComponent();

			builder.CloseElement();
			builder.AddMarkupContent(22, "<div><img src=\"bt.png\" width=\"150\" style=\"margin-left:15px;background-color: white;border-radius: 15px;padding: 5px;\"></div>");
			builder.CloseElement();
		}

		private void AddRoleLinks(RenderTreeBuilder builder, int sequence, string roles, (string Href, string Text, string? Title)[] links)
		{
			// The region gives the nested component its own sequence space, so its local numbers
			// 0–2 cannot collide with the caller's numbers.
			builder.OpenRegion(sequence);
			builder.OpenComponent<AuthorizeView>(0);
			builder.AddAttribute(1, "Roles", roles);
			builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(context => childBuilder => AddLinks(childBuilder, links)));
			builder.CloseComponent();
			builder.CloseRegion();
		}

		private void AddLinks(RenderTreeBuilder builder, (string Href, string Text, string? Title)[] links)
		{
			// The array index serves as the sequence number, and each item is wrapped in its own
			// region.
			for (int i = 0; i < links.Length; i++)
			{
				AddNavItem(builder, i, links[i].Href, links[i].Text, links[i].Title);
			}
		}

		private void AddNavItem(RenderTreeBuilder builder, int sequence, string href, string text, string? title, string icon = "oi-list-rich", NavLinkMatch match = NavLinkMatch.Prefix)
		{
			builder.OpenRegion(sequence);
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "nav-item px-3");
			builder.OpenComponent<NavLink>(2);
			builder.AddAttribute(3, "class", "nav-link");
			builder.AddAttribute(4, "href", href);
			// When there is no title, sequence 5 is simply skipped, which is allowed because
			// sequence numbers only need to increase.
			if (title != null)
			{
				builder.AddAttribute(5, "title", title);
			}
			// Match is passed only for All, because Prefix is NavLink's default.
			if (match == NavLinkMatch.All)
			{
				builder.AddAttribute(6, "Match", match);
			}
			builder.AddAttribute(7, "ChildContent", (RenderFragment)(contentBuilder =>
				contentBuilder.AddMarkupContent(8, $"<span class=\"oi {icon}\" aria-hidden=\"true\"></span> {text}")));
			builder.CloseComponent();
			builder.CloseElement();
			builder.CloseRegion();
		}

		private void ToggleNavMenu()
		{
			collapseNavMenu = !collapseNavMenu;
		}
	}
}
