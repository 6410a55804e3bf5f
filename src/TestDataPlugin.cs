/*
 * Works out the plugin's license state. It reads a key from settings under PluginLog.SystemName3
 * and compares it with a code derived by XOR from each store URL and, failing that, from the
 * current host, then sets IsRegisted, IsExpired, StoreUrl and ErrorMessage. Keys that start with
 * "lc" can carry an encoded date that is checked against NopCommerceReleaseDate and then mixed
 * into the compared code. The constructor computes the state at once.
 */
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Stores;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.ShippingEasyCom
{
    public class TestDataPlugin
    {
        public string ErrorMessage = "";
        private string _licenseKey;
        public string StoreUrl;
        public bool IsRegisted;
        public bool IsExpired;

        public TestDataPlugin()
        {
            // Blocks on the async refresh, so the object is fully evaluated when construction
            // returns; an exception from the refresh surfaces wrapped in an AggregateException.
            RefreshRegisterAsync().Wait();
        }

        /// <summary>
        /// Refresh register status
        /// </summary>
        public async Task RefreshRegisterAsync()
        {
            // Resets every output first, so a repeated refresh carries over nothing from an
            // earlier result.
            StoreUrl = "";
            IsRegisted = false;
            IsExpired = false;
            ErrorMessage = "";

            var settingService = EngineContext.Current.Resolve<ISettingService>();
            if (settingService == null)
            {
                return;
            }

            _licenseKey = await settingService.GetSettingByKeyAsync<string>(PluginLog.SystemName3);
            // A null or blank setting is normalized so the Trim and the comparisons below cannot
            // throw.
            if (string.IsNullOrWhiteSpace(_licenseKey))
            {
                _licenseKey = "";
            }

            _licenseKey = _licenseKey.Trim();

            // These two fixed keys end the refresh straight after the reset, leaving IsRegisted
            // false, with no hash check.
            if (_licenseKey.Equals("dis@pb,ec") || _licenseKey.Equals("dedic@sblm"))
            {
                return;
            }

            await CalcAsync();
        }

        private string Get_Url_Without_Protocol(string url)
        {
            url = (url ?? "").Trim().ToLower();
            if (url.StartsWith("/"))
            {
                url = url.Substring(1);
            }

            url = url.Replace("http://", "").Replace("https://", "");
            if (url.EndsWith("/"))
            {
                url = url.Substring(0, url.Length - 1);
            }

            if (url.StartsWith("www."))
            {
                url = url.Substring(4, url.Length - 4);
            }

            if (string.IsNullOrEmpty(url))
            {
                url = "";
            }

            return url.Trim();
        }

        /// <summary>
        /// Starts with the whole key as the code to match and an empty date part, and replaces both
        /// only when an "lc" key yields a valid, unexpired date.
        /// </summary>
        private async Task CalcAsync()
        {
            var storeSvc = EngineContext.Current.Resolve<IStoreService>();
            var stores = await storeSvc.GetAllStoresAsync();

            #region Decode new version

            string key = _licenseKey,
                expireDateString = "";

            // Layout of such keys: characters 2–3, 4–5 and 6–9 are numeric day, month and year
            // fields, characters 10–11 a marker, and the rest the code to match.
            if (!string.IsNullOrWhiteSpace(key) &&
                key.StartsWith("lc") &&
                key.Length >= 12)
            {
                var ddMMyyyy_RootOrDevelop = key.Substring(10, 2);
                if (ddMMyyyy_RootOrDevelop.Equals("dske") ||
                    ddMMyyyy_RootOrDevelop.Equals("fbfvd"))
                {
                    // A field that fails to parse gives code 1001, and a zero field gives code
                    // 1002.
                    if (!(int.TryParse(key.Substring(2, 2), out int day) &&
                             int.TryParse(key.Substring(4, 2), out int month) &&
                             int.TryParse(key.Substring(6, 4), out int year)))
                    {
                        IsRegisted = false;
                        ErrorMessage = "1001";
                    }
                    else if (day == 0 || month == 0 || year == 0)
                    {
                        IsRegisted = false;
                        ErrorMessage = "1002";
                    }
                    else
                    {
                        // Each field is stored shifted by a fixed amount, which is subtracted here
                        // before the date is built.
                        day = day - 36;
                        month = month - 32;
                        year = year - 4136;

                        DateTime? dateExpire = null;
                        // The DateTime constructor throws for an impossible combination, such as a
                        // resulting month of 13; the catch leaves the value null, which gives code
                        // 1003.
                        try
                        {
                            dateExpire = new DateTime(year, month, day);
                        }
                        catch
                        {
                            // ignored
                        }

                        if (!dateExpire.HasValue)
                        {
                            ErrorMessage = "1003";
                            IsRegisted = false;
                        }
                        else
                        {
                            var dateReleaseExpiredDate = dateExpire.Value;

                            #region Check the new version only for version or older version

                            // The key date is allowed one year plus two days; if that still falls
                            // before NopCommerceReleaseDate, the key counts as expired with code
                            // 1005.
                            dateReleaseExpiredDate = dateReleaseExpiredDate.AddYears(1);
                            if (dateReleaseExpiredDate.AddDays(2) < PluginLog.NopCommerceReleaseDate)
                            {
                                ErrorMessage = "1005";
                                IsRegisted = false;
                                IsExpired = true;
                            }
                            else
                            {
                                //All store
                                if (ddMMyyyy_RootOrDevelop.Equals("fbfvd"))
                                {
                                    IsRegisted = true;
                                    var first = stores.FirstOrDefault();
                                    if (first != null)
                                    {
                                        if (!string.IsNullOrWhiteSpace(first.Url))
                                        {
                                            StoreUrl = first.Url;
                                            return;
                                        }
                                    }
                                }

                                // The characters after the 12-character prefix become the code to
                                // match, and the decoded date, as yyyyMMdd, becomes the prefix of
                                // the XOR key.
                                key = key.Substring(12);
                                expireDateString = dateExpire.Value.ToString("yyyyMMdd");
                            }

                            #endregion
                        }
                    }
                }
            }

            // Stores with a blank URL are skipped; when no store matches, StoreUrl keeps the last
            // URL tried.
            foreach (var store in stores)
            {
                if (string.IsNullOrWhiteSpace(store.Url))
                {
                    continue;
                }

                StoreUrl = Get_Url_Without_Protocol(store.Url);
                if (IsValidHash(
                    StoreUrl.ToCharArray(),
                    key,
                    expireDateString))
                {
                    IsRegisted = true;
                    break;
                }
            }

            #endregion

            #region Check Host

            // Falls back to the host of the current request when no store URL matched.
            if (!IsRegisted)
            {
                var webHelper = EngineContext.Current.Resolve<IWebHelper>();
                string storeLocation = webHelper.GetStoreHost(false);

                StoreUrl = Get_Url_Without_Protocol(storeLocation);
                if (IsValidHash(
                    StoreUrl.ToCharArray(),
                    key,
                    expireDateString))
                {
                    IsRegisted = true;
                }
            }

            #endregion
        }

        /// <summary>
        /// Combines each host character with the key character at the same index, or with 'F' once
        /// the key runs out, and keeps only the last decimal digit of the result; for example 'a'
        /// (97) XOR 'S' (83) is 50, which gives '0'. The output has one digit per host character.
        /// </summary>
        private string XorChars(char[] hostChars, char[] keyChars)
        {
            var result = new StringBuilder();

            for (short i = 0; i < hostChars.Length; i++)
            {
                string xorValue;
                if (i < keyChars.Length)
                {
                    xorValue = (hostChars[i] ^ keyChars[i]) + "";
                }
                else
                {
                    xorValue = (hostChars[i] ^ 'F') + "";
                }

                result.Append(xorValue.Last());
            }

            return result.ToString();
        }

        /// <summary>
        /// Accepts the code if it matches the value built with either name suffix, comparing
        /// without regard to case.
        /// </summary>
        private bool IsValidHash(char[] cvHostName, string hashcode, string datePart)
        {
            //Plugin
            if ((XorChars(cvHostName, (datePart + PluginLog.SystemName2).ToCharArray()))
                .Equals(hashcode, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            //All Plugins
            if ((XorChars(cvHostName, (datePart + PluginLog.SystemName2All).ToCharArray()))
                .Equals(hashcode, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }
    }
}
