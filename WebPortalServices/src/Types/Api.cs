/*
 * Envelope types returned by the service. ApiResponse carries the data and an optional message,
 * and a save answers with an InsertOrUpdateResp whose Values list holds one SaveUpdateError per
 * failed record, so an empty list means success.
 */
using System.Collections.Generic;

namespace WebPortal.Types
{
    public class ApiResponse<T>
    {
        public ApiResponse(T data_)
        {
            Data = data_;
        }

        public T Data { get; set; }
        public string Message { get; set; }
    }

    public static class Api
    {
        public static ApiResponse<T> UnableToFetchData<T>()
        {
            // Data is default(T), which is null for reference types, and the example caller checks
            // for that before reading Values.
            return new ApiResponse<T>(default) { Message = "Unable to fetch data" };
        }
    }

    public class InsertOrUpdateResp
    {
        /// <summary>
        /// Starts empty so callers can add errors and test Count without a null check.
        /// </summary>
        public List<SaveUpdateError> Values { get; set; } = new List<SaveUpdateError>();
    }

    public class SaveUpdateError
    {
        public int ErrorCode { get; set; }
        public string FieldName { get; set; }
        public string ErrorText { get; set; }
    }
}
