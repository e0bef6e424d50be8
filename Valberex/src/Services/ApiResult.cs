namespace Valberex.Services
{
    /// <summary>
    /// Outcome of one call to the account service. ErrorCode is null on success, "network" when the
    /// service could not be reached or answered unreadably, otherwise the code the service sent
    /// ("name_taken", "clan_full", ...).
    /// </summary>
    public sealed class ApiResult<T>
    {
        public bool Ok { get; }
        public T Value { get; }
        public string ErrorCode { get; }

        private ApiResult(bool ok, T value, string errorCode)
        {
            Ok = ok;
            Value = value;
            ErrorCode = errorCode;
        }

        public static ApiResult<T> Success(T value) => new ApiResult<T>(true, value, null);

        public static ApiResult<T> Fail(string errorCode) => new ApiResult<T>(false, default, errorCode);
    }
}
