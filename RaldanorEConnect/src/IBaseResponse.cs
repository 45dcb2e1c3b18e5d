namespace Raldanor.EConnect
{
    /// <summary>
    /// Marks a type that an API answer can be read into.
    /// </summary>
    public interface IBaseResponse
    {
    }
}
