/*
 * Code-behind for a XAML page that builds its elements, then binds them to the supplied overview
 * view model.
 */
using PocketTime.Model;

namespace PocketTime.UserInterface;

public partial class OverviewPage : ContentPage
{
    private readonly ViewModelOverview _viewModelOverview;

    public OverviewPage(ViewModelOverview viewModelOverview)
    {
        InitializeComponent();
        // The stored field and the binding context refer to the same view model instance.
        BindingContext = _viewModelOverview = viewModelOverview;
    }
}
