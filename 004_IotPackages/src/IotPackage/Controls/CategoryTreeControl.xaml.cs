/*
 * Event argument types, plus a WPF control that shows package categories as a tree and changes
 * them through the API client. Dragging a selected category past the system drag distance starts a
 * move; a drop on a category moves either a dragged package or another category there. The menu
 * handlers edit a category's role and user lists or delete it. Every server call goes through
 * RunAsync, which logs a failure, reports the outcome by StatusChanged and raises SyncRequested
 * only on success.
 */
using IotPackage.Dialogs;
using IotPackage.Models.LocalPackages;
using IotPackages.Services;
using IotPackagesCommon.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IotPackage.Controls
{
    /// <summary>
    /// Outcome of an action for the host to show; when raised by RunAsync, Title is "Success" or
    /// "Error".
    /// </summary>
    public class StatusEventArgs : EventArgs
    {
        public StatusEventArgs(string title, string message)
        {
            Title = title;
            Message = message;
        }

        public string Title { get; }
        public string Message { get; }
    }

    public class CategorySelectedEventArgs : EventArgs
    {
        public CategorySelectedEventArgs(ApiCategory category)
        {
            Category = category;
        }

        public ApiCategory Category { get; }
    }

    /// <summary>
    /// Category tree of the Packages window. A package or a category dropped on a category moves
    /// there; its menu secures or deletes the selected category. Each change asks for a sync.
    /// </summary>
    public partial class CategoryTreeControl : UserControl
    {
        /// <summary>
        /// Binds two-way by default, so a binding on SelectedCategory gets the tree's selection
        /// back without setting Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty SelectedCategoryProperty =
            DependencyProperty.Register(nameof(SelectedCategory), typeof(ApiCategory), typeof(CategoryTreeControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Mouse position at the last left-button press, relative to the window content; the move
        /// handler measures the drag distance from it.
        /// </summary>
        private Point dragStartPoint;

        public CategoryTreeControl()
        {
            InitializeComponent();
        }

        public ApiCategory? SelectedCategory
        {
            get => (ApiCategory?)GetValue(SelectedCategoryProperty);
            set => SetValue(SelectedCategoryProperty, value);
        }

        /// <summary>
        /// Set by the host; while ApiClient is null, drops, security edits and deletes return
        /// without doing anything.
        /// </summary>
        public IotPackagesApiClient? ApiClient { get; set; }
        public ILogger? Logger { get; set; }
        public Window? OwnerWindow { get; set; }

        public event EventHandler<StatusEventArgs>? StatusChanged;
        public event EventHandler? SyncRequested;
        public event EventHandler<CategorySelectedEventArgs>? CategorySelected;

        public void LoadCategories(List<ApiCategory> categories)
        {
            // Replacing ItemsSource rebuilds the tree, while SelectedCategory keeps its value.
            tree.ItemsSource = categories;
        }

        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A reload clears the tree's selection; the last category stays selected then.
            if (e.NewValue is ApiCategory category)
            {
                SelectedCategory = category;
                CategorySelected?.Invoke(this, new CategorySelectedEventArgs(category));
            }
        }

        private void Tree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dragStartPoint = e.GetPosition(null);
        }

        private void Tree_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            var position = e.GetPosition(null);
            // A drag starts only while the left button is held, a category is selected and the
            // pointer has moved beyond the system minimum on either axis, so plain clicks start
            // none; with a minimum of 4, a 3-pixel move starts no drag.
            if (e.LeftButton == MouseButtonState.Pressed && tree.SelectedItem is ApiCategory category
                && (Math.Abs(position.X - dragStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance
                    || Math.Abs(position.Y - dragStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                // Blocks until the drop ends. The category object itself is the drag data, and
                // Tree_Drop reads it back by its type.
                DragDrop.DoDragDrop(tree, category, DragDropEffects.Move);
            }
        }

        private async void Tree_Drop(object sender, DragEventArgs e)
        {
            // OriginalSource is the element under the pointer, and its DataContext gives the
            // target category, so a drop outside any category item does nothing.
            if (ApiClient == null || (e.OriginalSource as FrameworkElement)?.DataContext is not ApiCategory target)
                return;

            // A dragged package is checked first. For a dragged category, the Id comparison
            // ignores a drop of the category onto itself.
            if (e.Data.GetData(typeof(LocalPackageViewModel)) is LocalPackageViewModel package)
            {
                await RunAsync("Move package", $"'{package.Name}' moved to '{target.Name}'",
                    () => ApiClient.MovePackageAsync(package.Id, target.Id));
            }
            else if (e.Data.GetData(typeof(ApiCategory)) is ApiCategory category && category.Id != target.Id)
            {
                await RunAsync("Move category", $"'{category.Name}' moved to '{target.Name}'",
                    () => ApiClient.MoveSubCategoryAsync(category.Id, target.Id));
            }
        }

        private async void Security_Click(object sender, RoutedEventArgs e)
        {
            var category = SelectedCategory;
            if (ApiClient == null || category == null) return;

            // Two prompts in turn, each filled with the current list joined by commas; cancelling
            // either one ends the edit with no change.
            var roles = new InputDialog($"Roles that may see '{category.Name}', comma separated (none and no users: public):")
            {
                Owner = OwnerWindow,
                Value = string.Join(", ", category.Security.Roles)
            };
            if (roles.ShowDialog() != true) return;
            var users = new InputDialog($"Users that may see '{category.Name}', comma separated:")
            {
                Owner = OwnerWindow,
                Value = string.Join(", ", category.Security.Users)
            };
            if (users.ShowDialog() != true) return;

            // Both lists are parsed from the dialog text, so " admin, ,ops" becomes [admin, ops].
            var security = new ApiSecurity { Roles = Split(roles.Value), Users = Split(users.Value) };
            await RunAsync("Security", $"Security of '{category.Name}' changed",
                () => ApiClient.UpdateCategorySecurityAsync(category.Id, security));
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            var category = SelectedCategory;
            if (ApiClient == null || category == null) return;

            // Falls back to the window that holds the control when no OwnerWindow is set.
            if (MessageBox.Show(OwnerWindow ?? Window.GetWindow(this), $"Delete category '{category.Name}'?", "Delete",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            await RunAsync("Delete", $"Category '{category.Name}' deleted", () => ApiClient.DeleteCategoryAsync(category.Id));
        }

        /// <summary>
        /// call reports success as a bool. On failure the status text is built from title, such as
        /// "Delete failed"; on success it is the success text.
        /// </summary>
        private async Task RunAsync(string title, string success, Func<Task<bool>> call)
        {
            bool ok = await call();
            if (!ok) Logger?.LogWarning("{Title} failed", title);
            StatusChanged?.Invoke(this, new StatusEventArgs(ok ? "Success" : "Error", ok ? success : $"{title} failed"));
            // Only a successful change asks for a sync.
            if (ok) SyncRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Null becomes an empty list; entries that are blank or only whitespace are dropped.
        /// </summary>
        private static List<string> Split(string? text)
            => (text ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }
}
