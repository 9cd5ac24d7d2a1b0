using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Calendar.Converters;

// Two-way binding for enum-valued segmented controls: the value matches when its name equals
// the target parameter string (e.g. "Week"). Converting the match back to the enum makes a
// RadioButton's segment set the view's Mode.
public class EnumEqualsConverter : IValueConverter
{
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> value is not null && string.Equals(value.ToString(), parameter as string, StringComparison.OrdinalIgnoreCase);

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> value is true && parameter is string name
			? Enum.Parse(targetType, name, ignoreCase: true)
			: BindingOperations.DoNothing;
}
