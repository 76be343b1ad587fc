// Stand-in for the package server that IotPackagesApiClient talks to: hosts 001's user controllers
// with a plain sign-in (SignIn.cs) and serves the category, package and binary routes
// (PackageControllers.cs) from memory.
using IotPackagesServer;
using Selvaria.Idm.Shared;
using Selvaria.Idm.Shared.Controllers;
using Selvaria.Idm.Shared.Models;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

builder.Services.AddControllers().AddApplicationPart(typeof(UserController).Assembly);
builder.Services.AddSingleton(configuration.GetSection("SignIn").Get<SignInOptions>() ?? new SignInOptions());
builder.Services.AddSingleton<IIdmOptions>(configuration.GetSection("Idm").Get<IdmOptions>() ?? new IdmOptions());
builder.Services.AddSingleton(configuration.GetSection("AccountCreate").Get<AccountCreateOptions>() ?? new AccountCreateOptions());
builder.Services.AddSingleton<SignInService>();
builder.Services.AddSingleton<IAgAuthenticationService>(s => s.GetRequiredService<SignInService>());
builder.Services.AddSingleton<IIdmClient, AccountRequests>();
builder.Services.AddSingleton(s => new PackageStore(Path.GetFullPath(configuration["Storage:Folder"] ?? "Data/Binaries", builder.Environment.ContentRootPath)));
builder.Services.AddAuthentication(BearerTokenHandler.SchemeName)
    .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, BearerTokenHandler>(BearerTokenHandler.SchemeName, null);
builder.Services.AddAuthorization();

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program;
