/*
 * Reads discovery settings from a JSON file through the public setters and keeps the path so the
 * file can later be deleted.
 */
using System;
using System.IO;
using System.Net;
using System.Text.Json;

namespace Evvovik.Discovery.Configuration
{
    public class JsonFileDiscoveryConfiguration : IDiscoveryConfiguration
    {
        private string _filePath;

        public static JsonFileDiscoveryConfiguration Load(string filePath)
        {
            var config = JsonSerializer.Deserialize<JsonFileDiscoveryConfiguration>(File.ReadAllText(filePath));
            // The path is set after deserializing because the serializer does not fill private
            // fields.
            config._filePath = filePath;
            return config;
        }

        /// <summary>
        /// Handlers are dropped, so this configuration never raises Changed.
        /// </summary>
        public event EventHandler<DiscoveryConfigurationEventArgs> Changed { add { } remove { } }

        public string Address { get; set; }

        public int Port { get; set; }

        /// <summary>
        /// The address is parsed on each read, so a bad Address throws here and not at load, and
        /// each read builds a new endpoint.
        /// </summary>
        public IPEndPoint Endpoint => new IPEndPoint(IPAddress.Parse(Address), Port);

        public TimeSpan MinResponseWaitTime { get; set; }

        public TimeSpan MaxResponseWaitTime { get; set; }

        public void DeleteConfigFile()
        {
            File.Delete(_filePath);
        }
    }
}
