/*
 * Adds a plugin warning to the admin system warnings list when the plugin is enabled. It checks a
 * TestDataPlugin instance and picks a localized message for the expired state or, failing that,
 * for the not-registered state; when neither applies, no warning is added.
 */
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.ShippingEasyCom
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        private readonly ILocalizationService _localizationService;
        private readonly ShippingEasySettings _shippingEasySettings;

        public SystemWarningCreatedEventConsumer(ILocalizationService localizationService, ShippingEasySettings shippingEasySettings)
        {
            _localizationService = localizationService;
            _shippingEasySettings = shippingEasySettings;
        }

        /// <summary>
        /// Handle the SystemWarningCreatedEvent event
        /// </summary>
        /// <param name="eventMessage">The event object.</param>
        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            // A disabled plugin adds no warnings, even when it is expired or unregistered.
            if (!_shippingEasySettings.Enabled)
                return;

            var systemWarningMsg = "";

            TestDataPlugin tdp = new TestDataPlugin();
            // The expired check comes first, so an instance that is both expired and unregistered
            // shows only the expiry message.
            if (tdp.IsExpired)
            {
                systemWarningMsg = await _localizationService.GetResourceAsync("Enums.ShippingEasy.Core.Domain.SystemWarning.AvaraxPluginExpired");
            }
            else if(!tdp.IsRegisted)
            {
                systemWarningMsg = await _localizationService.GetResourceAsync("Enums.ShippingEasy.Core.Domain.SystemWarning.AvaraxCustomerNotRegistered");
            }
            
            // An empty message means neither condition held, or the resource lookup returned
            // nothing, so no entry is added.
            if (string.IsNullOrEmpty(systemWarningMsg))
                return;

            // The text is prefixed with the plugin's system name, and DontEncode true makes the
            // admin page render it without HTML encoding.
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = $"{PluginLog.SystemName} {systemWarningMsg}",
                DontEncode = true
            });
        }
    }
}
