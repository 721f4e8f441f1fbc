namespace NorvaDor.API
{
    /// <summary>
    /// The server's error object.
    /// </summary>
    public class Error
    {
        public string code;
        public string message;
    }
}
