namespace ObmeNo.Models.SchemaDiscovery
{
    /// <summary>
    /// Connection details for a schema-discovery test or run. Credentials are used for the
    /// connection only and never returned.
    /// </summary>
    public class SchemaDiscoveryRequest
    {
        public SchemaDiscoveryEngine Engine { get; set; } = SchemaDiscoveryEngine.SqlServer;
        public string Host { get; set; } = string.Empty;
        public int? Port { get; set; }
        public string Database { get; set; } = string.Empty;
        public string? User { get; set; }
        public string? Password { get; set; }
        public bool IntegratedSecurity { get; set; }
    }

    public class SchemaDiscoveryResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public long ElapsedMs { get; set; }
        public List<Dictionary<string, object?>> DatabaseContext { get; set; } = new();
        public List<Dictionary<string, object?>> SolleviaTargetFields { get; set; } = new();
        public List<Dictionary<string, object?>> ScoredObjectSummary { get; set; } = new();
        public List<Dictionary<string, object?>> ColumnInventoryWithHints { get; set; } = new();
        public List<Dictionary<string, object?>> ForeignKeys { get; set; } = new();
        public List<Dictionary<string, object?>> IndexesOnCandidateObjects { get; set; } = new();
        public List<Dictionary<string, object?>> SampleTargetManifest { get; set; } = new();
        public List<Dictionary<string, object?>> Cp124LocationReadiness { get; set; } = new();
        public List<SampleResultSet> SampleResults { get; set; } = new();
    }

    /// <summary>One chunk-2 result set: "sample_rows" or "sample_error".</summary>
    public class SampleResultSet
    {
        public string Kind { get; set; } = string.Empty;
        public List<Dictionary<string, object?>> Rows { get; set; } = new();
        public int? SampleOrder { get; set; }
        public string? RoleGuess { get; set; }
        public string? SourceObject { get; set; }
    }

    public class SchemaDiscoveryConnectionTestResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public long ElapsedMs { get; set; }
    }

    public class SchemaDiscoveryScriptResponse
    {
        public string Chunk1Sql { get; set; } = string.Empty;
        public string Chunk2Sql { get; set; } = string.Empty;
    }

    public class SchemaDiscoveryUploadRequest
    {
        public long? TenantId { get; set; }
        public SchemaDiscoveryResult? Result { get; set; }
    }

    public class SchemaDiscoveryUploadResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
