using System.Collections.Generic;

namespace NorvaDor.API
{
    /// <summary>
    /// Shape of every server reply: the payload in datas, or the server's error object.
    /// </summary>
    public class Data<T>
    {
        public List<T> datas;
        public Error error;
    }
}
