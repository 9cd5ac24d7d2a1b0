// Stands in for the maker's shared library (not available): what the update check and the about
// box name the product by.
namespace RedCedar.Updates;

public sealed record UpdateProduct(string Name, string ShortName, string Page);
