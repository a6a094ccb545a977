/*
 * Wraps an API answer: a success flag plus either payload data or an error with a numeric code, a
 * message and optional details.
 */
namespace Models;

public class Response<T>
{
    public bool Success { get; set; }
    public T? ResponseData { get; set; }
    public BackendError? ErrorData { get; set; }
}

public class BackendError(int code, string message, object? details = null)
{
    public int Code { get; } = code;
    public string Message { get; } = message;
    public object? Details { get; } = details;
}
