/*
 * Defines the SQLite store for synthetic events through Entity Framework Core. The context places
 * its file in a folder under local application data, and New also creates the schema when the file
 * is absent. Each SyntheticEvent has an optional CAD incident record, whose notes and responders
 * live in their own related tables. Its phone and radio audio info and its three upload statuses
 * are owned types stored in the events table.
 */
using ObmeNo.Models.AppConnect.AudioRecording;
using ObmeNo.Models.CAD;


using System.IO;

using Microsoft.EntityFrameworkCore;


namespace ObmeNo.Connectors.SyntheticData;

public class SyntheticDataContext : DbContext
{
    // Configure tables
    public DbSet<SyntheticEvent> Events { get; set; }
   
    // Configure Database Path
    public string DbPath { get; }
    /// <summary>
    /// The constructor only works out the path and makes sure the folder exists; it does not create
    /// any tables, which is why New adds EnsureCreated.
    /// </summary>
    public SyntheticDataContext()
    {
        var folder = Environment.SpecialFolder.LocalApplicationData;
        var path = Environment.GetFolderPath(folder);
        var rootPath = Path.Join(path, "SolleViaDataAgent");
        Directory.CreateDirectory(rootPath);
        DbPath = Path.Join(rootPath, $"synthetic.db");
    }
    
    /// <summary>
    /// EnsureCreated builds the schema only when the database does not exist; it does not migrate
    /// an existing file, so model changes do not reach an older synthetic.db.
    /// </summary>
    public static SyntheticDataContext New()
    {
        var context = new SyntheticDataContext();
        context.Database.EnsureCreated();
        return context;
    }
    
    protected override void OnConfiguring(DbContextOptionsBuilder options)
        => options
            .UseSqlite($"Data Source={DbPath}");
    
    /// <summary>
    /// These keys are set explicitly because SysId, ResponderId and NoteId do not match EF's Id or
    /// type-name-plus-Id key convention.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CADIncidentRecord>().HasKey(c => c.SysId);
        modelBuilder.Entity<CADIncidentResponder>().HasKey(c => c.ResponderId);
        modelBuilder.Entity<CADIncidentRecordNote>().HasKey(c => c.NoteId);
        
        // Notes and responders are one-to-many children linked by their IncidentId column.
        modelBuilder.Entity<CADIncidentRecord>()
            .HasMany(c => c.Notes)
            .WithOne() // Note model has no navigation back to incident record
            .HasForeignKey(n => n.IncidentId);
        
        modelBuilder.Entity<CADIncidentRecord>()
            .HasMany(c => c.Responders)
            .WithOne() // Responder model has no navigation back to incident record
            .HasForeignKey(r => r.IncidentId);
        
        // Owned types have no key of their own; their columns sit in the Events row beside the
        // owner's columns.
        modelBuilder.Entity<SyntheticEvent>().OwnsOne(e => e.Phone);
        modelBuilder.Entity<SyntheticEvent>().OwnsOne(e => e.Radio);
        modelBuilder.Entity<SyntheticEvent>().OwnsOne(e => e.StatusCad);
        modelBuilder.Entity<SyntheticEvent>().OwnsOne(e => e.StatusPhone);
        modelBuilder.Entity<SyntheticEvent>().OwnsOne(e => e.StatusRadio);
    }
}

public class SyntheticEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string? CoordinationId { get; set; }
    
    public CADIncidentRecord? Cad { get; set; }

    public DataStatus StatusCad { get; set; } = new DataStatus();
    
    public CFSAudioInfo? Phone { get; set; }

    public DataStatus StatusPhone { get; set; } = new DataStatus();

    public CFSAudioInfo? Radio { get; set; }

    public DataStatus StatusRadio { get; set; } = new DataStatus();

    /// <summary>
    /// Returns true only when all three statuses report an upload, even if Cad, Phone or Radio is
    /// null.
    /// </summary>
    public bool AllSuccessfullyUploaded()
    {
        return StatusCad.SuccessfullyUploaded && StatusPhone.SuccessfullyUploaded && StatusRadio.SuccessfullyUploaded;
    }

    
    /// <summary>
    /// Per-source upload state. New instances start not uploaded, with DeferForRuns at 1 and
    /// DeferSupplementation true.
    /// </summary>
    public class DataStatus
    {
        public bool SuccessfullyUploaded { get; set; }
        public uint DeferForRuns { get; set; } = 1;
        public bool DeferSupplementation { get; set; } = true;
    }
}
