/*
 * Async dialog contract: a plain alert, a yes/no alert returning the choice, an action sheet
 * returning the chosen text, and a text prompt with an optional placeholder, length limit and
 * keyboard.
 */
using Microsoft.Maui;

namespace TalriTia.Maui.Dialogs;

public interface IMauiDialogService
{
	Task DisplayAlert(string title, string message, string cancleButtonText);
	Task<bool> DisplayAlertYesNo(string title, string message, string yesButtonText, string noButtonText);
	Task<string> DisplayActionSheet(string title, string? cancel = null, string? destruction = null, params string[] buttons);
	Task<string> DisplayPrompt(string title, string message, string accept, string cancel, string? placeholder = null, Int32 maxLength = -1,
		Keyboard? keyboard = null);
}
