/*
 * Maps an employee lookup reply by personnel number: the id and the first, last and middle names,
 * each kept as a string.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Plugin.Zavod.Models.Zavod
{
    public class ResponseEmployeeByPersonalNumber
    {
        [JsonProperty("employeeId")]
        public string EmployeeId { get; set; }
        [JsonProperty("firstName")]
        public string FirstName { get; set; }
        [JsonProperty("lastName")]
        public string LastName { get; set; }
        [JsonProperty("midName")]
        public string MidName { get; set; }
    }
}
