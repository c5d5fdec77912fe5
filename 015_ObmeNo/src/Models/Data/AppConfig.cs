/*
 * Entity holding an application configuration row made of a name, a token and a numeric version,
 * all required.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace ObmeNo.Models.Data;

public class AppConfig
{
    public int Id { get; set; }
    [Required]
    public required string Name { get; set; }
    [Required]
    public required string Token { get; set; }
    [Required]
    public required long Version { get; set; }

}
