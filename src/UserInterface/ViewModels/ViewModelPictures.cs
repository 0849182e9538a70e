/*
 * Shows and adds the photos of one capture, whose id comes in as the navigation parameter
 * ZER_Guid. ApplyQueryAttributes stores that id and loads its Dateien rows, ordered by
 * DAT_FileTimeStamp, into Pictures on the main thread. The take and pick commands hand the
 * returned photo to AddPicture. AddPicture writes the file under Constants.PicturePath, saves a
 * new row through the mandant and reloads the list. Sync status messages from the messenger set
 * the two sync properties.
 */
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Resources;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using TalriTia.FileAndFolders;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.Mandanten;

namespace PocketTime.UserInterface;

/// <summary>
/// Bilder (Tabelle PT2_Dateien, Dateien unter Constants.PicturePath) der aktuellen Erfassung.
/// Die Erfassung kommt als Navigationsparameter "ZER_Guid" (Guid oder string).
/// </summary>
public partial class ViewModelPictures : ObservableObject, IQueryAttributable, IRecipient<AppStatusUpdateMessage>
{
    private readonly IMandant _mandant;
    private readonly IRepositoryFactory _repositoryFactory;
    private readonly ActiveUserPermissions _permissions;
    private Guid _zerGuid;

    public ViewModelPictures(IMandant mandant, IRepositoryFactory repositoryFactory, ActiveUserPermissions permissions)
    {
        _mandant = mandant;
        _repositoryFactory = repositoryFactory;
        _permissions = permissions;
        // Registers for AppStatusUpdateMessage, so Receive runs whenever one is sent.
        WeakReferenceMessenger.Default.Register<AppStatusUpdateMessage>(this);
    }

    public ObservableCollection<Dateien> Pictures { get; } = new();

    [ObservableProperty]
    private object? _selectedPicture;

    [ObservableProperty]
    private bool _syncInProgress;

    [ObservableProperty]
    private int _syncProgressPercentage;

    public string ButtonSwitchViewText => LangRes.Erfassung;

    public async void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Accepts a Guid or any value whose ToString parses as one. Otherwise _zerGuid keeps its
        // old value and nothing is loaded.
        if (query.TryGetValue("ZER_Guid", out var value) && (value is Guid guid || Guid.TryParse(value?.ToString(), out guid)))
        {
            _zerGuid = guid;
            await LoadPictures();
        }
    }

    private async Task LoadPictures()
    {
        try
        {
            var pictures = await _repositoryFactory.CreateRepository(_mandant.MandantId)
                .Select<Dateien>("ZER_Guid=?", "ORDER BY DAT_FileTimeStamp", _zerGuid);
            // Pictures is replaced as a whole on the main thread, so the list holds only the rows
            // of the last query.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Pictures.Clear();
                foreach (var picture in pictures)
                    Pictures.Add(picture);
            });
        }
        catch (Exception e)
        {
            // On failure the error is logged and Pictures keeps its previous contents.
            Log.logger.Error(e);
        }
    }

    [RelayCommand]
    private async Task TakePicture()
    {
        // Without capture support the command returns without opening the camera.
        if (!MediaPicker.Default.IsCaptureSupported)
            return;
        await AddPicture(await MediaPicker.Default.CapturePhotoAsync());
    }

    [RelayCommand]
    private async Task PickPicture()
    {
        await AddPicture(await MediaPicker.Default.PickPhotoAsync());
    }

    [RelayCommand]
    private Task ViewToggle()
    {
        // zurück zur Erfassung
        return Shell.Current.GoToAsync("..");
    }

    /// <summary>
    /// legt das Bild auf die Grösse der Gruppe verkleinert (0: wie aufgenommen) unter Constants.PicturePath ab und speichert es als Datei der Erfassung
    /// </summary>
    private async Task AddPicture(FileResult? photo)
    {
        // photo is null when the user cancelled. An empty _zerGuid means no capture id has arrived
        // yet, so no file is written.
        if (photo == null || _zerGuid == Guid.Empty)
            return;

        try
        {
            var picture = new Dateien
            {
                Guid = Guid.NewGuid(),
                ZER_Guid = _zerGuid,
                DAT_FileTimeStamp = DateTime.Now,
                SyncStatus = SyncStatus.New
            };
            picture.DAT_FileName = picture.Guid + "." + picture.DAT_Typ;
            string targetPath = Path.Combine(Constants.PicturePath, picture.DAT_FileName);

            bool resized;
            try
            {
                var size = _permissions.FotosResizeToPixel;
                // A FotosResizeToPixel of 0 or less skips resizing. For example, 1024 passes 1024
                // as both the width and the height.
                resized = size > 0 && ImageResize.ResizeImage(photo.FullPath, targetPath, size, size);
            }
            catch (Exception e)
            {
                // System.Drawing nicht verfügbar
                Log.logger.Warn(e);
                resized = false;
            }

            // If resizing was skipped, failed or threw, the photo's bytes are copied to targetPath
            // unchanged.
            if (!resized)
            {
                await using Stream source = await photo.OpenReadAsync();
                await using FileStream target = File.Create(targetPath);
                await source.CopyToAsync(target);
            }

            // The row is saved only after the file exists at targetPath.
            await Save(picture);
        }
        catch (Exception e)
        {
            Log.logger.Error(e);
        }
    }

    public async Task Save(Dateien picture)
    {
        await _mandant.SaveData(picture);
        // Reloading lists the new picture in timestamp order.
        await LoadPictures();
    }

    public void Receive(AppStatusUpdateMessage message)
    {
        SyncInProgress = message.SyncInProgress;
        SyncProgressPercentage = 100 - AppStatusUpdateMessage.SyncProgressPercentage;
    }
}
