// Stand-in for the maker's QuareFen.LocalStorage library: the key of a stored setting.
namespace QuareFen.LocalStorage
{
    public sealed record Key(string Name, string Category);
}
