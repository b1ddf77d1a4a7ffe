// Stand-in for the SharpAESCrypt library: GarraNia/DrawClasses.cs names its namespace in a
// using line but calls none of its members, and the package is not served here, so the namespace
// is declared empty.
namespace SharpAESCrypt
{
}
