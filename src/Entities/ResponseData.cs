using System.Collections.Generic;

namespace ValraNix.API.Entities
{
    public class ResponseData<T>
    {
        private int _code;
        private string _message;
        private List<T> _dataObject;

        public int code { get => _code; set => _code = value; }
        public string Message { get => _message; set => _message = value; }
        /// <summary>
        /// Null until assigned. A single result is still sent as a one-item list.
        /// </summary>
        public List<T> dataObject { get => _dataObject; set => _dataObject = value; }
    }
}
