/*
 * Shows a page of pictures and opens an edit popup when one is selected. The selection handler
 * builds the popup in code with the image, a description entry and a save button, and waits until
 * the popup closes. It then saves a new, non-empty description through the view model and clears
 * the selection.
 */
using CommunityToolkit.Maui.Views;
using TalriTia.Maui.Theme;
using PocketTime.Helpers;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Resources;
using Colors = Microsoft.Maui.Graphics.Colors;
using Size = Microsoft.Maui.Graphics.Size;

namespace PocketTime.UserInterface;

public partial class PicturePage: ContentPage
{
    private readonly ViewModelPictures _vm;

    public PicturePage(ViewModelPictures viewModelPictures)
    {
        InitializeComponent();
        // The page and the handler share one view model, and the handler reads the chosen picture
        // from _vm.SelectedPicture rather than from the event arguments.
        BindingContext = _vm = viewModelPictures;
    }

    private async void CollectionView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var selectedPicture = _vm.SelectedPicture;

        if (selectedPicture is Dateien picture)
        {
            var stackContent = new VerticalStackLayout { Spacing = 10, Padding = 5 };

            // Sizes scale with the page: at a height of 800 the image asks for 480 and the popup
            // for 640, and the ScrollView covers any overflow.
            stackContent.Add(
                new Image { Source = picture.DAT_Pfad, HeightRequest = Height * 0.6 }
            );

            var entryDescription = new Entry
            {
                Placeholder = LangRes.Description,
                Text = picture.DAT_Beschreibung
            };

            stackContent.Add(entryDescription);

            var button = new Button { Text = LangRes.Save };

            // A style is applied only if the resource exists and is a Style; otherwise the control
            // keeps its default look.
            if (Application.Current is not null &&
                Application.Current.Resources.TryGetValue("ButtonMain", out var style2))
            {
                if (style2 is Style style)
                    button.Style = style;
            }

            var border = new Border { Content = button };

            if (Application.Current is not null &&
                Application.Current.Resources.TryGetValue("BorderMain", out var style3))
            {
                if (style3 is Style style)
                    border.Style = style;
            }

            stackContent.Add(border);

            var popup = new Popup
            {
                Content = new ScrollView { Content = stackContent },
                Size = new Size(Width * 0.8, Height * 0.8),
                Color = ThemeHelper.IsDarkModeEnabled
                    ? TimeColors.BackgroundSecondaryDarkTheme
                    : Colors.WhiteSmoke
            };

            // The button only closes the popup, and the save logic runs after ShowPopupAsync
            // returns.
            button.Clicked += (_, _) => { popup.Close(); };
            
            await this.ShowPopupAsync(popup);

            // Empty or unchanged text is not saved, so this popup cannot clear a description.
            if (!string.IsNullOrEmpty(entryDescription.Text) &&
                entryDescription.Text != picture.DAT_Beschreibung)
            {
                picture.DAT_Beschreibung = entryDescription.Text;
                picture.NurBeschreibung = true;
                picture.SmartSyncStatus = SmartSyncStatus.Ok;

                await _vm.Save(picture);
            }

            // Once the selection is cleared, a later call that finds null skips the whole body
            // through the pattern check.
            _vm.SelectedPicture = null;
        }
    }
}
