using CompetitionResults;
using CompetitionResults.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
// Serves blazor.web.js and the Identity UI's files from their packages in any environment.
builder.WebHost.UseStaticWebAssets();

// Every service method opens its own context from the factory, because the pages call them from
// overlapping async void handlers; Identity's stores get a scoped context of the same options.
builder.Services.AddDbContextFactory<ApplicationDbContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("DefaultConnection")));
builder.Services.AddDefaultIdentity<ApplicationUser>()
    .AddRoles<IdentityRole>()
    .AddEntityFrameworkStores<ApplicationDbContext>();
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddRazorPages();
builder.Services.AddSignalR();

builder.Services.AddScoped<CompetitionStateService>();
builder.Services.AddScoped<UserIdStateService>();
builder.Services.AddScoped<CompetitionService>();
builder.Services.AddScoped<CategoryService>();
builder.Services.AddScoped<DisciplineService>();
builder.Services.AddScoped<ThrowerService>();
builder.Services.AddScoped<ResultService>();

var app = builder.Build();

using (var context = app.Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContext())
{
    context.Database.EnsureCreated();
}

app.UseExceptionHandler("/Error");
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(app.Environment.ContentRootPath, "node_modules")),
    RequestPath = "/lib"
});
app.UseAntiforgery();

app.MapStaticAssets();
app.MapRazorPages();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.MapHub<NotificationHub>("/notificationHub");

app.Run();
