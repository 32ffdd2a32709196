/*
 * Reports an extender whose multicast group is close to its end address. It gives the group
 * address as a 32-bit number and the count of free addresses left.
 */
using Newtonsoft.Json;
using API.Interfaces;
using System;

namespace API.Services.Payload
{
    public class MulticastLimitReached : IMessagePayload
    {
        public string ExtenderId { get; set; }
        public UInt32 MulticastAddress { get; set; }
        public Int64 NumberOfFreeAddresses { get; set; }
        [JsonIgnoreAttribute] public string Event => "MulticastLimitReached";
    }
}
