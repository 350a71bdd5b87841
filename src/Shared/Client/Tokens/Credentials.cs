/*
 * Holds a username and password. IsNullOrEmpty is true when either is null or empty, so ("user",
 * "") gives true, while whitespace counts as present.
 */
namespace Shared.Client.Tokens
{
    public class Credentials
    {
        public string Username { get; }
        public string Password { get; }

        public Credentials(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public bool IsNullOrEmpty()
        {
            return string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password);
        }
    }
}
