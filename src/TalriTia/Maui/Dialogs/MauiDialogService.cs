/*
 * Wraps the page dialogs behind IMauiDialogService. Each method moves the call to the main thread,
 * passes its arguments unchanged to the page shown, and returns that page's task, so callers await
 * the user's answer.
 */
namespace TalriTia.Maui.Dialogs;

/// <summary>Shows the app's dialogs on the current page, on the main thread.</summary>
public class MauiDialogService : IMauiDialogService
{
	/// <summary>
	/// Uses the shell's shown page, else the application's MainPage. It is read inside each
	/// main-thread lambda, so every dialog lands on whatever page is on screen at that moment.
	/// </summary>
	private static Page CurrentPage => Shell.Current?.CurrentPage ?? Application.Current!.MainPage!;

	public Task DisplayAlert(string title, string message, string cancleButtonText) =>
		MainThread.InvokeOnMainThreadAsync(() => CurrentPage.DisplayAlert(title, message, cancleButtonText));

	public Task<bool> DisplayAlertYesNo(string title, string message, string yesButtonText, string noButtonText) =>
		MainThread.InvokeOnMainThreadAsync(() => CurrentPage.DisplayAlert(title, message, yesButtonText, noButtonText));

	public Task<string> DisplayActionSheet(string title, string? cancel = null, string? destruction = null, params string[] buttons) =>
		MainThread.InvokeOnMainThreadAsync(() => CurrentPage.DisplayActionSheet(title, cancel, destruction, buttons));

	/// <summary>
	/// A maxLength of -1 and a null keyboard are passed on as they are, which the page takes as no
	/// length limit and its default keyboard.
	/// </summary>
	public Task<string> DisplayPrompt(string title, string message, string accept, string cancel, string? placeholder = null, int maxLength = -1,
		Keyboard? keyboard = null) =>
		MainThread.InvokeOnMainThreadAsync(() => CurrentPage.DisplayPromptAsync(title, message, accept, cancel, placeholder, maxLength, keyboard));
}
