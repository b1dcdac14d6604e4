namespace MigrateSharePointToWordPress.Source
{
    /// <summary>
    /// Marks the elements read from the source blog: posts and comments.
    /// </summary>
    public interface IBlogElement
    {
    }
}
