/*
 * Entity for a connector, holding only its key and active flag.
 */
using Newtonsoft.Json;

namespace ObmeNo.Models.Data;

public class Connector
{
    public int Id { get; set; }
    public bool IsActive { get; set; }
}
