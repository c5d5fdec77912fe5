/*
 * Lists how a CAD incident's call originated, with default enum numbering.
 */
using System.Text.Json.Serialization;

namespace ObmeNo.Models.CAD
{
    public enum CADIncidentCallSource
    {
        FIELD_INITIATED,
        EMERGENCY_CALL,
        NON_EMERGENCY_CALL
    }
}
