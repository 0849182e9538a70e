/*
 * Builds the login and settings page in code: a title bar with a Mandant selection button, login
 * entries bound by property name to the binding context, a login button that swaps with a spinner
 * while "SignalRLoginInProgress" is true, and a settings section shown through "ShowSettings".
 * Resources is replaced first so that the button binding can fetch the converter.
 */
using CommunityToolkit.Mvvm.Messaging;
using PocketTime.Model;
using PocketTime;
using PocketTime.Resources;
using System.Text.Json;
using PocketTime.Helpers;
using System.Net.Http.Headers;
using System.Net.Http;
using CommunityToolkit.Maui.Converters;

namespace PocketTime.UserInterface;

/// <summary>
/// Klasse <c>LoginPage</c> repräsentiert eine Ansicht in der Anwendung.
/// </summary>
public partial class LoginPage : ContentPage, IRecipient<MandantSelectedMessage>
{
    /// <summary>
    /// The two settings grids get columns here but no children.
    /// </summary>
    private Entry EntryMandantPin;
    private Entry EntryMandantPassword;
    private Entry EntryMandantCryptoKey;
    private Label LabelLoginError;
    private Entry EntryUsername;
    private Entry EntryUserPassword;
    private Grid GridSettingsMandant;
    private Grid GridSettingsApp;

    /// <summary>
    /// Baut die Oberfläche der Seite auf.
    /// </summary>
    private void InitializeComponent()
    {
        Resources = new ResourceDictionary
        {
            { "InvertedBoolConverter", new InvertedBoolConverter() }
        };
        Title = LangRes.TitleLoginSettingsPage;

        // Titelleiste
        var headerGrid = new Grid
        {
            Style = FindStaticResource("GridHeader") as Style
        };
        var headerLabel = new Label
        {
            HorizontalOptions = LayoutOptions.Center,
            Text = LangRes.TitleLoginSettingsPage,
            Style = FindStaticResource("LargeTitle") as Style
        };
        Grid.SetColumn(headerLabel, 1);
        headerGrid.Children.Add(headerLabel);

        var buttonMandantSelection = new Button
        {
            HorizontalOptions = LayoutOptions.End,
            Style = FindStaticResource("ButtonTransparent") as Style,
            ImageSource = new FontImageSource
            {
                FontFamily = "MaterialDesignIcons",
                Glyph = "\uDB80\uDC0E",
                Size = 30
            }
        };
        Grid.SetColumn(buttonMandantSelection, 2);
        buttonMandantSelection.Clicked += ButtonMandantSelectionClicked;
        headerGrid.Children.Add(buttonMandantSelection);
        Shell.SetTitleView(this, headerGrid);

        // Login-Bereich
        var loginStack = new VerticalStackLayout
        {
            Spacing = 15,
            Padding = new Thickness(10),
            HorizontalOptions = LayoutOptions.Fill
        };

        EntryMandantPin = new Entry
        {
            Placeholder = LangRes.LoginMandantPinEditText,
            Keyboard = Keyboard.Numeric,
            IsVisible = true
        };
        EntryMandantPin.SetBinding(Entry.TextProperty, "MandantPin");
        loginStack.Children.Add(EntryMandantPin);

        EntryMandantPassword = new Entry
        {
            Placeholder = LangRes.LoginMandantPasswordEditText,
            IsPassword = true,
            IsVisible = true
        };
        EntryMandantPassword.SetBinding(Entry.TextProperty, "MandantPassword");
        loginStack.Children.Add(EntryMandantPassword);

        EntryMandantCryptoKey = new Entry
        {
            Placeholder = LangRes.LoginMandantCryptoKeyEditText,
            IsVisible = true
        };
        EntryMandantCryptoKey.SetBinding(Entry.TextProperty, "CryptoKey");
        loginStack.Children.Add(EntryMandantCryptoKey);

        LabelLoginError = new Label
        {
            TextColor = Colors.Red
        };
        LabelLoginError.SetBinding(Label.TextProperty, "ErrorText");
        loginStack.Children.Add(LabelLoginError);

        EntryUsername = new Entry
        {
            Placeholder = LangRes.LoginUserEditText
        };
        EntryUsername.SetBinding(Entry.TextProperty, "UserKurz");
        loginStack.Children.Add(EntryUsername);

        var passwordGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(70)))
        };
        EntryUserPassword = new Entry
        {
            Placeholder = LangRes.LoginUserPasswordEditText
        };
        EntryUserPassword.SetBinding(Entry.IsPasswordProperty, "ShowPasswordHidden");
        EntryUserPassword.SetBinding(Entry.TextProperty, "UserPassword");
        passwordGrid.Children.Add(EntryUserPassword);

        var buttonTogglePassword = new Button
        {
            Style = FindStaticResource("ButtonTransparent") as Style,
            ImageSource = CreateThemedIcon("\uDB80\uDE08")
        };
        Grid.SetColumn(buttonTogglePassword, 1);
        buttonTogglePassword.SetBinding(Button.CommandProperty, "TogglePasswordClearTextCommand");
        passwordGrid.Children.Add(buttonTogglePassword);
        loginStack.Children.Add(passwordGrid);

        var loginButtonGrid = new Grid();
        var loginBorder = new Border
        {
            Style = FindStaticResource("BorderMain") as Style
        };
        Grid.SetRow(loginBorder, 5);
        var buttonLogin = new Button
        {
            Text = LangRes.LoginButtonText,
            Style = FindStaticResource("ButtonMain") as Style,
            FontAttributes = FontAttributes.Bold,
            ImageSource = CreateThemedIcon("\uDB80\uDF42")
        };
        buttonLogin.Clicked += OnButtonUserLoginClick;
        buttonLogin.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("SignalRLoginInProgress", converter: (IValueConverter)Resources["InvertedBoolConverter"]));
        loginBorder.Content = buttonLogin;
        loginButtonGrid.Children.Add(loginBorder);

        var loginActivity = new ActivityIndicator();
        loginActivity.SetBinding(ActivityIndicator.IsRunningProperty, "SignalRLoginInProgress");
        loginButtonGrid.Children.Add(loginActivity);
        loginStack.Children.Add(loginButtonGrid);

        // Einstellungs-Bereich
        var settingsStack = new VerticalStackLayout
        {
            Spacing = 10,
            Padding = new Thickness(10),
            HorizontalOptions = LayoutOptions.Fill
        };
        settingsStack.SetBinding(VisualElement.IsVisibleProperty, "ShowSettings");

        var statusGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(30)),
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(3, GridUnitType.Star))),
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            RowSpacing = 10
        };

        var labelHeading = new Label { Text = LangRes.HeadingAppStatus };
        Grid.SetRow(labelHeading, 0);
        Grid.SetColumnSpan(labelHeading, 3);
        statusGrid.Children.Add(labelHeading);

        var labelGroupIcon = new Label
        {
            Style = FindStaticResource("MaterialDesignIcon") as Style,
            Text = "\uDB83\uDDD4"
        };
        Grid.SetRow(labelGroupIcon, 1);
        statusGrid.Children.Add(labelGroupIcon);

        var labelGroup = new Label { Text = LangRes.TextGroup };
        Grid.SetRow(labelGroup, 1);
        Grid.SetColumn(labelGroup, 1);
        statusGrid.Children.Add(labelGroup);

        var labelGroupValue = new Label();
        Grid.SetRow(labelGroupValue, 1);
        Grid.SetColumn(labelGroupValue, 2);
        labelGroupValue.SetBinding(Label.TextProperty, "UserGroup");
        statusGrid.Children.Add(labelGroupValue);

        var labelStatusIcon = new Label
        {
            Style = FindStaticResource("MaterialDesignIcon") as Style,
            Text = "\uDB84\uDDEF"
        };
        Grid.SetRow(labelStatusIcon, 2);
        statusGrid.Children.Add(labelStatusIcon);

        var labelStatus = new Label { Text = LangRes.AppStatusLabel };
        Grid.SetRow(labelStatus, 2);
        Grid.SetColumn(labelStatus, 1);
        statusGrid.Children.Add(labelStatus);

        var labelStatusValue = new Label();
        Grid.SetRow(labelStatusValue, 2);
        Grid.SetColumn(labelStatusValue, 2);
        labelStatusValue.SetBinding(Label.TextProperty, "AppStatusString");
        statusGrid.Children.Add(labelStatusValue);

        settingsStack.Children.Add(new Frame
        {
            Style = FindStaticResource("FrameMain") as Style,
            Padding = new Thickness(5, 5, 5, 5),
            Content = statusGrid
        });

        GridSettingsMandant = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(150))),
            RowSpacing = DeviceInfo.Platform == DevicePlatform.Android ? 0 : 10
        };
        settingsStack.Children.Add(new Frame
        {
            Style = FindStaticResource("FrameMain") as Style,
            Padding = new Thickness(5, 5, 5, 5),
            Content = GridSettingsMandant
        });

        GridSettingsApp = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(150))),
            RowSpacing = DeviceInfo.Platform == DevicePlatform.Android ? 0 : 10
        };
        settingsStack.Children.Add(new Frame
        {
            Style = FindStaticResource("FrameMain") as Style,
            Padding = new Thickness(5, 5, 5, 5),
            Content = GridSettingsApp
        });

        var buttonSystemSettings = new Button
        {
            Style = FindStaticResource("ButtonMain") as Style,
            Text = LangRes.ButtonSystemSettings,
            ImageSource = CreateThemedIcon("\uDB82\uDCBB")
        };
        buttonSystemSettings.Clicked += ButtonSystemSettingsClicked;
        settingsStack.Children.Add(new Border
        {
            Style = FindStaticResource("BorderMain") as Style,
            Content = buttonSystemSettings
        });

        var actionGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            RowDefinitions = DeviceInfo.Platform == DevicePlatform.Android
                ? new RowDefinitionCollection(new RowDefinition(new GridLength(40)))
                : new RowDefinitionCollection(new RowDefinition(GridLength.Auto))
        };

        var buttonResetMandant = new Button
        {
            Style = FindStaticResource("ButtonMain") as Style,
            Text = LangRes.ButtonResetMandant,
            ImageSource = CreateThemedIcon("\uDB81\uDF73")
        };
        Grid.SetColumn(buttonResetMandant, 0);
        buttonResetMandant.Clicked += ButtonResetMandant;
        actionGrid.Children.Add(buttonResetMandant);

        var separator = new Microsoft.Maui.Controls.Shapes.Rectangle
        {
            Style = FindStaticResource("VerticalSeparator") as Style
        };
        Grid.SetColumn(separator, 1);
        actionGrid.Children.Add(separator);

        var buttonInfo = new Button
        {
            Text = LangRes.ButtonInfo,
            Style = FindStaticResource("ButtonMain") as Style,
            ImageSource = CreateThemedIcon("\uDB80\uDEFC")
        };
        Grid.SetColumn(buttonInfo, 2);
        buttonInfo.Clicked += ButtonInfoClicked;
        actionGrid.Children.Add(buttonInfo);

        settingsStack.Children.Add(new Border
        {
            Style = FindStaticResource("BorderMain") as Style,
            Content = actionGrid
        });

        var pageStack = new VerticalStackLayout();
        pageStack.Children.Add(loginStack);
        pageStack.Children.Add(settingsStack);

        Content = new ScrollView { Content = pageStack };
    }

    /// <summary>
    /// Liefert eine Ressource aus den Ressourcen der Seite oder der Anwendung.
    /// </summary>
    private object FindStaticResource(string key)
    {
        // Page resources win over application resources with the same key.
        if (Resources.TryGetValue(key, out var value))
        {
            return value;
        }

        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
        {
            return value;
        }

        // Unknown keys yield null, so "as Style" leaves the style unset.
        return null;
    }

    /// <summary>
    /// Erzeugt ein Icon, dessen Farbe dem hellen bzw. dunklen Design folgt.
    /// </summary>
    private FontImageSource CreateThemedIcon(string glyph)
    {
        var icon = new FontImageSource
        {
            FontFamily = "MaterialDesignIcons",
            Glyph = glyph,
            Size = 25
        };
        // The colour follows the app theme; a missing theme resource passes null.
        icon.SetAppTheme<object>(FontImageSource.ColorProperty,
            FindStaticResource("TextMainLightTheme"),
            FindStaticResource("TextMainDarkTheme"));
        return icon;
    }
}
