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
        private readonly IShippingEasyService _shippingeasyService;
        private readonly IPluginService _pluginService;
        private readonly ILogger _logger;
        private readonly ShippingEasySettings _ShippingEasySettings;
        private bool IsDebugShowInfo;
        private readonly ZENDATRALogger _fnslogger;
        public ShippingEasyController(IShippingEasyService shippingeasyService,
                               IPluginService pluginService,
                               ILogger logger,
                               ShippingEasySettings shippingEasySettings)
        {

            _shippingeasyService = shippingeasyService;
            _pluginService = pluginService;
            _logger = logger;
            _ShippingEasySettings = shippingEasySettings;
            IsDebugShowInfo = _ShippingEasySettings.showDebugInfo;
            _fnslogger = new ZENDATRALogger(IsDebugShowInfo);
        }
        private async Task LogMessageAsync(string message)
        {
            if(IsDebugShowInfo)
                if (_fnslogger != null)
                    await _fnslogger.LogMessageAsync(message);
        }
        public async Task<IActionResult> IPNHandler()
        {
            if (!_ShippingEasySettings.Enabled)
                return Ok();

            var pluginDescriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName);
            if (pluginDescriptor == null || !pluginDescriptor.Installed)
                throw new NopException("Plugin cannot be loaded");

            var requestBody = "";
            try
            {
                using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    // Read the stream to a string
                    requestBody = await reader.ReadToEndAsync();
                }
                string queryString = Request.QueryString.ToString();

                string _apiSecret = _ShippingEasySettings.ApiSecret;
                string httpMethod = Request.Method;
                string path = Request.Path;

                if (IsDebugShowInfo)
                {
                    StringBuilder sbDebug = new StringBuilder();

                    sbDebug.AppendLine("IsIPNCall");
                    sbDebug.AppendLine("method: " + httpMethod);
                    sbDebug.AppendLine("Path: " + path);
                    sbDebug.AppendLine("queryString: " + queryString);
                    sbDebug.AppendLine("body: " + requestBody);
                    await LogMessageAsync(sbDebug.ToString());
                }

                if ((String.IsNullOrEmpty(requestBody)||String.IsNullOrEmpty(queryString)))
                {
                    if (IsDebugShowInfo)
                    {
                        await LogMessageAsync("Not Shipping Call");
                    }                        
                    return Ok();
                }

                //remove single quotes around the request body and the leading question mark of the query string
                int startIndex = 0;
                int endIndex = 0;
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
                Authenticator authenticator = new Authenticator(_apiSecret);

                // Returns true if the request is verified as being sent from ShippingEasy and false otherwise. The body and query strings
                // are parameters obtained from your web framework based on the incoming request.
                if (!authenticator.Verify(httpMethod, path, queryString, requestBody))
                {
                    if (IsDebugShowInfo)
                    {
                        var queryparams = Regex.Matches(queryString, @"([^=&]+)=((['""])(.+?)\3|([^& ]+))")
                        .Cast<Match>().GroupBy(x => x.Groups[1].Value).ToDictionary(g => g.Key, g => g.Last().Groups[4].Success ? g.Last().Groups[4].Value : g.Last().Groups[5].Value);

                        StringBuilder sbDebug = new StringBuilder();
                        sbDebug.AppendLine("--------------------------------");
                        if (queryparams.ContainsKey("x-se-signature"))
                        {
                            string ShippingEasyHash = queryparams["x-se-signature"];

                            var sign = new Signature(_apiSecret, httpMethod, path, queryparams, requestBody);

                            sbDebug.AppendLine("ShippingEasy Hash: " + ShippingEasyHash);
                            sbDebug.AppendLine("Generated Hash: " + sign.ToString());
                            sbDebug.AppendLine("--------------------------------");
                            sbDebug.AppendLine("ShippingEasy Value: " + sign.ToPlainTextString());
                        }
                        await LogMessageAsync(sbDebug.ToString());
                    }
                    await _logger.ErrorAsync("ShippingEasy verification failed.");
                    return Ok();
                }
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync("ShippingEasy verification failed.", exc);
                if (IsDebugShowInfo)
                    await LogMessageAsync(string.Format("ShippingEasy verification failed. {0}", exc.Message));
                return Ok();
            }
            if (IsDebugShowInfo)
            {
                await LogMessageAsync("ShippingEasy verification passed.");
            }
            await _shippingeasyService.ShipmentNotificationAsync(requestBody);
            return Ok();
        }
    }
}
