/*
 * Each icon is a compile-time constant path string built from move (M), line (L), cubic curve (C),
 * elliptical arc (A) and close (Z) commands. The class holds no state, and nothing here parses or
 * draws the strings.
 */
namespace Calendar.ViewModels;

/// <summary>
/// Path data for the app's icons, laid out on a 24×24 grid.
/// </summary>
public static class Icons
{
    public const string Menu     = "M4,6.5 L20,6.5 M4,12 L20,12 M4,17.5 L20,17.5";
    /// <summary>
    /// Circles here and in later icons end their arc 0.01 left of the start point, for example
    /// going from 12,3 to 11.99,3 with the large-arc flag set. This matters because an arc whose
    /// end point equals its start draws nothing in this path grammar.
    /// </summary>
    public const string Info     = "M12,3 A9,9 0 1 1 11.99,3 Z M12,11 L12,16.5 M12,7.6 L12,7.9";
    public const string Add      = "M12,5 L12,19 M5,12 L19,12";
    public const string Close    = "M6,6 L18,18 M18,6 L6,18";
    public const string Delete   = "M5,7 L19,7 M10,7 L10,4.5 L14,4.5 L14,7 M7,7 L8,20 L16,20 L17,7 M10.5,10.5 L10.5,16.5 M13.5,10.5 L13.5,16.5";
    public const string Edit     = "M4,20 L4,16.5 L15.5,5 C16.3,4.2 17.7,4.2 18.5,5 L19,5.5 C19.8,6.3 19.8,7.7 19,8.5 L7.5,20 Z M13.5,7 L17,10.5";
    public const string Settings = "M4,7 L14,7 M18,7 L20,7 M4,17 L6,17 M10,17 L20,17 M14,5 L14,9 M18,5 L18,9 M6,15 L6,19 M10,15 L10,19 M4,12 L20,12";
    /// <summary>
    /// The large arc runs from 19.5,12 to 17.3,6.7 and leaves a gap at the upper right. The second
    /// subpath then draws an arrowhead whose corner, 17.6,6.9, sits next to the arc's end.
    /// </summary>
    public const string Refresh  = "M19.5,12 A7.5,7.5 0 1 1 17.3,6.7 M18,2.8 L17.6,6.9 L13.5,6.5";
    public const string Search   = "M10.5,4 A6.5,6.5 0 1 1 10.49,4 Z M15.5,15.5 L20,20";
    public const string Account  = "M12,4 A4,4 0 1 1 11.99,4 Z M4,20 C4,16.7 7.6,14 12,14 C16.4,14 20,16.7 20,20";
    public const string ChevronDown  = "M6,9 L12,15 L18,9";
    public const string ChevronLeft  = "M15,6 L9,12 L15,18";
    public const string ChevronRight = "M9,6 L15,12 L9,18";
    /// <summary>
    /// Three radius-1 circles are centred on y=12 at x 5.5, 12 and 18.5, so they are spaced 6.5
    /// apart.
    /// </summary>
    public const string More     = "M5.5,12 A1,1 0 1 1 5.49,12 Z M12,12 A1,1 0 1 1 11.99,12 Z M18.5,12 A1,1 0 1 1 18.49,12 Z";
    public const string Warning  = "M12,3 L22,20 L2,20 Z M12,9.5 L12,14 M12,17 L12,17.2";
    public const string Calendar = "M4,7 C4,5.9 4.9,5 6,5 L18,5 C19.1,5 20,5.9 20,7 L20,18 C20,19.1 19.1,20 18,20 L6,20 C4.9,20 4,19.1 4,18 Z M4,9.5 L20,9.5 M8.5,3 L8.5,6.5 M15.5,3 L15.5,6.5";
    /// <summary>
    /// This starts from the Calendar outline but leaves it open at the lower right, where the right
    /// edge stops at y=11 and the bottom edge at x=11. The open corner leaves room for the plus
    /// centred at 17.5,17.5.
    /// </summary>
    public const string NewEvent = "M4,7 C4,5.9 4.9,5 6,5 L18,5 C19.1,5 20,5.9 20,7 L20,11 M4,7 L4,18 C4,19.1 4.9,20 6,20 L11,20 M4,9.5 L20,9.5 M8.5,3 L8.5,6.5 M15.5,3 L15.5,6.5 M17.5,14 L17.5,21 M14,17.5 L21,17.5";
    /// <summary>
    /// The Calendar path is repeated verbatim here, with a 4×4 square from 10,13 to 14,17 added at
    /// the end.
    /// </summary>
    public const string Today    = "M4,7 C4,5.9 4.9,5 6,5 L18,5 C19.1,5 20,5.9 20,7 L20,18 C20,19.1 19.1,20 18,20 L6,20 C4.9,20 4,19.1 4,18 Z M4,9.5 L20,9.5 M8.5,3 L8.5,6.5 M15.5,3 L15.5,6.5 M10,13 L14,13 L14,17 L10,17 Z";
    public const string Clock    = "M12,3 A9,9 0 1 1 11.99,3 Z M12,7 L12,12 L15.5,14";
    public const string Location = "M12,21 C12,21 5,14.5 5,9.5 C5,5.6 8.1,3 12,3 C15.9,3 19,5.6 19,9.5 C19,14.5 12,21 12,21 Z M12,7 A2.5,2.5 0 1 1 11.99,7 Z";
    public const string Repeat   = "M4,11 L4,9.5 C4,7.6 5.6,6 7.5,6 L19,6 M16,3 L19,6 L16,9 M20,13 L20,14.5 C20,16.4 18.4,18 16.5,18 L5,18 M8,21 L5,18 L8,15";
    public const string Bell     = "M6,16.5 L6,11 C6,7.7 8.7,5 12,5 C15.3,5 18,7.7 18,11 L18,16.5 L19.5,18 L4.5,18 Z M10,20.5 C10.4,21.4 11.1,21.8 12,21.8 C12.9,21.8 13.6,21.4 14,20.5 M12,3 L12,5";
    public const string Link     = "M10,14 C11.2,15.2 13,15.2 14.2,14 L18,10.2 C19.2,9 19.2,7.1 18,5.9 C16.8,4.7 14.9,4.7 13.7,5.9 L12.5,7.1 M14,10 C12.8,8.8 11,8.8 9.8,10 L6,13.8 C4.8,15 4.8,16.9 6,18.1 C7.2,19.3 9.1,19.3 10.3,18.1 L11.5,16.9";
    public const string Notes    = "M6,3 L15,3 L19,7 L19,21 L6,21 Z M15,3 L15,7 L19,7 M9,11 L16,11 M9,14.5 L16,14.5 M9,18 L13,18";
    public const string People   = "M9,5 A3.5,3.5 0 1 1 8.99,5 Z M3,19.5 C3,16.5 5.7,14 9,14 C12.3,14 15,16.5 15,19.5 M16,5.2 A3.2,3.2 0 0 1 16,11.4 M17.5,14.2 C19.6,14.8 21,16.9 21,19.5";
    public const string Cloud      = "M7,18 C4.8,18 3,16.2 3,14 C3,11.9 4.6,10.2 6.7,10 C7.3,7.2 9.4,5 12.5,5 C15.5,5 18,7.4 18.3,10.3 C20.3,10.7 21.5,12.3 21.5,14.2 C21.5,16.3 19.8,18 17.7,18 Z";
    /// <summary>
    /// The first subpath is a 0.1-unit segment at 5,19. The two curves that follow run 7 and 14
    /// units out from that corner.
    /// </summary>
    public const string Subscribe  = "M5,19 L5,18.9 M5,12 C8.9,12 12,15.1 12,19 M5,5 C12.7,5 19,11.3 19,19";
    public const string Computer   = "M3,5 L21,5 L21,16 L3,16 Z M9,20 L15,20 M12,16 L12,20";
    public const string Import     = "M12,4 L12,15 M7.5,10.5 L12,15 L16.5,10.5 M4,15 L4,19 C4,19.6 4.4,20 5,20 L19,20 C19.6,20 20,19.6 20,19 L20,15";
    public const string Check    = "M5,12.5 L10,17.5 L19,7";
}
