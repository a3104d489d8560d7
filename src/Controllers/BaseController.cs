using System.Collections.Generic;
using System.Text;
using Jose;
using Microsoft.AspNetCore.Mvc;

namespace SyteDor.Controllers
{
    public class BaseController : ControllerBase
    {
        // We use this to secret the token JWT
        public static string JWTSecret = "JWT_SECRET_PLACEHOLDER";

        /// <summary>
        /// Returns the hashBytes of the given input string.
        /// </summary>
        /// <param name="inputString">Input.</param>
        public static byte[] GetHash(string inputString) 
        {
            using (var hash = System.Security.Cryptography.SHA256.Create())
            {
                return hash.ComputeHash(Encoding.UTF8.GetBytes(inputString));
            }
        }

        /// <summary>
        /// Returns a hashstring of the given was string.
        /// </summary>
        /// <param name="inputString">Input.</param>
        public static string GetHashString(string inputString)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in GetHash(inputString))
            {
                // "X2" gives two uppercase hex digits per byte, e.g. 10 becomes "0A", so a SHA-256
                // hash always gives 64 characters.
                sb.Append(b.ToString("X2"));
            }

            return sb.ToString();
        }

        public static string CreateToken(object payload)
        {
            // The key is the secret's UTF-16 bytes (Encoding.Unicode), two per character.
            // DecodeToken must build it the same way or no signature will match.
            byte[] secretKey = Encoding.Unicode.GetBytes(JWTSecret);
            return JWT.Encode(payload, secretKey, JwsAlgorithm.HS256);
        }

        public static Dictionary<string, object> DecodeToken(string token)
        {
            // A null or empty token yields null, not an exception, so callers must handle null.
            if (string.IsNullOrEmpty(token))
                return null;
            
            byte[] secretKey = Encoding.Unicode.GetBytes(JWTSecret);
            return JWT.Decode<Dictionary<string, object>>(token, secretKey, JwsAlgorithm.HS256);
        }
    }
}
