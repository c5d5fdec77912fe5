using Serilog;
using SolleVia.Location.Runtime;
using ObmeNo.Connectors.SIPY.ViperFeed;

namespace ObmeNo.Connectors.SIPY.Services;

#region ParkedLegCdrView

/// <summary>Protected keep view retaining the reassembled parked leg.</summary>
internal sealed record ParkedLegCdrView(ViperParkRecord Park, bool OutcomeReady);

#endregion
