// Stands in for the maker's shared library (not available): the name and id that data folders,
// secrets and the single-instance hand-off are kept under.
namespace RedCedar;

public sealed record AppIdentity(string Name, string Id);
