namespace Calendar.ViewModels;

/// <summary>
/// The account kinds offered when linking an account; Other follows the named services.
/// </summary>
public enum AccountChoice { ICloud, Google, Microsoft, Exchange, Fastmail, Yahoo, Other }
