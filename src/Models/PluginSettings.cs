using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Front.Plugin.Zavod.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace LormeDor.Front.Plugin.Zavod.Models
{
    /// <summary>
    /// Built from the application settings at startup. Any failure is logged together with the
    /// partly filled object and then rethrown.
    /// </summary>
    public class PluginSettings
    {
        public MicroserviceSettings Microservice { get; }
        public List<Voucher> Vouchers { get; set; }
        [JsonIgnore]
        public string UserPin { get; set; }
        public string PaymentTypeName { get; set; }

        public PluginSettings(PaymentProcessor paymentProcessor)
        {
            try
            {
                Microservice = new MicroserviceSettings();
                Vouchers = new List<Voucher>();
                UserPin = Settings.Default.pin;
                
                var paymentTypes = PluginContext.Operations.GetActivePaymentTypes(paymentProcessor);
                // The processor must have active payment types, and one of them must carry exactly
                // the name in Settings.Default.paymentTypeName.
                if (paymentTypes==null ||  paymentTypes.Count == 0)
                {
                    throw new Exception("Payment types are not configured in the back office. Create new external payment type by key '" + paymentProcessor.PaymentSystemName + "'");
                }
                
                PluginContext.Log.Info("PaymentTypes:");
                foreach (var paymentType in paymentTypes)
                {
                    PluginContext.Log.Info($"Name: '{paymentType.Name}'({paymentType.Id})");
                }
                
                var entryPaymentType = paymentTypes.FirstOrDefault(x => x.Name == Settings.Default.paymentTypeName);
                if (entryPaymentType == null)
                {
                    throw new Exception("Cannot finde payment type by name '" + Settings.Default.paymentTypeName + "'");
                }
                
                PaymentTypeName = entryPaymentType.Name;

                if (Settings.Default.vouchers.Count == 0)
                {
                    PluginContext.Log.Error("Config file does not contain voucher variables");
                }
                else
                {
                    var products = PluginContext.Operations.GetAllProducts();
                    
                    foreach (var voucher in Settings.Default.vouchers)
                    {
                        // Each entry is 'display name;type;barcode' with an optional fourth part
                        // naming another payment type, e.g. 'A;B;123' or 'A;B;123;C'. Fewer than
                        // three parts throws IndexOutOfRangeException and fails the whole
                        // constructor. Any count other than four uses only the first three parts.
                        var value = voucher.ToString().Split(';');
                        // Only each product's first barcode is compared, against the trimmed
                        // configured barcode.
                        var dish = products.FirstOrDefault(p => p.BarcodeContainers.FirstOrDefault()?.Barcode == value[2].Trim());
                        if (dish == null)
                        {
                            PluginContext.Log.Error("Voucher " + value[1] + " whith barcode \"" + value[2] +
                                                    "\" cannot finde dish in DB");
                        }
                        
                        if (value.Length == 4)
                        {
                            // A voucher whose dish was not found is still added, with Guid.Empty
                            // as its dish id.
                            Vouchers.Add(new Voucher(value[0].Trim(), value[1].Trim(), value[2].Trim(), dish?.Id ?? Guid.Empty, entryPaymentType.Name, entryPaymentType.Id, value[3].Trim()));
                        }
                        else
                        {
                            Vouchers.Add(new Voucher(value[0].Trim(), value[1].Trim(), value[2].Trim(), dish?.Id ?? Guid.Empty, entryPaymentType.Name, entryPaymentType.Id));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // UserPin is marked JsonIgnore, so the pin stays out of this log entry.
                PluginContext.Log.Error("The plugin config is invalid, there may be a problem with the payment type or with vouchers\n" 
                                        + e.Message + "\n"
                                        + JsonConvert.SerializeObject(this,Formatting.Indented));
                throw e;
            }
        }
    }
}
