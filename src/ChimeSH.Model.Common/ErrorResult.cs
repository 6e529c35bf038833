using Newtonsoft.Json;

namespace ChimeSH.Model.Common
{
    /// <summary>A failed JSON call's answer, in the shape of the modules' failure responses: { success: false, error }.</summary>
    public class ErrorResult<T>
    {
        public ErrorResult(T error)
        {
            Error = error;
        }

        /// <summary>
        /// Fixed at false, so every serialized instance carries "success": false.
        /// </summary>
        [JsonProperty("success")]
        public bool Success => false;

        [JsonProperty("error")]
        public T Error { get; }
    }
}
