/*
 * A list view bound to the supplied view model; when a list button is clicked, the entry's
 * identifier from that button is handed to the view model for editing.
 */
namespace PocketTime.UserInterface
{
    using TalriTia.Maui.Dialogs;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Graphics;
    using PocketTime.Model;
    using PocketTime.Model.Database;
    using PocketTime.Resources;
    using System;
    using XCalendar.Core.Enums;

    /// <summary>
    /// Erfassungsliste
    /// </summary>
    public partial class ErfassungExpanderView : ContentView
    {
        private readonly ViewModelErfassungList _vm;

        /// <summary>
        /// <inheritdoc cref="ErfassungExpanderView"/>
        /// </summary>
        public ErfassungExpanderView(ViewModelErfassungList viewModel, ActiveUserPermissions permissions, IMauiDialogService dialogService)
        {
            // ------------------------------------------------------------------------
            InitializeComponent();

            // The same instance serves as the binding context for the XAML bindings and as the
            // field the click handler calls, so both act on one view model.
            this.BindingContext = _vm = viewModel;
        }

        // ------------------------------------------------------------
        private async void ListViewItemClicked(object sender, EventArgs e)
        {
            // Clicks are silently ignored unless they come from a Button whose CommandParameter is
            // a DbIdentifier.
            if (sender is not Button button) return;
            if (button.CommandParameter is not DbIdentifier dbIdentifier) return;

            await _vm.EditListItem(dbIdentifier);
        }

    }
}
