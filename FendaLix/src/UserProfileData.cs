/*
 * Maps the JSON first_name and last_name fields onto properties, both for the API reply and for
 * the copy cached in settings.
 */
using Newtonsoft.Json;

namespace FendaLix
{
    /// <summary>
    /// User name representation
    /// </summary>
    public class UserProfileData
    {
        [JsonProperty(PropertyName = "first_name")]
        public string FirstName { get; set; }

        [JsonProperty(PropertyName = "last_name")]
        public string LastName { get; set; }
    }
}
