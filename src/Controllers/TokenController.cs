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
            
            // Get the tokens from the database.
            var tokens = new List<Token>();

            tokens = Db.Table<Token>().ToList();
            
            return tokens;
        }

        [HttpDelete("v1")]
        public void DeleteV1([FromBody] Token token)
        {
            Db.Delete(token);
        }
        
        [HttpPost("new/v1")]
        public Token NewV1()
        {
            DateTime now = DateTime.Now;

            var request_token = DecodeToken(Request.Headers["token"]);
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
