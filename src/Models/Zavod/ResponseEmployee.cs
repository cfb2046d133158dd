/*
 * Holds an employee's human id and name as bound from the JSON fields humanId and name; the
 * constructor also allows building one in code.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Plugin.Zavod.Models.Zavod
{
    public class ResponseEmployee
    {
        public ResponseEmployee(string id, string name)
        {
            HumanId = id;
            Name = name;
        }

        [JsonProperty("humanId")]
        public string HumanId { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    
    }
}
