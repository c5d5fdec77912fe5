/*
 * Synthetic CAD incident provider. The constructor reads generated.csv under a resource path with
 * CsvHelper, keys the rows by CoordinationId and splits each row's joined notes and units. Create
 * serves incidents from a queue; whenever the queue empties, it is refilled with one freshly
 * randomized incident per row in shuffled order. Supplement instead builds an incident from the
 * row matched to a synthetic event and times it from that event's phone pickup. Both paths stamp
 * new GUIDs for SysId and note ids on every call.
 */
using CsvHelper;
using ObmeNo.Models.CAD;
using System.Globalization;

namespace ObmeNo.Connectors.SyntheticData;

/// <summary>
/// Static container; the provider itself is the nested Cad class.
/// </summary>
internal static class Teitelbaum
{
    /// <summary>
    /// Bullion Deposit: Coordinated CAD blocks. Each incident has composable parts that
    /// correlate with its generated media: <see cref="CADIncidentRecord" />,
    /// <see cref="CADIncidentRecordNote">CADIncidentRecordNote</see>, and
    /// <see cref="CADIncidentResponder" />.
    /// </summary>
    public class Cad : ISyntheticDataProvider<CADIncidentRecord>
    {
        private string _resourcePath;
        private string _generatedPath;
        /// <summary>
        /// Supplies Supplement's pickup offset and is passed to every ToRandomizedIncident call
        /// made during a refill.
        /// </summary>
        private Random _rand = new();
        /// <summary>
        /// Each entry pairs a ready incident with the CoordinationId of its source row, and Create
        /// returns the two together.
        /// </summary>
        private Queue<(CADIncidentRecord incident, string coordinationId)> _queue = [];
        private Dictionary<string, string> _fileNames = [];
        /// <summary>
        /// Rows keyed by CoordinationId; InitIncidents fills this once and later code only reads
        /// it.
        /// </summary>
        private Dictionary<string, CadGenerated> _generated = [];

        /// <summary>
        /// Reads the CSV synchronously. A missing file, a duplicate CoordinationId or a unit entry
        /// without a comma throws here, so no instance is returned.
        /// </summary>
        public Cad(string resourcePath)
        {
            _resourcePath = resourcePath;
            _generatedPath = Path.Combine(_resourcePath, "generated.csv");
            InitIncidents();
            Console.WriteLine("TEITELBAUM --- initialized with gen path {0}", _generatedPath);
        }

        /// <summary>
        /// Refills only when the queue is empty. With three rows, calls one to three drain a
        /// shuffled pass and call four starts a new one; with no rows, the refill adds nothing and
        /// Dequeue throws InvalidOperationException.
        /// </summary>
        public (CADIncidentRecord item, string identifier) Create()
        {
            if (_queue.Count < 1)
            {
                EnqueueIncidents();
            }

            return _queue.Dequeue();
        }

        public CADIncidentRecord? Supplement(SyntheticEvent synth)
        {
            // Returns null when the event has no coordination id, has no phone, or carries an id
            // absent from the CSV rows.
            if (synth.CoordinationId is null || synth.Phone is null || !_generated.TryGetValue(synth.CoordinationId, out var gen))
            {
                return null;
            }

            var audio = synth.Phone;
            var ms = _rand.Next(2999) + 1; // make the CAD start time trail the start of the recording a few milliseconds, say
            // Next(2999) + 1 gives 1 to 2999 ms; with pickup 12:00:00.000 and a draw of 1500, the
            // CAD pickup is 12:00:01.500, and a null pickup leaves the time null.
            var time = audio.CallPickupTime?.AddMilliseconds(ms);

            // Number has one-second resolution, so two supplements within the same second share
            // it; SysId is a fresh GUID on each call and keeps incidents distinct.
            var incident = new CADIncidentRecord
            {
                Agency = gen.Agency,
                AgencyType = gen.AgencyType,
                CallerName = gen.CallerName,
                CallerNumber = gen.CallerNumber,
                CallPickupTime = time,
                CallPosition = gen.CallPosition,
                CallTakerName = gen.CallTakerName,
                IncidentType = gen.IncidentType,
                Number = $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}",
                SysId = $"{Guid.NewGuid()}",

                AdditionalContext = null,
                CallHangupTime = default(DateTime?),
                CallReceivedTime = default(DateTime?),
                CallSource = null,
                CallTakerId = null,
                CaseNumber = null,
                ClosedAt = default(DateTime?),
                DispatchQueueAt = default(DateTime?),
                Disposition = null,
                IncidentDate = default(DateTime?),
                InitialIncidentType = null,
                Latitude = null,
                Location = null,
                Longitude = null,
                Priority = null,
                RadioChannel = null,
                RelatedSysId = null,
                ResponseArea = null
            };


            // Notes are timed from the recording pickup, not the offset CAD time: three notes land
            // at pickup plus 1, 2 and 3 seconds, and a null pickup leaves every NoteAt null.
            var noteTime = audio.CallPickupTime;
            if (gen.Notes is not null)
            {
                foreach (var note in gen.Notes)
                {
                    noteTime = noteTime?.AddSeconds(1);
                    incident.Notes.Add(new CADIncidentRecordNote()
                    {
                        IncidentId = incident.SysId,
                        Note = note,
                        NoteId = $"{Guid.NewGuid()}",
                        NoteAt = noteTime,
                        NoteBy = incident.CallTakerName,
                    });
                }
            }

            if (gen.Units is not null)
            {
                // Each (unit, dispatcher) pair becomes a responder whose ResponderId, PersonnelId
                // and UnitName all repeat the unit name; ToRandomizedIncident instead gives
                // ResponderId a new GUID.
                foreach (var (unit, disp) in gen.Units)
                {
                    incident.Responders.Add(new CADIncidentResponder()
                    {
                        DispatchedBy = disp,
                        IncidentId = incident.SysId,
                        PersonnelId = unit,
                        ResponderId = unit,
                        UnitName = unit,

                        ArrivedAt = null,
                        DispatchedAt = null,
                        ClearedAt = null,
                        EnrouteAt = null
                    });
                }
            }

            return incident;
        }

        private void EnqueueIncidents()
        {
            // ToList randomizes every row before any is queued, and each pass builds new
            // incidents, so ids differ between passes over the same row.
            var incidents = _generated.Values.Shuffle()
                .Select(gen => (gen.ToRandomizedIncident(_rand), gen.CoordinationId))
                .ToList();

            foreach (var incident in incidents)
            {
                _queue.Enqueue(incident);
            }
        }

        private void InitIncidents()
        {
            using StreamReader sw = new(_generatedPath);
            using CsvReader csv = new(sw, CultureInfo.InvariantCulture);
            // CsvHelper maps the columns onto CadGenerated properties, and ToDictionary throws
            // ArgumentException if two rows share a CoordinationId.
            _generated = csv.GetRecords<CadGenerated>()
                .ToDictionary(gen => gen.CoordinationId);

            foreach (var g in _generated.Values)
            {
                // Splitting on '|' drops pieces that are empty after trimming, so "a| |b " gives
                // ["a", "b"] and an empty column gives no notes.
                g.Notes = g.JoinedNotes.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var splitUnits = g.JoinedUnits.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                g.Units = splitUnits.Select(pair =>
                {
                    // Each pair splits on ',' without trimming: "r1,d1" gives (r1, d1), "r1, d1"
                    // keeps the space in " d1", text after a second comma is ignored, and an entry
                    // with no comma throws IndexOutOfRangeException.
                    var parts = pair.Split(',');
                    return (parts[0], parts[1]);
                })
                .ToArray();
            }
        }

        /// <summary>
        /// One CSV row; JoinedNotes and JoinedUnits come from the file, and InitIncidents fills
        /// Notes and Units afterwards.
        /// </summary>
        private class CadGenerated
        {
            public required string CoordinationId { get; set; }

            public required string IncidentType { get; set; }
            public required string CallerName { get; set; }
            public required string CallerNumber { get; set; }
            public required string AgencyType { get; set; }
            public required string Agency { get; set; }
            public required string CallPosition { get; set; }
            public required string CallTakerName { get; set; }
            public required string MediaKind { get; set; }

            /// <summary>
            /// Raw notes string
            ///   New|Notes|How|They|Separated
            /// </summary>
            public required string JoinedNotes { get; set; }
            /// <summary>
            /// Raw responders string, with a necessary level of redundancy I'm afraid
            ///   responder_1,dispatcher_1|responder_2,dispatcher_1
            /// </summary>
            public required string JoinedUnits { get; set; }

            /// <summary>
            /// Destringified notes version of <see cref="JoinedNotes"/>
            /// </summary>
            public string[]? Notes { get; set; }
            /// <summary>
            /// Destringified responders version of <see cref="JoinedUnits"/>
            /// </summary>
            public (string responder, string dispatcher)[]? Units { get; set; }

            /// <summary>
            /// Builds a fresh incident timed back from the current time rather than from any
            /// recording.
            /// </summary>
            public CADIncidentRecord ToRandomizedIncident(Random? rng = null)
            {
                // A null generator gets a new Random for this call only.
                if (rng is null)
                {
                    rng = new Random();
                }
                // Next(3000) gives 0 to 2999, applied as seconds: a draw of 600 puts the pickup 10
                // minutes before now, and the largest draw puts it about 50 minutes before.
                var ms = rng.Next(3000);
                DateTime? time = DateTime.UtcNow.AddSeconds(-ms);

                // Number adds seven fractional-second digits, a finer stamp than Supplement's
                // whole-second Number.
                var incident = new CADIncidentRecord
                {
                    Agency = Agency,
                    AgencyType = AgencyType,
                    CallerName = CallerName,
                    CallerNumber = CallerNumber,
                    CallPickupTime = time,
                    CallPosition = CallPosition,
                    CallTakerName = CallTakerName,
                    IncidentType = IncidentType,
                    Number = $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss-fffffff}",
                    SysId = $"{Guid.NewGuid()}",

                    AdditionalContext = null,
                    CallHangupTime = default(DateTime?),
                    CallReceivedTime = default(DateTime?),
                    CallSource = null,
                    CallTakerId = null,
                    CaseNumber = null,
                    ClosedAt = default(DateTime?),
                    DispatchQueueAt = default(DateTime?),
                    Disposition = null,
                    IncidentDate = default(DateTime?),
                    InitialIncidentType = null,
                    Latitude = null,
                    Location = null,
                    Longitude = null,
                    Priority = null,
                    RadioChannel = null,
                    RelatedSysId = null,
                    ResponseArea = null
                };

                // Notes start one second after pickup and advance one second each, all authored by
                // the call taker.
                var noteTime = time;
                if (Notes is not null)
                {
                    foreach (var note in Notes)
                    {
                        noteTime = noteTime?.AddSeconds(1);
                        incident.Notes.Add(new CADIncidentRecordNote()
                        {
                            IncidentId = incident.SysId,
                            Note = note,
                            NoteId = $"{Guid.NewGuid()}",
                            NoteAt = noteTime,
                            NoteBy = CallTakerName
                        });
                    }
                }

                if (Units is not null)
                {
                    // ResponderId is a new GUID per responder, so the same unit on two incidents
                    // gets two different ids, while PersonnelId and UnitName keep the unit name.
                    foreach (var (unit, disp) in Units)
                    {
                        incident.Responders.Add(new CADIncidentResponder
                        {
                            DispatchedBy = disp,
                            IncidentId = incident.SysId,
                            PersonnelId = unit,
                            ResponderId = $"{Guid.NewGuid()}",
                            UnitName = unit,

                            ArrivedAt = null,
                            DispatchedAt = null,
                            ClearedAt = null,
                            EnrouteAt = null
                        });
                    }
                }

                return incident;
            }
        }
    }
}
