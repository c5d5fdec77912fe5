using System;
using Newtonsoft.Json.Linq;

namespace SolleVia.DataAgent.Workers.CST.Core
{
    /// <summary>
    /// How the incident's location was supplied and which of the two was used to create it.
    /// </summary>
    public enum IncidentLocationSource
    {
        /// <summary>
        /// The location came from the command's latitude and longitude.
        /// </summary>
        Coordinates,
        Address
    }

    public static class IncidentLocation
    {
        /// <summary>
        /// Creates the incident at the command's location, preferring its coordinates to its
        /// address whenever both are given.
        /// </summary>
        public static (int CadIncidentId, IncidentLocationSource Source) Create(CreateIncidentCommand command,
            Func<double, double, (string Address, string CallerLocation)> locateCoordinates,
            Func<string, string, int> create, Action<string> warn)
        {
            var hasAddress = !string.IsNullOrWhiteSpace(command.Address);
            // Coordinates are used only when both are given; a lone latitude or longitude is
            // ignored.
            if (command?.Latitude is double latitude && command.Longitude is double longitude)
            {
                var (address, callerLocation) = locateCoordinates(latitude, longitude);
                // The create callback returns 0 when CAD does not validate the location, and that
                // 0 sends the command on to the next option.
                var cadIncidentId = create(address, callerLocation);
                if (cadIncidentId != 0)
                    return (cadIncidentId, IncidentLocationSource.Coordinates);
                warn(hasAddress ? "coordinates_not_validated_trying_address" : "coordinates_not_validated");
            }
            if (hasAddress)
            {
                // No caller location is passed here: the create callback validates the address
                // against the command's own CallerLocation when given null.
                var cadIncidentId = create(command.Address, null);
                if (cadIncidentId != 0)
                    return (cadIncidentId, IncidentLocationSource.Address);
                warn("address_not_validated");
            }
            throw new CstSdkException("location_not_validated",
                "CAD found no exact match for the incident location, so it created no incident.");
        }
    }
}
