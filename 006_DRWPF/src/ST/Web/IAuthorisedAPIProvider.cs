namespace ST.Web
{
    /// <summary>
    /// The API provider whose calls go through the authorisation manager (AuthorisedAPIProvider).
    /// </summary>
    public interface IAuthorisedAPIProvider : IAPIProvider
    {
    }
}
