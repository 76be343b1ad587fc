/*
 * Wraps a shared HttpClient for a package server's REST API. It logs in, keeps a bearer token on
 * the client's default headers, and exposes category and firmware package operations. Login posts
 * credentials through Post<T>, fills the injected UserInfo on the WPF dispatcher thread and sets
 * the Authorization header. Each API method first awaits EnsureAuthonticate, which uses the same
 * semaphore as Login and re-applies the stored token, and then makes one HTTP call. API methods
 * log failures and return an empty list, null or false instead of throwing. Post<T> throws
 * AgException on a non-success status, and Login catches that into InitError.
 */
using Selvaria.Idm.Shared.Exceptions;
using Selvaria.Idm.Shared.Models;
using IotPackage.Models.Authorization;
using IotPackage.Models.Config;
using IotPackagesCommon.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace IotPackages.Services
{
    public class IotPackagesApiClient
    {
        private readonly ILogger<IotPackagesApiClient> logger;
        private readonly HttpClient http;
        private readonly AuthorizationConfig authConfig;
        /// <summary>
        /// Changed in place by Login and exposed through CurrentUser; EnsureAuthonticate reads its
        /// Token and IsUser.
        /// </summary>
        private UserInfo userInfo;
        /// <summary>
        /// Single-permit lock shared by Login and EnsureAuthonticate, so a login that resets and
        /// refills userInfo never overlaps a header refresh.
        /// </summary>
        private readonly SemaphoreSlim authorizationLock = new(1, 1);

        public IotPackagesApiClient(ILogger<IotPackagesApiClient> logger, HttpClient httpClient, AuthorizationConfig authConfig, UserInfo userInfo)
        {
            this.logger = logger;
            // Only httpClient is null-checked; the other arguments are stored as given.
            this.http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            this.authConfig = authConfig;
            this.userInfo = userInfo;
        }

        /// <summary>
        /// Set only by Login when the login request throws, to the exception message after a fixed
        /// prefix; nothing in this class resets it.
        /// </summary>
        public string? InitError { get; private set; }
        public UserInfo CurrentUser => userInfo;


        /// <summary>
        /// Returns true only if UserInfo.IsUser holds after the attempt. If the request throws,
        /// Reset is never reached, so the previous user data stays in place and false is returned.
        /// </summary>
        public async Task<bool> Login(string username, string password)
        {
            await authorizationLock.WaitAsync();
            try
            {
                var req = new { UserName = username, Password = password };

                // The login call has its own 10-second limit, because Login takes no caller token.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10.0));
                try
                {
                    var token = await Post<TokensModel>("api/user/login", req, cts.Token);
                    // This runs only after Post returned a 2xx response. If the body was JSON
                    // null, the user stays reset and IsUser decides the result.
                    userInfo.Reset();
                    if (token != null)
                    {
                        // Invoke blocks until the UI thread has written the fields, so the header
                        // line below reads the new token.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            this.userInfo.UserName = token.User.UserName;
                            this.userInfo.ValidUntil = token.ExpireToken;
                            this.userInfo.Token = token.Token.ToString();
                            // The role match ignores case, so "Admin" or "ADMIN" gives Admin; any
                            // other role list, including an empty one, gives User.
                            if (token.User.Roles.Any(r => r.Equals("admin", StringComparison.InvariantCultureIgnoreCase)))
                            {
                                this.userInfo.AccountType = UserAccountType.Admin;
                            }
                            else
                            {
                                this.userInfo.AccountType = UserAccountType.User;
                            }


                        });

                        http.DefaultRequestHeaders.Authorization = new("Bearer", userInfo.Token);
                    }
                }
                catch (Exception ex)
                {
                    this.InitError = "Initialization error: " + ex.Message;
                    return false;
                }



                return userInfo.IsUser;
            }
            finally
            {
                authorizationLock.Release();
            }
        }



        /// <summary>
        /// Called by every API method before its request. It does not contact the server or look at
        /// ValidUntil; it only syncs the header with the stored token and reports IsUser.
        /// </summary>
        public async Task<bool> EnsureAuthonticate()
        {
            await authorizationLock.WaitAsync();
            try
            {


                // With no token the header keeps whatever value it already had. A token already in
                // the header is not set again, so requests running meanwhile read an unchanged header.
                if (!string.IsNullOrEmpty(userInfo.Token) && http.DefaultRequestHeaders.Authorization?.Parameter != userInfo.Token)
                {
                    http.DefaultRequestHeaders.Authorization = new("Bearer", userInfo.Token);
                }



                return userInfo.IsUser;
            }
            finally
            {
                authorizationLock.Release();
            }
        }

        /// <summary>
        /// Get all categories with tree structure
        /// </summary>
        public async Task<List<ApiCategory>> GetCategoriesTreeAsync(CancellationToken ct = default)
        {
            if (await EnsureAuthonticate())
            {
                try
                {
                    // The result is exactly what the endpoint returns.
                    var resp = await http.GetFromJsonAsync<List<ApiCategory>>("api/categories/tree", ct);
                    if (resp != null)
                    {
                        // Only the top level is sorted by Name here; each category then sorts its
                        // own children through OrderChildren.
                        resp = resp.OrderBy(r => r.Name).ToList();
                        foreach (var cat in resp)
                        {
                            cat.OrderChildren();
                        }
                    }

                    // A JSON null body gives an empty list rather than null.
                    return resp ?? new();
                }
                catch (Exception ex)
                {
                    // Failures, including cancellation, are logged and end in an empty list, the
                    // same result as a server with no categories.
                    logger.LogError(ex, "Exception requesting categories tree");
                }

            }
            return new();
        }


        /// <summary>
        /// Return the packages (aka previous uploaded firmwares) for the specified category
        /// </summary>
        public async Task<List<ApiPackage>> GetPackagesAsync(long categoryId, CancellationToken ct = default)
        {
            if (await EnsureAuthonticate())
            {
                try
                {
                    var resp = await http.GetFromJsonAsync<List<ApiPackage>>($"api/categories/{categoryId}/packages", ct);
                    // Sorted by Name; a JSON null body gives an empty list.
                    return resp?.OrderBy(r=>r.Name)?.ToList() ?? new();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Exception retreiving packages");

                }

            }
            return new();
        }



        /// <summary>
        /// Get the firmware archive for the given version id
        /// </summary>
        public async Task<Stream?> DownloadPackageAsync(long versionId, CancellationToken ct = default)
        {
            // Returns null when not authenticated, on a non-success status, or on any exception.
            if (!await EnsureAuthonticate()) return null;


            try
            {

                var request = new HttpRequestMessage(HttpMethod.Get, $"api/binaries?id={versionId}");
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is not
                // buffered; the returned stream reads from the open response, and the caller
                // should dispose it.
                var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                // The response is disposed only here, where no stream is handed out.
                if (!response.IsSuccessStatusCode) { response.Dispose(); return null; }

                return await response.Content.ReadAsStreamAsync(ct);

            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception receiving package");
            }


            return null;
        }



        /// <summary>
        /// Upload a new firmware package to the server
        /// </summary>
        public async Task<bool> UploadPackageAsync(ApiUploadInfo info, Stream fileStream, string fileName, CancellationToken ct = default)
        {
            if (!await EnsureAuthonticate())
            {
                return false;
            }
            // Returns false when not authenticated, on a non-success status, or on any exception.
            try
            {
                // The multipart container is not disposed here, since that would dispose fileStream,
                // which stays owned by the caller; the other parts hold only strings.
                var content = new MultipartFormDataContent();

                // A null Title or Version makes StringContent throw, and the catch below turns
                // that into false.
                content.Add(new StringContent(info.Title), "Title");
                content.Add(new StringContent(info.Version), "Version");

                // A null or empty description is left out of the form entirely rather than sent
                // empty.
                if (!string.IsNullOrEmpty(info.Description))
                    content.Add(new StringContent(info.Description), "Description");

                // CategoryId and PackageType are sent as their ToString text.
                content.Add(new StringContent(info.CategoryId.ToString()), "CategoryId");
                content.Add(new StringContent(info.PackageType.ToString()), "PackageType");

                // The file part streams from the caller's stream under the form field "file" with
                // the given file name.
                var fileContent = new StreamContent(fileStream);
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                content.Add(fileContent, "file", fileName);

                var response = await http.PostAsync("api/binaries/add", content, ct);

                if (!response.IsSuccessStatusCode)
                {
                    // The server's error body is read and logged together with the status before
                    // returning false.
                    var errorContent = await response.Content.ReadAsStringAsync(ct);
                    logger.LogError("Upload failed with status {StatusCode}: {Error}", response.StatusCode, errorContent);
                    return false;
                }

                logger.LogInformation("Package uploaded successfully");
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception uploading package");
                return false;
            }
        }

        /// <summary>
        /// Change the type of a package
        /// </summary>
        public async Task<bool> ChangePackageTypeAsync(ApiChangePackageType request, CancellationToken ct = default)
        {
            if (await EnsureAuthonticate())
            {
                try
                {
                    // PutAsJsonAsync serializes with the library's web defaults, so jsonOptions
                    // and its enum converter are not used for this body.
                    var response = await http.PutAsJsonAsync("api/categories/package/type", request, ct);
                    return response.IsSuccessStatusCode;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Exception changing package type");
                }
            }
            return false;

        }
        /// <summary>
        /// Delete package version
        /// </summary>
        public async Task<bool> DeletePackageVersionAsync(long versionId, CancellationToken ct = default)
        {
            if (await EnsureAuthonticate())
            {

                try
                {
                    // Only a 2xx status counts as success; any other status returns false without
                    // a log entry.
                    var response = await http.DeleteAsync($"api/binaries?id={versionId}", ct);
                    return response.IsSuccessStatusCode;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Exception deleting package");
                }
            }
            return false;
        }


        /// <summary>
        /// Create a new category
        /// </summary>
        public async Task<ApiCategory?> AddCategoryAsync(ApiCreateCategory request, CancellationToken ct = default)
        {
            if (!await EnsureAuthonticate())
            {
                return null;
            }

            try
            {
                // A 400 from the server reaches the catch as AgException carrying the server's
                // code and text, is logged, and the method returns null.
                return await Post<ApiCategory>("api/categories", request, ct);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception adding category");
            }

            return null;
        }

        public async Task<bool> MovePackageAsync(long packageId, long targetCategoryId, CancellationToken ct = default)
        {
            if (await EnsureAuthonticate())
            {
                try
                {
                    // The PUT has no body; both ids travel in the route and the query string.
                    var response = await http.PutAsync($"api/categories/package/{packageId}/move?targetCategoryId={targetCategoryId}", null, ct);
                    return response.IsSuccessStatusCode;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Exception moving package");
                }
            }
            return false;
        }


        public async Task<bool> MoveSubCategoryAsync(long categoryId, long targetCategoryId, CancellationToken ct = default)
        {
            if (!await EnsureAuthonticate())
            {
                return false;
            }
            try
            {
                // Same pattern as MovePackageAsync, with the category id in the route instead of a
                // package id.
                var response = await http.PutAsync($"api/categories/{categoryId}/move?targetCategoryId={targetCategoryId}", null, ct);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception moving sub category");
            }
            return false;
        }

        public async Task<bool> UpdateCategorySecurityAsync(long id, ApiSecurity security, CancellationToken ct = default)
        {
            if (await EnsureAuthonticate())
            {
                try
                {
                    // The security settings are posted as JSON with the library's web defaults.
                    var response = await http.PostAsJsonAsync($"api/categories/{id}/security", security, ct);
                    return response.IsSuccessStatusCode;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Exception moving package");
                }
            }
            return false;

        }
        public async Task<bool> DeleteCategoryAsync(long categoryId, CancellationToken ct = default)
        {
            if (!await EnsureAuthonticate())
            {
                return false;
            }

            try
            {
                var response = await http.DeleteAsync($"api/categories/{categoryId}", ct);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception deleting category");
            }
            return false;
        }



        /// <summary>
        /// Used only by Post&lt;T&gt;, for both the request and the response. It writes camelCase
        /// names, reads names in any case, handles enums as strings both ways, and accepts trailing
        /// commas when reading.
        /// </summary>
        static JsonSerializerOptions jsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
        };



        /// <summary>
        /// Sends data as a UTF-8 JSON POST and returns the deserialized body on 2xx. Otherwise it
        /// throws AgException: a 400 body is parsed as ApiResult for its code, title and
        /// description; 403 gives code 43 with the raw body; any other status gives code 42 with
        /// the raw body.
        /// </summary>
        async Task<T> Post<T>(string uri, object data, CancellationToken ct)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new StringContent(JsonSerializer.Serialize(data, jsonOptions), Encoding.UTF8, "application/json")
            };






            var response = await http.SendAsync(request, ct);
            // The body is read before the status check, so both the success payload and the error
            // text are available.
            string r = await response.Content.ReadAsStringAsync(ct);
            logger.LogTrace("Response for {Url} from IDM server: {StatusCode}", uri, response.StatusCode);

            if(response.IsSuccessStatusCode)
            {
                var res = JsonSerializer.Deserialize<T>(r, jsonOptions);
                // A body of "null" still returns default(T) despite the operator; Login checks for
                // that case.
                return res!;
            }

            switch (response.StatusCode)
            {
                case HttpStatusCode.BadRequest:
                    {
                        // A 400 body that is not valid JSON makes Deserialize throw JsonException
                        // here instead of AgException.
                        var res = JsonSerializer.Deserialize<ApiResult>(r, jsonOptions)!;
                        throw new AgException(res.Code, res.Title, res.Description);
                    }
                case HttpStatusCode.Forbidden:
                    throw new AgException(43, "Forbidden", r);

                default:
                    throw new AgException(42, "Unexpected Error", r);
            }
        }

    }
}
