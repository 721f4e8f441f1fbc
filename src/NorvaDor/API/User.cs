namespace NorvaDor.API
{
    /// <summary>
    /// A user as the server sends it; named by the ResponseFunctionUser(s) callbacks.
    /// </summary>
    public class User
    {
    }
}
