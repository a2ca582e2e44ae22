/*
 * Combines a page Guid and its int position in the presentation into a CreatePageModel for a
 * multi-binding.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using rallezo.ViewModels.Pagination;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace rallezo.Converters;

public class CreatePageBindingConverter : IMultiValueConverter
{
	public object Convert(IList<object?>? values, Type targetType, object? parameter, CultureInfo culture)
	{
		// Anything other than exactly a Guid followed by an int returns an error
		// BindingNotification instead of a model.
		if(values is null || values.Count != 2 || values[0] is not Guid pageGuid || values[1] is not int pagePositionInPresentation)
			return new BindingNotification(new ArgumentException("Argument not valid", nameof(values)), BindingErrorType.Error);

		return new CreatePageModel(pageGuid, pagePositionInPresentation);
	}
}
