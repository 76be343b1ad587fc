using System.Globalization;
using System.IO;
using System.Windows;
using Selvaria.Logging;
using Selvaria.Logging.Services;
using IotControlDradato2025.Services;
using Iot.Common;
using Iot.Common.Interface;
using IotControlDradato2025.Models;
using IotControlDradato2025.UiDialogs;
using IotControlDradato2025.UiModels;
using IotControlDradato2025.UiModels.Messages;
using IotPackages;
using IotPackages.Dialogs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace IotControlDradato2025;
/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
	public IServiceProvider ServiceProvider { get; private set; }      //the one and only service provider
	public IConfiguration Configuration { get; private set; }          //the one and only configuration

	public App()
	{
		// Invariant culture for every new thread keeps number and date parsing and formatting
		// independent of the user's regional settings.
		CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
		CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;


		// Configure and build the configuration
		var builder = new ConfigurationBuilder()
			.SetBasePath(Directory.GetCurrentDirectory())
			.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
		Configuration = builder.Build();

		// Register services
		var services = new ServiceCollection();

		// Configure services
		services.AddSingleton<IConfiguration>(Configuration); //register the configuration
		// The logger is registered here and again inside ConfigureServices with the same
		// configuration.
		services.RegisterAgLogger(Configuration)               //register the logger
			.RegisterIot();                                     //register the IOT library

		// Must run before BuildServiceProvider; registrations added after the provider is built
		// are not seen.
		ConfigureServices(services, Configuration);

		// Build the service provider
		ServiceProvider = services.BuildServiceProvider();

		// Initialize components here
		InitializeComponent();
	}

	protected override void OnStartup(StartupEventArgs e)
	{
		// Start the logger writer service
		var logService = ServiceProvider.GetRequiredService<LoggerWriterService>();
		// Blocks until the log writer is running so that anything logged while the main window is
		// built is written.
		logService.StartAsync(CancellationToken.None).Wait();

		// Show the main window
		var mainWindow = ServiceProvider.GetRequiredService<MainWindow>();
		// MainWindow is a singleton, so this is the same instance for the whole app lifetime.
		mainWindow.Show();
	}

	private void ConfigureServices(ServiceCollection services, IConfiguration configuration)
	{
		// Add your services and configurations here
		services.RegisterAgLogger(Configuration);
		services.RegisterPackagesServices(Configuration);

		services.AddSingleton<MainWindow>();
		services.AddTransient<SerialConnections>();
		services.AddTransient<DialogSerialConnect>();
		services.AddTransient<TcpConnection>();
		services.AddTransient<DialogTcpConnect>();
		services.AddTransient<DialogConfig>();
		services.AddTransient<DialogToastMessage>();
		services.AddSingleton<UiToastMessages>();
		services.AddTransient<DialogExpandedMessage>();
		// Settings are loaded once, lazily, on first request, and shared; MainWindow saves them
		// back on close.
		services.AddSingleton(s => IotControlSettings.Load());
		services.AddSingleton<UsbMonitor>();
		services.AddSingleton<UiModels.Logging.UiLogManager>();
	}

	protected override void OnExit(ExitEventArgs e)
	{
		// Ensure the LoggerWriterService is stopped gracefully
		var logService = ServiceProvider?.GetService<LoggerWriterService>();
		// Devices are disconnected before the log writer stops, so their disconnect entries are
		// flushed.
		ServiceProvider?.GetService<IIotConnectionManager>()?.DisconnectAll();
		logService?.StopAsync(CancellationToken.None).Wait();
		base.OnExit(e);
	}
}
