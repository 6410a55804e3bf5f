/*
 * Receives ShippingEasy shipment callbacks. IPNHandler reads the raw body and query string, trims
 * them, and checks the signature with the ShippingEasy Authenticator before passing the body to
 * IShippingEasyService.ShipmentNotificationAsync. Disabled settings, missing input, failed
 * verification and errors while reading or verifying all answer 200 OK, while a missing or
 * uninstalled plugin throws. The debug flag comes from settings once per controller instance and
 * gates the extra ZENDATRALogger output and the signature diagnostics. Failures are always written
 * to the nopCommerce logger.
 */
using ShippingEasy;
using MelveVo.Plugin.Misc.ShippingEasyCom.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Web.Controllers;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.ShippingEasyCom.Controllers
{
    public class ShippingEasyController : BasePublicController
    {
        private readonly IShippingEasyService _shippingEasyService;
        private readonly IPluginService _pluginService;
        private readonly ILogger _logger;
        private readonly ShippingEasySettings _shippingEasySettings;
        /// <summary>
        /// Read once in the constructor, so every debug check in this instance uses the same value.
        /// </summary>
        private bool _showDebugInfo;
        private readonly ZENDATRALogger _fnslogger;
        public ShippingEasyController(IShippingEasyService shippingEasyService,
                               IPluginService pluginService,
                               ILogger logger,
                               ShippingEasySettings shippingEasySettings)
        {

            _shippingEasyService = shippingEasyService;
            _pluginService = pluginService;
            _logger = logger;
            _shippingEasySettings = shippingEasySettings;
            _showDebugInfo = _shippingEasySettings.showDebugInfo;
            _fnslogger = new ZENDATRALogger(_showDebugInfo);
        }
        /// <summary>
        /// Writes only when debug is on and the logger exists; most callers also test the flag, so
        /// the inner check is a second guard.
        /// </summary>
        private async Task LogMessageAsync(string message)
        {
            if(_showDebugInfo)
                if (_fnslogger != null)
                    await _fnslogger.LogMessageAsync(message);
        }
        public async Task<IActionResult> IPNHandler()
        {
            // When the plugin is disabled, the call is acknowledged without reading or verifying
            // anything.
            if (!_shippingEasySettings.Enabled)
                return Ok();

            var pluginDescriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName);
            if (pluginDescriptor == null || !pluginDescriptor.Installed)
                throw new NopException("Plugin cannot be loaded");

            var requestBody = "";
            try
            {
                // The body stream is read once, before verification, because the same string feeds
                // both the signature check and the shipment notification.
                using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    // Read the stream to a string
                    requestBody = await reader.ReadToEndAsync();
                }
                // In ASP.NET Core this string includes the leading "?", which is stripped below
                // before verification, and it is empty when there is no query.
                string queryString = Request.QueryString.ToString();

                string apiSecret = _shippingEasySettings.ApiSecret;
                string httpMethod = Request.Method;
                string path = Request.Path;

                if (_showDebugInfo)
                {
                    StringBuilder sbDebug = new StringBuilder();

                    sbDebug.AppendLine("IsIPNCall");
                    sbDebug.AppendLine("method: " + httpMethod);
                    sbDebug.AppendLine("Path: " + path);
                    sbDebug.AppendLine("queryString: " + queryString);
                    sbDebug.AppendLine("body: " + requestBody);
                    await LogMessageAsync(sbDebug.ToString());
                }

                // A request without both a body and a query string cannot be verified here, so it
                // is logged as not a shipping call and acknowledged.
                if ((String.IsNullOrEmpty(requestBody)||String.IsNullOrEmpty(queryString)))
                {
                    if (_showDebugInfo)
                    {
                        await LogMessageAsync("Not Shipping Call");
                    }                        
                    return Ok();
                }

                //remove single quotes around the request body and the leading question mark of the query string
                int startIndex = 0;
                int endIndex = 0;
                // For example, the body "'{}'" of length 4 gives startIndex 1 and endIndex 3, so
                // Substring(1, 2) yields "{}"; a body with only a trailing quote keeps startIndex
                // 0 and loses just its last character.
                if (requestBody.StartsWith("'"))
                    startIndex = 1;
                if (requestBody.EndsWith("'"))
                    endIndex = requestBody.Length - 1;
                if ((startIndex != 0) || (endIndex != 0))
                    requestBody = requestBody.Substring(startIndex, endIndex - startIndex);
                if(queryString.StartsWith("?"))
                {
                    queryString = queryString.Substring(1);
                }
                //' Create an authenticator with the given API secret key.
                Authenticator authenticator = new Authenticator(apiSecret);

                // Returns true if the request is verified as being sent from ShippingEasy and false otherwise. The body and query strings
                // are parameters obtained from your web framework based on the incoming request.
                if (!authenticator.Verify(httpMethod, path, queryString, requestBody))
                {
                    // This runs only in debug mode. It rebuilds the signature from the parsed
                    // query, so the received hash, the generated hash and the signature's
                    // plain-text form appear side by side in the log.
                    if (_showDebugInfo)
                    {
                        // Splits the query into key=value pairs. Quoted values are unwrapped
                        // through group 4, and unquoted runs are taken from group 5; when a key
                        // repeats, its last value is kept. For example, "a=1&x-se-signature='ab'"
                        // gives {a: "1", x-se-signature: "ab"}.
                        var queryparams = Regex.Matches(queryString, @"([^=&]+)=((['""])(.+?)\3|([^& ]+))")
                        .Cast<Match>().GroupBy(x => x.Groups[1].Value).ToDictionary(g => g.Key, g => g.Last().Groups[4].Success ? g.Last().Groups[4].Value : g.Last().Groups[5].Value);

                        StringBuilder sbDebug = new StringBuilder();
                        sbDebug.AppendLine("--------------------------------");
                        // If the query has no signature parameter, only the separator line is
                        // logged.
                        if (queryparams.ContainsKey("x-se-signature"))
                        {
                            string shippingEasyHash = queryparams["x-se-signature"];

                            var sign = new Signature(apiSecret, httpMethod, path, queryparams, requestBody);

                            sbDebug.AppendLine("ShippingEasy Hash: " + shippingEasyHash);
                            sbDebug.AppendLine("Generated Hash: " + sign.ToString());
                            sbDebug.AppendLine("--------------------------------");
                            sbDebug.AppendLine("ShippingEasy Value: " + sign.ToPlainTextString());
                        }
                        await LogMessageAsync(sbDebug.ToString());
                    }
                    // The failure is recorded in the main log even with debug off, yet the caller
                    // still receives 200 OK.
                    await _logger.ErrorAsync("ShippingEasy verification failed.");
                    return Ok();
                }
            }
            catch (Exception exc)
            {
                // Any error while reading, trimming or verifying ends here. It is logged with the
                // exception and acknowledged, and the shipment notification is skipped.
                await _logger.ErrorAsync("ShippingEasy verification failed.", exc);
                if (_showDebugInfo)
                    await LogMessageAsync(string.Format("ShippingEasy verification failed. {0}", exc.Message));
                return Ok();
            }
            if (_showDebugInfo)
            {
                await LogMessageAsync("ShippingEasy verification passed.");
            }
            // This call sits outside the try block, so an exception from the service is not caught
            // here; it is reached only after verification succeeds.
            await _shippingEasyService.ShipmentNotificationAsync(requestBody);
            return Ok();
        }
    }
}
