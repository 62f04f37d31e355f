/*
 * Row type for the DiscoveryConfiguration table, holding a discovery address and port with the
 * minimum and maximum time to wait for responses.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using JetBrains.Annotations;

namespace Evvovik.Discovery.Sql
{
    [Table("DiscoveryConfiguration")]
    public class DiscoveryConfigurationData
    {
        /// <summary>
        /// UsedImplicitly marks the key as set by EF Core rather than by code here.
        /// </summary>
        [UsedImplicitly, Key]
        public Guid UniqueId { get; set; }

        public string Address { get; set; }

        public int Port { get; set; }

        public TimeSpan MinResponseWaitTime { get; set; }

        public TimeSpan MaxResponseWaitTime { get; set; }
    }
}
