/*
 * Exercises the user and category HTTP API against one shared ServerFixture, covering login,
 * logout, token lookup and refresh, password and info changes, account creation with confirmation,
 * and role filtering of the category tree. The tests rely on the seeded "admin" and "user"
 * accounts. Accounts one test creates remain on the server, so the helpers build unique names from
 * a Guid. Confirmation keys are scraped from the server log by ConfirmationLink, which
 * NewConfirmedAccount and the account tests use.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using IotPackagesCommon.Models;
using Selvaria.Idm.Shared.Models;

namespace IotControl.Tests;

public class UserControllerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task LoginGivesTokensAndRefusesAnEmptyUserName()
    {
        var tokens = await server.Login("admin", "admin");
        Assert.NotEqual(Guid.Empty, tokens.Token);
        // The seeded admin account carries only the "admin" role.
        Assert.Equal(["admin"], tokens.User.Roles);

        // An empty user name fails with 400, and the body carries the IdmError code.
        var response = await server.CreateClient().PostAsJsonAsync("api/user/login", new ApiRequestLogin { UserName = "", Password = "x" });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal((int)IdmError.NoUsernameProvided, (await response.Content.ReadFromJsonAsync<ApiResult>())!.Code);
    }

    [Fact]
    public async Task LogoutRevokesTheToken()
    {
        var tokens = await server.Login("user", "user");
        var client = server.Client(tokens.Token);

        // The same token goes in the header and in the body. Afterwards the header token no longer
        // authorizes, so info returns 401.
        var response = await client.PostAsJsonAsync("api/user/logout", new ApiTokenReference { Token = tokens.Token });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/user/info")).StatusCode);
    }

    [Fact]
    public async Task InfoDescribesTheCaller()
    {
        var tokens = await server.Login("admin", "admin");

        var user = await server.Client(tokens.Token).GetFromJsonAsync<UserModel>("api/user/info");

        Assert.Equal("admin", user!.UserName);
        Assert.Equal("Administrator", user.FullName);
        Assert.Equal(1, user.Id);
        Assert.Equal(["admin"], user.Roles);
    }

    [Fact]
    public async Task TokenGivesTheModelAndForbidsAnUnknownToken()
    {
        var tokens = await server.Login("user", "user");
        var client = server.Client(tokens.Token);

        var model = await (await client.PostAsJsonAsync("api/user/token", new ApiTokenReference { Token = tokens.Token })).Content.ReadFromJsonAsync<TokensModel>();
        // The caller is authenticated here, so an unknown token in the body gives 403 rather than
        // 401.
        var unknown = await client.PostAsJsonAsync("api/user/token", new ApiTokenReference { Token = Guid.NewGuid() });

        Assert.Equal(tokens.RefreshToken, model!.RefreshToken);
        Assert.Equal(HttpStatusCode.Forbidden, unknown.StatusCode);
    }

    [Fact]
    public async Task RefreshReplacesTheToken()
    {
        var tokens = await server.Login("user", "user");

        // Refresh is called without a Bearer header and is authorized only by the token and
        // refresh-token pair.
        var response = await server.CreateClient().PostAsJsonAsync("api/user/token/refresh", new ApiRequestRefreshToken { Token = tokens.Token, RefreshToken = tokens.RefreshToken });
        var renewed = await response.Content.ReadFromJsonAsync<TokensModel>();

        Assert.Equal(HttpStatusCode.OK, (await server.Client(renewed!.Token).GetAsync("api/user/info")).StatusCode);
        // The old token is revoked once it has been refreshed.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client(tokens.Token).GetAsync("api/user/info")).StatusCode);
        // Reusing the same pair is refused with 400, so a refresh pair works only once.
        var reused = await server.CreateClient().PostAsJsonAsync("api/user/token/refresh", new ApiRequestRefreshToken { Token = tokens.Token, RefreshToken = tokens.RefreshToken });
        Assert.Equal(HttpStatusCode.BadRequest, reused.StatusCode);
    }

    [Fact]
    public async Task PasswordChangeTakesTheOldPasswordAndLetsTheNewOneIn()
    {
        var (user, password) = await NewConfirmedAccount();
        var token = (await server.Login(user, password)).Token;
        var client = server.Client(token);

        // Only the error code is asserted for the wrong old password, not the status.
        var wrong = await client.PostAsJsonAsync("api/user/password", new ApiRequestPasswordChange { Token = token, OldPassword = "wrong", NewPassword = "x" });
        var changed = await client.PostAsJsonAsync("api/user/password", new ApiRequestPasswordChange { Token = token, OldPassword = password, NewPassword = "new secret" });

        Assert.Equal((int)IdmError.InvalidUserNameOrPassword, (await wrong.Content.ReadFromJsonAsync<ApiResult>())!.Code);
        Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
        // Login throws if the new password is refused, so the assertion mainly checks that it
        // returns the same account.
        Assert.Equal(user, (await server.Login(user, "new secret")).User.UserName);
    }

    [Fact]
    public async Task ChangeInfoUpdatesTheFullName()
    {
        var (user, password) = await NewConfirmedAccount();
        var tokens = await server.Login(user, password);
        var client = server.Client(tokens.Token);

        var response = await client.PostAsJsonAsync("api/user/info", new ApiRequestChangeUserInfo { Token = tokens.Token, FullName = "Renamed", Email = "r@example.org" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("Renamed", (await client.GetFromJsonAsync<UserModel>("api/user/info"))!.FullName);
    }

    [Fact]
    public async Task NewAccountSignsInOnlyAfterConfirmation()
    {
        var user = "new-" + Guid.NewGuid().ToString("N");
        // The requested "admin" role is ignored, and the new account gets only "user".
        var created = await server.CreateClient().PostAsJsonAsync("api/user/new", new ApiNewAccountRequest { Username = user, Password = "pw", FullName = "New", Email = "n@example.org", Roles = ["admin"] });
        Assert.Equal(["user"], (await created.Content.ReadFromJsonAsync<UserModel>())!.Roles);
        // Before confirmation, the account cannot log in and gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.CreateClient().PostAsJsonAsync("api/user/login", new ApiRequestLogin { UserName = user, Password = "pw" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await server.CreateClient().GetAsync($"api/user/confirm?user={user}&key=wrong")).StatusCode);

        var confirm = await server.CreateClient().GetAsync(ConfirmationLink(user));

        // The confirmation ends in a redirect. The test client follows it, so RequestMessage holds
        // the final login URI.
        Assert.Equal("/api/user/login", confirm.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Equal(["user"], (await server.Login(user, "pw")).User.Roles);
    }

    [Fact]
    public async Task ResendConfirmationSendsTheKeyAgainForAPendingAccount()
    {
        var user = "pending-" + Guid.NewGuid().ToString("N");
        await server.CreateClient().PostAsJsonAsync("api/user/new", new ApiNewAccountRequest { Username = user, Password = "pw", FullName = "P", Email = "p@example.org" });

        var resent = await server.CreateClient().GetAsync($"api/user/request/confirm/{user}");
        // A user name with no pending account gives 400.
        var unknown = await server.CreateClient().GetAsync("api/user/request/confirm/nobody");

        Assert.Equal(HttpStatusCode.OK, resent.StatusCode);
        // Two log lines are expected: one from creation and one from the resend. The unique user
        // name keeps other tests' lines in the shared log from counting.
        Assert.Equal(2, server.Log.Count(l => l.Contains($"user={user}&key=")));
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
    }

    [Fact]
    public async Task UserSystemInfoTellsWhetherAccountsCanBeCreated()
    {
        var info = await server.CreateClient().GetFromJsonAsync<Dictionary<string, object>>("api/usersystem/info");

        // The values deserialize as JSON elements, so a boolean true prints as "True".
        Assert.Equal("True", info!["canCreateAccount"].ToString());
        Assert.Equal("IotPackages", info["appName"].ToString());
    }

    [Fact]
    public async Task TreeLeavesOutACategorySecuredToAnotherRole()
    {
        var admin = server.Client((await server.Login("admin", "admin")).Token);
        // The admin creates a root with two children, one of them restricted to the "admin" role.
        var root = await (await admin.PostAsJsonAsync("api/categories", new ApiCreateCategory { Name = "Tree root" })).Content.ReadFromJsonAsync<ApiCategory>();
        await admin.PostAsJsonAsync("api/categories", new ApiCreateCategory { Name = "Open", ParentCategoryId = root!.Id });
        await admin.PostAsJsonAsync("api/categories", new ApiCreateCategory { Name = "Admins only", ParentCategoryId = root.Id, Roles = ["admin"] });

        var tree = await server.Client((await server.Login("user", "user")).Token).GetFromJsonAsync<List<ApiCategory>>("api/categories/tree");

        // The "user" account sees only the unrestricted child under the root.
        Assert.Equal(["Open"], tree!.Single(c => c.Name == "Tree root").Children.Select(c => c.Name));
    }

    /// <summary>
    /// Creates and confirms a fresh account, so password and info changes leave the seeded accounts
    /// untouched for other tests.
    /// </summary>
    private async Task<(string User, string Password)> NewConfirmedAccount()
    {
        var user = "acc-" + Guid.NewGuid().ToString("N");
        await server.CreateClient().PostAsJsonAsync("api/user/new", new ApiNewAccountRequest { Username = user, Password = "secret", FullName = "A", Email = "a@example.org" });
        await server.CreateClient().GetAsync(ConfirmationLink(user));
        return (user, "secret");
    }

    /// <summary>
    /// Takes the newest matching log line, so a resent key wins. For example, a line holding
    /// "confirm?user=acc-1f2e&amp;key=ab12 sent" yields
    /// "api/user/confirm?user=acc-1f2e&amp;key=ab12", because \w+ stops at the space.
    /// </summary>
    private string ConfirmationLink(string user)
        => "api/user/confirm?" + Regex.Match(server.Log.Last(l => l.Contains($"user={user}&key=")), @"user=\S+&key=\w+").Value;
}
