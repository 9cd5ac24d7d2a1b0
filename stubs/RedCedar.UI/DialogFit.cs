// Stands in for the maker's shared library (not available): keeps dialogs within their owner
// window and its screen, so a small window or screen gets a dialog it can show whole.
using Avalonia;
using Avalonia.Controls;

namespace RedCedar.UI;

public static class DialogFit
{
    /// <summary>
    /// The margin the dialogs leave around their content (24 on each side), taken off the room
    /// for content.
    /// </summary>
    private const double Margin = 48;

    /// <summary>
    /// Shrinks the dialog's size and its limits to what the owner has room for. Call it after the
    /// dialog's own sizes are set, so they are the ones shrunk; a window narrower than its
    /// declared minimum is what lets its narrow layout (see Narrow) appear.
    /// </summary>
    public static void Apply(Window dialog, Window owner)
    {
        var room = Room(owner);
        dialog.MinWidth = Math.Min(dialog.MinWidth, room.Width);
        dialog.MaxWidth = Math.Min(dialog.MaxWidth, room.Width);
        dialog.MinHeight = Math.Min(dialog.MinHeight, room.Height);
        dialog.MaxHeight = Math.Min(dialog.MaxHeight, room.Height);
        // A dialog that sizes to its content has no Width or Height set; setting one would fix its size.
        if (!double.IsNaN(dialog.Width)) dialog.Width = Math.Min(dialog.Width, room.Width);
        if (!double.IsNaN(dialog.Height)) dialog.Height = Math.Min(dialog.Height, room.Height);
    }

    /// <summary>The width for a field in a dialog over <paramref name="owner"/>: the one wanted, or less when there is no room.</summary>
    public static double ContentWidth(Window owner, double width) => Math.Min(width, Room(owner).Width - Margin);

    /// <summary>The owner's client area, cut to the working area of the screen it is on.</summary>
    private static Size Room(Window owner)
    {
        var room = owner.ClientSize;
        if (owner.Screens.ScreenFromWindow(owner) is { } screen)
        {
            var area = screen.WorkingArea.Size.ToSize(screen.Scaling);
            room = new Size(Math.Min(room.Width, area.Width), Math.Min(room.Height, area.Height));
        }
        return room;
    }
}
