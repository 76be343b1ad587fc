using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IotControlDradato2025.Services;
using Iot.Common;
using Iot.Common.Interface;
using Iot.Common.Models.Arguments;
using Iot.Common.Services;
using IotControlDradato2025.Models;
using IotControlDradato2025.UiDialogs;
using IotControlDradato2025.UiModels;
using IotControlDradato2025.UiModels.Messages;
using IotPackages.Dialogs;
using MahApps.Metro.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UiMessageType = IotControlDradato2025.UiModels.Messages.UiMessageType;

namespace IotControlDradato2025;


public partial class MainWindow : MetroWindow
{
	public SafeCollection<DeviceUiModel> Devices { get; set; } = new SafeCollection<DeviceUiModel>();
	public UiModels.Logging.UiLogManager LogManager => ((App)Application.Current).ServiceProvider.GetRequiredService<UiModels.Logging.UiLogManager>();

	private readonly ILoggerProvider logProvider;               //the one and only log provider
	private readonly IServiceProvider services;                 //the one and only service provider
	private readonly IIotConnectionManager devicesManager;           //the one and only connection manager
	private readonly IotControlSettings settings;                   //the one and only settings
	private readonly UsbMonitor usbMonitor;
	private readonly UiToastMessages toaster;
	private readonly ILogger log;                               //the one and only logger  
	private bool serverRunning = false;
	private ITcpServer? tcpServer = null;                       //the one and only TCP server

	/// <summary>
	/// Null when there are no tabs or none is selected; also null if the selected item is not a
	/// DeviceUiModel.
	/// </summary>
	public DeviceUiModel? Device
	{
		get { if (Tabs.Items.Count == 0 || Tabs.SelectedIndex == -1) return null; else return Tabs.SelectedItem as DeviceUiModel; }
	}

	public bool ServerRunning
	{
		get => serverRunning;
		set
		{
			// The setter has side effects: true starts a new server from the container on the
			// configured port, false disposes it. Setting true twice starts a second server
			// without disposing the first.
			serverRunning = value;
			if (ServerRunning)
			{
				tcpServer = services.GetRequiredService<ITcpServer>();
				tcpServer.StartServer(settings.TcpServerPort);
				toaster.Add(UiMessageType.Information, "TCP Server", $"TCP Server started on port {settings.TcpServerPort}");
			}
			else
			{
				tcpServer?.Dispose();
				tcpServer = null;
				toaster.Add(UiMessageType.Information, "TCP Server", $"TCP Server had been stopped. No new connections will be accepted!");

			}
		}
	}

	public MainWindow(ILoggerProvider logProvider, IServiceProvider services, IIotConnectionManager devicesManager, IotControlSettings settings, UsbMonitor usbMonitor, UiToastMessages toaster)
	{
		InitializeComponent();
		DataContext = this;
		this.logProvider = logProvider;                             //save the log provider
		this.services = services;                                   //save the service provider
		this.devicesManager = devicesManager;                       //save the connection manager
		this.settings = settings;
		this.usbMonitor = usbMonitor;
		this.toaster = toaster;
		log = logProvider.CreateLogger("Ag.Main");                  //create the logger

		devicesManager.OnDevice += NewDeviceFound;           //register for new devices from the manager
		deviceToolbar.DataContext = null;                           //set the toolbar data context to null - no device attached      
		// Restores the position saved in OnClosing; values are taken as stored, with no check that
		// they fall on a visible screen.
		Left = settings.MainWindowPos.Left;                       //set the main window position
		Top = settings.MainWindowPos.Top;
		Width = settings.MainWindowPos.Width;
		Height = settings.MainWindowPos.Height;
	}


	protected override void OnClosing(CancelEventArgs e)
	{
		// Window coordinates are truncated to int before saving.
		settings.MainWindowPos.Set((int)Left, (int)Top, (int)Width, (int)Height);   //save the main window position
		settings.Save();                                        //save the settings
		usbMonitor.Dispose();
		base.OnClosing(e);
	}


	/// <summary>
	/// Raised by the connection manager, possibly off the UI thread, hence the Dispatcher calls.
	/// </summary>
	private void NewDeviceFound(object? sender, IotDevice e)
	{
		if (e.Client != null)
			e.Client.OnConnection += (object? d, IotConnectionArg arg) =>
			{
				// On disconnect the tab is removed and its model disposed; the lookup is by device
				// reference, so a device already removed is ignored.
				if (!arg.Connected)
				{
					Dispatcher.Invoke(() =>
					{
						var found = Devices.FirstOrDefault(r => r.Device == e);
						if (found != null)
						{
							Devices.Remove(found);
							toaster.Add(UiMessageType.Warning, "Device Removed", $"Device {found.Device.Id} {found.Device.Client?.Description} removed");
							found.Dispose();
						}
					});
				}
			};

		//now add the device to the tabs
		Dispatcher.Invoke(() =>
		{
			DeviceUiModel du = new(e, settings);
			Devices.Add(du);
			// Selects the newly added tab, which also updates the device toolbar through
			// TabSelectionChanged.
			Tabs.SelectedIndex = Devices.Count - 1;
			e.OnDataInitialized += DeviceDataInitialized;
		});
	}

	void DeviceDataInitialized(IotDevice device)
	{
		// Unsubscribes first so the "New Device" toast is shown only once per device.
		device.OnDataInitialized -= DeviceDataInitialized;
		// The toast auto-dismisses after 20 and calls back when the user dismisses it; the device
		// is kept in CustomData to find its tab.
		var toast = toaster.Add(UiMessageType.Information, "New Device", $"New device {device.Id} {device.Client?.Description} connected", null, 20, DeviceAttachedUserCallBack);
		toast.CustomData = device;
	}


	//when user clicks on dismiss device attached message, activate the window
	private bool DeviceAttachedUserCallBack(UiMessage message)
	{
		object item = message.CustomData;
		if (item is IotDevice device)
		{
			DeviceUiModel? du = Devices.FirstOrDefault(r => r.Device == device);
			if (du != null)
			{
				Tabs.SelectedIndex = Devices.IndexOf(du);
				Activate();
			}
		}
		// Returning true with auto-dismiss aborted; the device tab is selected only if it still
		// exists.
		message.AbortAutoDismiss();
		return true;
	}

	//on button click, open the serial connect dialog
	private void ButtonComClick(object sender, RoutedEventArgs e)
	{
		DialogSerialConnect conn = services.GetRequiredService<DialogSerialConnect>();
		conn.Owner = this;
		var ret = conn.ShowDialog();
	}


	//on button click, open the TCP connect dialog
	private void ButtonTcpClick(object sender, RoutedEventArgs e)
	{
		DialogTcpConnect dlg = services.GetRequiredService<DialogTcpConnect>();
		dlg.Owner = this;
		var ret = dlg.ShowDialog();
	}


	//open the settings dialog
	private void ConfigClicked(object sender, RoutedEventArgs e)
	{
		//fetch the DialogConfig dialog from the service provider and show it as a modal dialog
		DialogConfig dlg = services.GetRequiredService<DialogConfig>();
		dlg.Owner = this;
		var ret = dlg.ShowDialog();
	}

	private void TabSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		//set the toolbar data context
		deviceToolbar.DataContext = Device;
	}

	private void EditStatus(object sender, RoutedEventArgs e)
	{
		var ui = Device;
		if (ui == null) return;
		DialogEditDeviceId dlg = new();
		dlg.Owner = this;
		dlg.Data = ui.StatusDef;
		var ret = dlg.ShowDialog();
		// ShowDialog returns null or false on cancel; only an explicit true applies the edit.
		if (ret != null && ret == true)
		{
			// Stored in the shared converter so every device with this status code shows the new
			// name; then this tab is refreshed.
			DeviceIdConverter.Instance.AddStatus(dlg.Data);
			ui.UpdateStatusUi();
		}
	}

	private void EditDeviceType(object sender, RoutedEventArgs e)
	{
		var ui = Device;
		if (ui == null) return;
		DialogEditDeviceId dlg = new();
		dlg.Owner = this;
		dlg.Data = ui.DeviceTypeDef;
		var ret = dlg.ShowDialog();
		if (ret != null && ret == true)
		{
			// Stored in the shared converter, affecting all devices of this type, then this tab is
			// refreshed.
			DeviceIdConverter.Instance.AddDeviceType(dlg.Data);
			ui.UpdateDeviceTypeUi();
		}
	}


	private void DisconnectDevice(object sender, RoutedEventArgs e)
	{
		var ui = Device;
		if (ui != null)
			ui.Device?.Client?.Disconnect();
	}

	private void LocalPackagesButtonClicked(object sender, RoutedEventArgs e)
	{
		//fetch the LocalPackagesWindow from the service provider and show it as a modeless window
		LocalPackagesWindow w = services.GetRequiredService<LocalPackagesWindow>();
		w.Owner = this;
		w.Show();
	}
}
