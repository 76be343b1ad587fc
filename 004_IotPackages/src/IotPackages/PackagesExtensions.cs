/*
 * Registers the package-management services and binds the "Authorization" and "PackageManager"
 * configuration sections. Each section is available both as IOptions and as a plain singleton of
 * the config class. It also sets up a typed HTTP client for IotPackagesApiClient, whose base
 * address comes from the authorization server setting.
 */
using IotPackage.Models.Authorization;
using IotPackage.Models.Config;
using IotPackage.Services;
using IotPackages.Dialogs;
using IotPackages.Interfaces;
using IotPackages.Models;
using IotPackages.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace IotPackages
{
    public static class PackagesExtensions
    {
        public static IServiceCollection RegisterPackagesServices(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddTransient<IPackagesManager, PackagesManager>();
            services.AddTransient<IUiUploadProgress, UiUploadProgress>();
            // LocalPackageManager is one shared instance, while a new LocalPackagesWindow is built
            // on each resolution.
            services.AddSingleton<LocalPackageManager>();
            services.AddTransient<LocalPackagesWindow>();

            services.Configure<AuthorizationConfig>(configuration.GetSection("Authorization"));
            // Unwraps the bound options once so consumers can inject AuthorizationConfig directly;
            // the HTTP client callback below resolves it this way.
            services.AddSingleton<AuthorizationConfig>(sp => sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AuthorizationConfig>>().Value);
            services.Configure<PackageManagerConfig>(configuration.GetSection("PackageManager"));
            services.AddSingleton<PackageManagerConfig>(sp => sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<PackageManagerConfig>>().Value);

            services.AddHttpClient<IotPackagesApiClient>((sp, client) =>
            {
                // initialize base address from configured authorization server if provided
                var authCfg = sp.GetService<AuthorizationConfig?>();
                if (authCfg != null && !string.IsNullOrEmpty(authCfg.Server))
                {
                    // A malformed Server string makes the Uri constructor throw; the catch falls
                    // back to the fixed default address instead of failing client creation.
                    try { client.BaseAddress = new Uri(authCfg.Server); }
                    catch { client.BaseAddress = new Uri("http://localhost:5139"); }
                }
                else
                {
                    client.BaseAddress = new Uri("http://localhost:5139");
                }
            });

            // user info shared as a singleton
            services.AddSingleton<UserInfo>();

            return services;
        }
    }
}
