namespace Galbemex.UI.Data
{
    /// <summary>
    /// Answers the count and range requests of a virtualized view's groups; the results come back
    /// through the <see cref="AsyncQueryInfo"/>.
    /// </summary>
    public interface IDataProvider
    {
        void OnQueryCount(VirtualizedCollectionViewGroup group, AsyncQueryInfo queryInfo);

        void OnQueryData(VirtualizedCollectionViewGroup group, AsyncQueryInfo queryInfo);
    }
}
