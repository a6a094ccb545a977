/*
 * Reads the PostgreSQL connection string from the named environment variable. Outside production,
 * it falls back to a built-in local development connection string.
 */
namespace Utils;

public static class RequiredEnvironmentConfiguration
{
    private const string DevelopmentPostgresConnection =
        "Host=localhost;Port=5432;Database=erpapi;Username=postgres;Password=postgres";

    public static string RequirePostgresConnection(string variableName, bool isProduction)
    {
        var value = Environment.GetEnvironmentVariable(variableName);
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        // In production, a missing or blank variable throws instead of falling back.
        if (isProduction)
        {
            throw new InvalidOperationException(
                $"Environment variable {variableName} must hold the PostgreSQL connection string in production.");
        }

        return DevelopmentPostgresConnection;
    }
}
