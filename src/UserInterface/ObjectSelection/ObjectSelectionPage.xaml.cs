using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.StyleSheets;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using System.Collections.Generic;
using PocketTime.Model.Database;
using PocketTime.Model.Database.Mandanten;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model;
using PocketTime.Helpers;
using PocketTime.Resources;
#if IOS || MACCATALYST
using PocketTime.Platforms.iOS;
#endif

namespace PocketTime.UserInterface;
[QueryProperty("PredefinedFilter", "PredefinedFilter")]
[QueryProperty("ObjectType", "ObjectType")]
public partial class ObjectSelectionPage : ContentPage
{
  #region private
  private ObjectType _objectType;
  private readonly IRepositoryFactory _repositoryFactory;
  private readonly IMandant _mandant;
  private readonly ActiveUserPermissions _permissions;
  private IViewModelObjectSelection _viewModel;
  #endregion

  #region Usings
  public ObjectType ObjectType
  {
    get => _objectType;
    set
    {
      _objectType = value;
      switch (_objectType)
      {
        case ObjectType.Address:
          BindingContext = _viewModel = new ViewModelObjectSelection<Adresse>
            (_repositoryFactory, _mandant, _objectType, PredefinedFilter, _permissions);
          break;
        case ObjectType.Projekt:
          BindingContext = _viewModel = new ViewModelObjectSelection<Projekt>
            (_repositoryFactory, _mandant, _objectType, PredefinedFilter, _permissions);
          break;
        case ObjectType.Material:
          BindingContext = _viewModel = new ViewModelObjectSelection<Material>
            (_repositoryFactory, _mandant, _objectType, PredefinedFilter, _permissions);
          break;
        case ObjectType.Auftrag:
          BindingContext = _viewModel =  new ViewModelObjectSelection<Auftrag>
            (_repositoryFactory, _mandant, _objectType, PredefinedFilter, _permissions);
          break;
        case ObjectType.Werkauftrag:
          BindingContext = _viewModel =  new ViewModelObjectSelection<Werkauftrag>
            (_repositoryFactory, _mandant, _objectType, PredefinedFilter, _permissions);
          break;
        case ObjectType.Kostenstelle:
          BindingContext = _viewModel = new ViewModelObjectSelection<Kostenstelle>
            (_repositoryFactory, _mandant, _objectType, PredefinedFilter, _permissions);
          break;
        case ObjectType.Kostenart:
          BindingContext = _viewModel = new ViewModelObjectSelection<Kostenart>
            (_repositoryFactory, _mandant, _objectType, PredefinedFilter, _permissions);
          break;
        case ObjectType.Spesen:
          BindingContext = _viewModel = new ViewModelObjectSelection<Spesen>
            (_repositoryFactory, _mandant, _objectType, PredefinedFilter, _permissions);
          break;
        case ObjectType.Km:
          BindingContext = _viewModel = new ViewModelObjectSelection<Kilometer>
            (_repositoryFactory, _mandant, _objectType, PredefinedFilter, _permissions);
          break;
        default:
          throw new NotImplementedException($"objectType {_objectType} not implemented");
      }

      if (DeviceInfo.Current.Platform == DevicePlatform.iOS)
        _viewModel.SearchIsFocused = true;

    }
  }

  /// <summary>
  /// Hardcoded Filter
  /// </summary>
  public List<string> PredefinedFilter { get; set; } = new List<string>();
  #endregion

  #region Constructors
  public ObjectSelectionPage(IRepositoryFactory repositoryFactory, IMandant mandant, ActiveUserPermissions permissions)
  {
    InitializeComponent();
    _repositoryFactory = repositoryFactory;
    _mandant = mandant;
    _permissions = permissions;

    Loaded += ObjectSelectionPage_Loaded;
  }

  private void ObjectSelectionPage_Loaded(object sender, EventArgs e)
  {
    // force focus on SearchBar
    SearchBarObject.Focus();

  }

  private async void ListViewObjects_ItemTapped(object sender, ItemTappedEventArgs e)
  {
    if (_viewModel == null)
    {
      TalriTia.Log.logger.Error($"ListViewAddress_ItemTapped: viewmodel not initilized");
      return;
    }

    await _viewModel.ObjectSelection(e.Item);

  }

  #endregion

  #region SearchBar events
  private void SearchBarObject_Focused(object sender, FocusEventArgs e)
  {
    // workaround for iOS
    if (_viewModel != null && DeviceInfo.Current.Platform == DevicePlatform.iOS)
      _viewModel.SearchIsFocused = true;
  }

  private void SearchBarObject_Unfocused(object sender, FocusEventArgs e)
  {
    // workaround for iOS
    if (_viewModel != null && DeviceInfo.Current.Platform == DevicePlatform.iOS)
      _viewModel.SearchIsFocused = false;
  }

  private void SearchBarObject_TextChanged(object sender, TextChangedEventArgs e)
  {
    if (_viewModel != null && DeviceInfo.Current.Platform == DevicePlatform.iOS)
      _viewModel.SearchIsFocused = true;
  }
  #endregion
}
