/*
 * Entity holding one keyed agent setting with its type, caption, optional value and sensitivity
 * flag.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace ObmeNo.Models.Data;

/// <summary>
/// A second row with an existing AttributeKey is rejected by this unique index.
/// </summary>
[Index(nameof(AttributeKey), IsUnique = true)]
public class AgentVariable
{
    public int Id { get; set; }
    public required string AttributeKey { get; set; }
    public required string TypeName { get; set; }
    public required string Caption { get; set; }
    public string? Value { get; set; }
    public bool IsSensitive { get; set; }
    public DateTime? LastModifiedAt { get; set; }
}
