/*
 * Account record with login, recovery question and answer, and display name. Token and ID are left
 * out of JSON in both directions.
 */
using Newtonsoft.Json;

namespace QuadaTec.DocTourist.Backend.CommonCode
{
    public class User
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string SecurityQuestion { get; set; }
        public string SecretAnswer { get; set; }
        public string DisplayName { get; set; }
        [JsonIgnore]
        public string Token { get; set; }
        [JsonIgnore]
        public int ID { get; set; }
    }
}
