/*
 * Stores one SIP session's JSON state; a unique index allows each SipCallId once per connector,
 * and another index covers connector and position.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace ObmeNo.Models.Data;

[Index(nameof(ConnectorId), nameof(SipCallId), IsUnique = true)]
[Index(nameof(ConnectorId), nameof(PositionId))]
public class PelvirelSipSessionState
{
    public int Id { get; set; }
    public required int ConnectorId { get; set; }
    public required string SipCallId { get; set; }
    public string? PositionId { get; set; }
    public string? CallStatus { get; set; }
    public required string Json { get; set; }
}
