using System;
using System.Collections.Generic;
using System.Linq;
using AspNetCoreVueStarter.Models;
using Microsoft.AspNetCore.Mvc;

namespace SyteDor.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class TokenController : BaseController
    {
        private SQLite.SQLiteConnection Db;
        
        public TokenController(SQLite.SQLiteConnection conn)
        {
            Db = conn;
        }

        [HttpGet("v1")]
        public List<Token> GetV1()
        {
            // Decode the token from the header.
            var tokenJson = DecodeToken(Request.Headers["token"]);
            
            // Get the caller's own tokens from the database; a caller without a token has none.
            return Db.Table<Token>().ToList().FindAll(t => IsOwnedBy(t, tokenJson));
        }

        [HttpDelete("v1")]
        public void DeleteV1([FromBody] Token token)
        {
            // Only a token of the caller's own user is deleted.
            var stored = Db.Find<Token>(token.Id);
            if (stored != null && IsOwnedBy(stored, DecodeToken(Request.Headers["token"])))
                Db.Delete(token);
        }

        /// <summary>
        /// Whether the token carries the same "uid" claim as the caller's decoded token.
        /// </summary>
        private static bool IsOwnedBy(Token token, Dictionary<string, object> caller)
        {
            // Both tokens must carry a "uid" claim; a missing key throws.
            return caller != null && DecodeToken(token.TokenString)["uid"].ToString() == caller["uid"].ToString();
        }
        
        [HttpPost("new/v1")]
        public Token NewV1()
        {
            // Created and LastUsage share this single local-time reading.
            DateTime now = DateTime.Now;

            // Without a token header this is null, and reading "uid" throws.
            var request_token = DecodeToken(Request.Headers["token"]);
            // One Guid serves as both the row Id and the "id" claim, tying the stored row to the
            // signed token.
            var token_id = System.Guid.NewGuid().ToString();
            var payload = new Dictionary<string, object>
            {
                { "id", token_id },
                { "uid", request_token["uid"] }
            };
            var token = CreateToken(payload);
            var newToken = new Token
            {
                Id = token_id,
                TokenString = token,
                Created = now,
                LastUsage = now,
                UsageCount = 0,
            };
            Db.Insert(newToken);
            
            return newToken;
        }
    }
}
