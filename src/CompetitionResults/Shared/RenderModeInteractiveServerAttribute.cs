using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace CompetitionResults.Shared
{
    /// <summary>
    /// Marks a component to render interactively on the server, as @rendermode InteractiveServer
    /// does in a .razor file.
    /// </summary>
    public class RenderModeInteractiveServerAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
