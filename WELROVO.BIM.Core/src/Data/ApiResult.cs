/*
 * Holds either a successful value or a failure message with an optional exception; the private
 * constructor means instances come only from the two static factories.
 */
using System;

namespace WELROVO.BIM.Core.Data;

public class ApiResult<T>
{
    public bool IsSuccess { get; }
    public T? Data { get; }
    public string? ErrorMessage { get; }
    public Exception? Exception { get; }

    private ApiResult(bool isSuccess, T? data, string? errorMessage, Exception? exception)
    {
        IsSuccess = isSuccess;
        Data = data;
        ErrorMessage = errorMessage;
        Exception = exception;
    }

    public static ApiResult<T> Success(T data) => new(true, data, null, null);
    /// <summary>
    /// Data is set to default here, so only IsSuccess tells a failure apart from a success that
    /// carries a default value.
    /// </summary>
    public static ApiResult<T> Failure(string errorMessage, Exception? exception = null) => new(false, default, errorMessage, exception);
}
