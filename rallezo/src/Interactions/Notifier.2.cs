/*
 * Static helpers that turn translation keys, exceptions, service exceptions, error results or file
 * lists into localized dialog text. Each one builds its text through the given TranslationSource
 * and wraps it in an error, success or confirm ContentDialogParamsModel. It then awaits
 * Interactions.ShowContentDialog.Handle and returns the dialog's result. No state is kept between
 * calls, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using FluentAvalonia.UI.Controls;
using rallezo.Domain.Models;
using rallezo.Lang;
using rallezo.Services;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Results;

namespace rallezo.Interactions;

public static class Notifier
{
	/// <summary>
	/// The title and header come from fixed translation keys, and each file's full name goes on its
	/// own line below the header. With an empty list the dialog shows only the header. For files
	/// a.txt and b.txt the message is "header\r\na.txt\r\nb.txt".
	/// </summary>
	public static async Task<ContentDialogResult?> NotifyNonExistantFiles(TranslationSource translationSource, List<FileModel> nonExistantFiles)
	{
		var title = translationSource["SomeFilesDoNotExist"];
		var message = translationSource["FilesNoLongerExist"];
		foreach (var nonExistantFile in nonExistantFiles)
		{
			// List overloads separate lines with a literal "\r\n", while the overloads that join
			// two parts use Environment.NewLine, so line endings differ between them on
			// non-Windows platforms.
			message = message + "\r\n" + nonExistantFile.FullFileName;
		}

		return await Interactions.ShowContentDialog.Handle(ContentDialogParamsModel<String>.Error(translationSource, message, title));
	}
	
	/// <summary>
	/// Exception messages are appended as they are and are not passed through the translation
	/// source.
	/// </summary>
	public static async Task<ContentDialogResult?> NotifyGenericErrors(TranslationSource translationSource, List<Exception> exceptions)
	{
		var message = translationSource["ErrorsOccurred"];
		foreach (var exception in exceptions)
		{
			message = message + "\r\n" + exception.Message;
		}
		
		return await Interactions.ShowContentDialog.Handle(ContentDialogParamsModel<String>.Error(translationSource, message));
	}

	public static async Task<ContentDialogResult?> NotifyGenericErrors(TranslationSource translationSource, Exception e)
	{
		// Only e.Message is shown and no header text is added.
		return await Interactions.ShowContentDialog.Handle(ContentDialogParamsModel<String>.Error(translationSource, e.Message));
	}


	/// <summary>
	/// The message argument is a translation key looked up with GetString. Its text goes on the
	/// first line and the exception's message on the second.
	/// </summary>
	public static async Task<ContentDialogResult?> NotifyGenericErrors(TranslationSource translationSource, Exception e, string message)
	{
		var fullMessage = String.Join(Environment.NewLine,
		                  translationSource.GetString(message),
		                  e.Message);
		return await Interactions.ShowContentDialog.Handle(ContentDialogParamsModel<String>.Error(translationSource, fullMessage));
	}
	
	/// <summary>
	/// Unlike the plain Exception list overload, each ServiceException is turned into text by the
	/// translation source.
	/// </summary>
	public static async Task<ContentDialogResult?> NotifyGenericErrors(TranslationSource translationSource, List<ServiceException> exceptions)
	{
		var message = translationSource["ErrorsOccurred"];
		foreach (var exception in exceptions)
		{
			message = message + "\r\n" + translationSource.GetString(exception);
		}
		
		return await Interactions.ShowContentDialog.Handle(ContentDialogParamsModel<String>.Error(translationSource, message));
	}

	public static async Task<ContentDialogResult?> NotifyGenericErrors(TranslationSource translationSource, ServiceException ex)
	{
		return await Interactions.ShowContentDialog.Handle(ContentDialogParamsModel<String>.Error(translationSource, translationSource.GetString(ex)));
	}

	public static async Task<ContentDialogResult?> NotifyGenericErrors(TranslationSource translationSource, ServiceException ex, string message)
	{
		var fullMessage = String.Join(Environment.NewLine,
		                  translationSource.GetString(message),
		                  translationSource.GetString(ex));
		return await Interactions.ShowContentDialog.Handle(ContentDialogParamsModel<String>.Error(translationSource, fullMessage));
	}

	/// <summary>
	/// The sequence is enumerated exactly once, so a lazy or single-pass enumerable works here.
	/// </summary>
	public static async Task<ContentDialogResult?> NotifyGenericErrors(TranslationSource translationSource, IEnumerable<ErrorResult> errorResults)
	{
		var message = translationSource["ErrorsOccurred"];
		foreach (var errorResult in errorResults)
		{
			message = message + "\r\n" + translationSource.GetString(errorResult);
		}
		
		return await Interactions.ShowContentDialog.Handle(ContentDialogParamsModel<String>.Error(translationSource, message));
	}
	
	public static async Task<ContentDialogResult?> NotifyGenericErrors(TranslationSource translationSource, ErrorResult errorResult)
	{
		var message = translationSource.GetString(errorResult);
		return await Interactions.ShowContentDialog.Handle(ContentDialogParamsModel<String>.Error(translationSource, message));
	}
	
	/// <summary>
	/// Same layout as the other two-part overloads: the translated key on the first line and the
	/// translated error result on the second.
	/// </summary>
	public static async Task<ContentDialogResult?> NotifyGenericErrors(TranslationSource translationSource, ErrorResult errorResult, string message)
	{
		var fullMessage = String.Join(Environment.NewLine,
		                  translationSource.GetString(message),
		                  translationSource.GetString(errorResult));
		return await Interactions.ShowContentDialog.Handle(ContentDialogParamsModel<String>.Error(translationSource, fullMessage));
	}
	
	/// <summary>
	/// The message is a translation key that defaults to "Success", and messageParameters are
	/// passed to GetString with it.
	/// </summary>
	public static async Task<ContentDialogResult?> NotifySuccess(TranslationSource translationSource, string message = "Success", params string[] messageParameters)
	{
		return await Interactions.ShowContentDialog.Handle(ContentDialogParamsModel<String>.Success(translationSource, translationSource.GetString(message, messageParameters)));
	}
	
	public static async Task<ContentDialogResult?> NotifyConfirm(TranslationSource translationSource, string message = "Confirm", string? title = null, string[]? titleParameters = null, params string[] messageParameters)
	{
		// A null title is replaced by an empty key and null titleParameters by an empty array
		// before lookup. Message parameters go only to the message, not the title.
		return await Interactions.ShowContentDialog.Handle(ContentDialogParamsModel<String>.Confirm(translationSource, translationSource.GetString(message, messageParameters), translationSource.GetString(title ?? "", titleParameters ?? [])));
	}
}
