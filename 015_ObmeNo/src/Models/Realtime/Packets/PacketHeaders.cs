using ObmeNo.Models.SchemaDiscovery;
using System.Text.Json.Serialization;

namespace ObmeNo.Models.Realtime.Packets
{
}
