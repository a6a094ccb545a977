/*
 * Defines the stored user with its password hash and the bodies for creating a user and replacing
 * a password. UserResponse copies only the id, email and user data, so the hash is left out of any
 * answer built from it.
 */
namespace Models;

public class User
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string? UserData { get; set; }
}

public class UserResponse
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? UserData { get; set; }

    public static UserResponse FromEntity(User user)
    {
        return new UserResponse { Id = user.Id, Email = user.Email, UserData = user.UserData };
    }
}

public class CreateUserRequest
{
    public string Email { get; set; } = string.Empty;
    public string? Password { get; set; }
    public string? UserData { get; set; }
}

public class ReplaceUserPasswordRequest
{
    public string? Password { get; set; }
}
