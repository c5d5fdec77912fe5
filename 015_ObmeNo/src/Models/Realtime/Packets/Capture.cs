using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeNo.Models.Realtime.Packets
{
}
