/*
 * Calls a microservice at the configured URL over HTTPS with Basic authentication to find
 * employees by card or personal number, list and create meal tickets, and write a ticket off
 * against an order. Every call wraps its request in RequestRootEntity, serializes it to JSON and
 * goes through SendReuestAsync, which turns timeouts and HTTP errors into a string starting with
 * "RequestError:" instead of throwing. The synchronous methods block on the task result, check for
 * that prefix, read the "response" array or "status" field, and return null or false on any
 * failure, keeping the message in ZavodPlugin.ErrorString. The write-off instead reports failure
 * by throwing PaymentActionCancelledException.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Globalization;
using Newtonsoft.Json;
using System;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using System.Security.Cryptography.X509Certificates;

namespace LormeDor.Front.Plugin.Zavod.Models.Zavod
{
    public class ApiClient
    {
        public static ResponseEmployee GetEmploeeByCardNumber(string cardNumber)
        {
            try
            {
                // The card number is first converted to a pass id; a card number that is not valid
                // hexadecimal throws here and ends in the catch below, returning null.
                string result = SendReuestAsync("/microservice/v1/pass", JsonConvert.SerializeObject(new RequestRootEntity(new RequestEmployeeByPassId(GetPassIdFromCardNumber(cardNumber))))).Result;
                if (!String.IsNullOrEmpty(result))
                {
                    if (!result.Contains("RequestError:"))
                    {
                        // Only the first employee in the response array is used; an empty array
                        // falls through to return null.
                        var employee = JObject.Parse(result)["response"].Value<JArray>().ToObject<List<ResponseEmployee>>().FirstOrDefault();
                        if (employee != null)
                        {
                            return employee;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error {ex}");
                ZavodPlugin.ErrorString = ex.Message;
            }

            return null;
        }

        public static ResponseEmployee GetEmploeeByPersonalNumber(int personalNumber)
        {
            try
            {
                string result = SendReuestAsync("/microservice/v1/employee", JsonConvert.SerializeObject(new RequestRootEntity(new RequestEmployeeByPersonalNumber(personalNumber)))).Result;
                if (!String.IsNullOrEmpty(result))
                {
                    if (!result.Contains("RequestError:"))
                    {
                        var employee = JObject.Parse(result)["response"].Value<JArray>().ToObject<List<ResponseEmployeeByPersonalNumber>>().FirstOrDefault();
                        if (employee != null)
                        {
                            // Last, first and middle name are joined with spaces into the single
                            // name that ResponseEmployee carries.
                            return new ResponseEmployee(employee.EmployeeId, $"{employee.LastName} {employee.FirstName} {employee.MidName}");
                        }
                        else
                        {
                            PluginContext.Log.Error($"Employee is null");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error {ex}");
                ZavodPlugin.ErrorString = ex.Message;
            }

            return null;
        }

        public static List<ResponseVoucher> GetVouchers(int employeeId)
        {
            try
            {
                string result = SendReuestAsync("/microservice/v1/mealTicket", JsonConvert.SerializeObject(new RequestRootEntity(new RequestVoucher(employeeId)))).Result;
                if (!String.IsNullOrEmpty(result))
                {
                    if (!result.Contains("RequestError:"))
                    {
                        // An empty array gives an empty list while any failure gives null, so
                        // callers can tell no tickets apart from no answer.
                        return JObject.Parse(result)["response"].Value<JArray>().ToObject<List<ResponseVoucher>>();
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error {ex}");
                ZavodPlugin.ErrorString = ex.Message;
            }

            return null;
        }

        public static bool CreateVoucher(int employeeId, string type)
        {
            try
            {
                string result = SendReuestAsync("/microservice/v1/mealTicket", JsonConvert.SerializeObject(new RequestRootEntity(new RequestCreateVoucher(employeeId, type))), "POST").Result;
                // Success means no transport error and a status other than "error"; nothing else
                // in the response body is read.
                return !result.Contains("RequestError:") && JObject.Parse(result)["status"].Value<string>() != "error";
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error {ex}");
                ZavodPlugin.ErrorString = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Unlike the lookups this method has no catch: a transport error or an "error" status
        /// throws PaymentActionCancelledException, and JSON parsing errors propagate to the caller
        /// unchanged.
        /// </summary>
        public static async Task  WrightOffVoucher(ResponseVoucher voucher, int orderNumber, Guid orderId)
        {
            string response = await SendReuestAsync("/microservice/v1/mealTicket", JsonConvert.SerializeObject(new RequestRootEntity(new RequestUseVouchers(voucher, orderNumber))), "PATCH");
            if (!response.Contains("RequestError:"))
            {
                JObject json = JObject.Parse(response);
                var status = json["status"].Value<string>();
                if (status == "error")
                {
                    // The service's description text is kept in ZavodPlugin.ErrorString as well as
                    // written to the log.
                    var error = json["description"].Value<string>();
                    ZavodPlugin.ErrorString = error;
                    PluginContext.Log.Error($"Write-off was error  - order {orderNumber} ({orderId})- ticket id {voucher.TicketId} status \"{status}\" description \"{error}\" \n{response}");
                    throw new PaymentActionCancelledException();
                }
                else
                {
                    PluginContext.Log.Info($"Write-off was successful - order {orderNumber} ({orderId}) - ticket id {voucher.TicketId} status \"{status}\"\n{response}");
                }
            }
            else
            {
                PluginContext.Log.Error($"Write-off was error - order {orderNumber} ({orderId})- ticket id {voucher.TicketId} \n{response}");
                throw new PaymentActionCancelledException();
            }
        }

        private static string GetBasicAuth()
        {
            // Standard Basic scheme: user name and password joined by a colon, encoded as
            // ISO-8859-1 bytes, then Base64.
            return "Basic " + Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(ZavodPlugin.Settings.Microservice.AuthUserName + ":" + ZavodPlugin.Settings.Microservice.AuthPass));
        }

        private static string GetPassIdFromCardNumber(string cardNumber)
        {
            const long convertionBase = 65536L;
            const long convertionAdditional = 2882303761517117440L;
            // Reads the card number as hexadecimal, multiplies by 65536 (a 16-bit left shift) and
            // adds a fixed offset; for card "1A" the product is 26 * 65536 = 1703936 before the
            // offset. The result is returned as lowercase hex without a prefix.
            long result = long.Parse(cardNumber, NumberStyles.HexNumber) * convertionBase + convertionAdditional;
            return Convert.ToString(result, 16);
        }

        private static async Task<string> SendReuestAsync(string urlAdditionalSting, string json, string method = "GET")
        {
            try
            {
                // The callback accepts the server certificate only when validation reported no SSL
                // policy errors.
                var handler = new WinHttpHandler
                {
                    ServerCertificateValidationCallback = (HttpRequestMessage sender, X509Certificate2 certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
                };

                Uri uri = new Uri(ZavodPlugin.Settings.Microservice.URL + urlAdditionalSting);
                // A new handler and client are built for each call; the timeout is read from
                // settings in seconds and, when exceeded, surfaces as the TaskCanceledException
                // handled below.
                HttpClient client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(ZavodPlugin.Settings.Microservice.ApiRequestTimeOut) };

                var auth = GetBasicAuth();

                if (ZavodPlugin.Settings.Microservice.ApiRequestsLogging)
                {
                    // The body is already a JSON string and goes through SerializeObject again, so
                    // the log shows it quoted and escaped.
                    PluginContext.Log.Info($"Request =>=>=> '{method} - {ZavodPlugin.Settings.Microservice.URL + urlAdditionalSting}'\n{JsonConvert.SerializeObject(json)}");
                }

                // The JSON body is attached for every method, including the default GET used by
                // the lookups.
                var request = new HttpRequestMessage()
                {
                    Method = new HttpMethod(method),
                    RequestUri = uri,
                    Content = new StringContent(json, Encoding.UTF8, "application/json"),
                };

                client.DefaultRequestHeaders.Add("Authorization", auth);

                var response = await client.SendAsync(request);

                // A non-success status is only logged; the body is still read and returned, so
                // callers judge the outcome from its content.
                if (!response.IsSuccessStatusCode)
                {
                    PluginContext.Log.Error($"Bad request({response.StatusCode})");
                }
                string res = await response.Content.ReadAsStringAsync();

                if (ZavodPlugin.Settings.Microservice.ApiRequestsLogging)
                {
                    PluginContext.Log.Info($"Response <=<=<= 'StatusCode '{response.StatusCode}'\n'{res}'");
                }

                return res;
            }
            catch (TaskCanceledException ex)
            {
                ZavodPlugin.ErrorString = $"Ошибка: Таймаут ожидания ответа от сервера({ZavodPlugin.Settings.Microservice.ApiRequestTimeOut})";
                PluginContext.Log.Error($"{ZavodPlugin.ErrorString}\n{ex}");
                // Failures come back as a string with the "RequestError:" prefix that every caller
                // checks; exception types other than these two are not caught here and reach the
                // caller.
                return "RequestError: \n" + ZavodPlugin.ErrorString;
            }
            catch (HttpRequestException ex)
            {
                PluginContext.Log.Error($"{ex}");
                ZavodPlugin.ErrorString = ex.Message;
                return "RequestError: \n" + ex.Message;
            }
        }
    }
}
