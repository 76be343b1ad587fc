/*
 * Defines a routed event with its arguments, and the list-item control that raises it. Each menu
 * choice becomes a PackageActionRequired event that carries the item's package, the action and an
 * optional parameter, and bubbles up to whichever element handles it. The menu items are enabled
 * by account type, and the change-type submenu is built from the PackageType values.
 */
using IotPackage.Models;
using IotPackage.Models.Authorization;
using IotPackage.Models.LocalPackages;
using IotPackagesCommon.Models;
using System;
using System.Windows;
using System.Windows.Controls;

namespace IotPackage.Controls
{
    /// <summary>
    /// Signature that handlers of PackageActionRequired must have; InvokeEventHandler calls it with
    /// the unpacked arguments.
    /// </summary>
    public delegate void PackageActionHandler(LocalPackageViewModel package, PackageControlActionType actionType, object? param);

    public class PackageActionEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// The base call ties these arguments to PackageActionRequiredEvent, so they are raised
        /// only as that event.
        /// </summary>
        public PackageActionEventArgs(LocalPackageViewModel package, PackageControlActionType actionType, object? param)
            : base(PackageItemControl.PackageActionRequiredEvent)
        {
            Package = package;
            ActionType = actionType;
            Param = param;
        }

        public LocalPackageViewModel Package { get; }
        public PackageControlActionType ActionType { get; }
        public object? Param { get; }

        /// <summary>
        /// Calls the typed handler directly rather than through the default dynamic invocation; a
        /// handler of another delegate type fails the cast.
        /// </summary>
        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((PackageActionHandler)genericHandler)(Package, ActionType, Param);
        }
    }

    /// <summary>
    /// Wraps a package of the list and offers its actions in a context menu.
    /// </summary>
    public partial class PackageItemControl : UserControl
    {
        public PackageItemControl()
        {
            InitializeComponent();
            // One submenu item for each PackageType except Unknown. Each pass of foreach has its
            // own copy of type, so each item passes its own value.
            foreach (var type in Enum.GetValues<PackageType>())
            {
                if (type == PackageType.Unknown) continue;
                var item = new MenuItem { Header = type.ToString() };
                item.Click += (s, e) => Raise(PackageControlActionType.ChangePackageType, type);
                menuChangeType.Items.Add(item);
            }
        }

        /// <summary>
        /// Bubbles to the window that lists the packages.
        /// </summary>
        public static readonly RoutedEvent PackageActionRequiredEvent =
            EventManager.RegisterRoutedEvent("PackageActionRequired", RoutingStrategy.Bubble, typeof(PackageActionHandler), typeof(PackageItemControl));

        /// <summary>
        /// Signed-in users may download and delete local copies; the server actions need an admin.
        /// </summary>
        public void AssignUserType(UserAccountType accountType)
        {
            // Depends on the enum's order: any value at or above User enables downloading and
            // local delete, while only Admin itself enables the server actions.
            menuDownload.IsEnabled = menuDeleteLocal.IsEnabled = accountType >= UserAccountType.User;
            menuUpload.IsEnabled = menuDeleteRemote.IsEnabled = menuChangeType.IsEnabled = accountType == UserAccountType.Admin;
        }

        private void Raise(PackageControlActionType actionType, object? param = null)
        {
            // No event is raised unless a package is the DataContext, for example while the item
            // is not yet bound.
            if (DataContext is LocalPackageViewModel package)
                RaiseEvent(new PackageActionEventArgs(package, actionType, param));
        }

        private void Download_Click(object sender, RoutedEventArgs e) => Raise(PackageControlActionType.Download);
        private void DeleteLocal_Click(object sender, RoutedEventArgs e) => Raise(PackageControlActionType.DeletePackageLocal);
        private void Upload_Click(object sender, RoutedEventArgs e) => Raise(PackageControlActionType.UploadToServer);
        private void DeleteRemote_Click(object sender, RoutedEventArgs e) => Raise(PackageControlActionType.DeletePackageRemote);
    }
}
