/*
 * Appends timestamped debug lines to a single log file under the content root's App_Data, and can
 * read back or delete that file. Whether anything is written is fixed when the logger is built,
 * and a process-wide semaphore serializes appends.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.ShippingEasyCom
{
    /// <summary>
    /// Debug log of the plugin, a text file under App_Data/{PluginLog.Folder}
    /// </summary>
    public class ZENDATRALogger
    {
        #region Fields

        /// <summary>
        /// This is static, so every logger instance shares it and concurrent appends to the file
        /// run one at a time.
        /// </summary>
        private static readonly SemaphoreSlim _locker = new(1, 1);
        private readonly bool _showDebugInfo;
        private readonly string _filePath;

        #endregion

        #region Ctor

        public ZENDATRALogger(bool showDebugInfo)
        {
            _showDebugInfo = showDebugInfo;
            // Falls back to the application base directory when the engine yields no web host
            // environment.
            var root = EngineContext.Current.Resolve<IWebHostEnvironment>()?.ContentRootPath ?? AppContext.BaseDirectory;
            _filePath = Path.Combine(root, "App_Data", PluginLog.Folder, GetFileName());
        }

        #endregion

        #region Methods

        public string GetFileName()
        {
            return $"{PluginLog.SystemName2}.log";
        }

        public async Task LogMessageAsync(string message)
        {
            // A disabled logger returns before even creating the folder.
            if (!_showDebugInfo)
                return;

            await _locker.WaitAsync();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                await File.AppendAllTextAsync(_filePath, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC {message}{Environment.NewLine}");
            }
            finally
            {
                _locker.Release();
            }
        }

        public void ClearLogFile()
        {
            if (File.Exists(_filePath))
                File.Delete(_filePath);
        }

        public async Task<byte[]> ReadAllBytesAsync()
        {
            // Gives null, not an empty array, when the file does not exist.
            return File.Exists(_filePath) ? await File.ReadAllBytesAsync(_filePath) : null;
        }

        #endregion
    }
}
