using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using Calendar.Core;

namespace Calendar.Services;

/// <summary>
/// A calendar reported by the calendar discovery of a server, selectable in the
/// account dialog.
/// </summary>
public readonly record struct CalendarInfoResult(string Name, string Color, Calendar.ViewModels.AccountViewModel Account);
