// Stands in for the maker's Sellano.Common library, which can't be had here.
namespace Sellano.Common
{
    /// <summary>
    /// A callback that hands one item to its listener.
    /// </summary>
    public delegate void GenericCallback<T>(T item);
}
