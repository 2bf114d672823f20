namespace BrimeVo.Services;

public sealed class ForgotPasswordResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
}

public static class ForgotPasswordService
{
    /// <summary>
    /// Success is the server's "ok" status; Message is the server's text either way.
    /// </summary>
    public static async Task<ForgotPasswordResult> SendResetAsync(string email)
    {
        var r = await new ApiClient().ForgotPasswordAsync(email).ConfigureAwait(false);
        return new ForgotPasswordResult { Success = r.Status == "ok", Message = r.Message };
    }
}
