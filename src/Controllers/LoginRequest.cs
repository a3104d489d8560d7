/*
 * Plain data holding the user name, password and content of a login request.
 */
namespace SyteDor.Controllers
{
    public class LoginRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string content { get; set; }
    }
}
