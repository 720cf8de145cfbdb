/*
 * Models the JSON envelope that RestRequestFactory deserializes: an answer on success, or an error
 * object whose numeric status Check turns into a WebServiceException.
 */
using Newtonsoft.Json;

namespace Telmeria.WS
{
    public class ErrorJson
    {
        public ErrorJson() { }

        public string __class { get; set; }
        public object value { get; set; }
        public string status { get; set; }
        /// <summary>
        /// Parses the status text on each read; a null or non-numeric status makes int.Parse throw.
        /// </summary>
        public WebserviceStatus Status { get { return (WebserviceStatus)int.Parse(status); } }
        public string exceptionType { get; set; }
        public string message { get; set; }
    }

    public class JsonResponse<T>
    {
        public JsonResponse() { }

        public T answer { get; set; }
        public string version { get; set; }
        public ErrorJson error { get; set; }
        public int id { get; set; }

        public void Check ()
        {
            if (error != null)
                throw new WebServiceException(error.Status, error.message);
        }

        /// <summary>
        /// Returns answer only when error is absent; otherwise Check throws first.
        /// </summary>
        public T CheckAnswer()
        {
            Check();
            return answer;
        }
    }
}
