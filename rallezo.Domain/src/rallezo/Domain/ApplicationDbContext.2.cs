/*
 * Exposes every stored table of the tool as Entity Framework Core sets and shapes the model when
 * it is built. OnModelCreating stores the DisplayNames dictionaries of quick instrumentations and
 * section print defaults as JSON text in a single column. It also adds unique indexes that reject
 * duplicate section defaults, paper keys and print configurations at the database.
 */
using rallezo.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace rallezo.Domain;

public class ApplicationDbContext : DbContext
{
    /// <summary>
    /// All provider and connection settings come in through the options; the constructor adds
    /// nothing of its own.
    /// </summary>
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
        : base(options)
    {

    }


    public virtual DbSet<Setting> Settings { get; set; }

    public virtual DbSet<Family> Families { get; set; }
    public virtual DbSet<FamilyName> FamilyNames { get; set; }

    public virtual DbSet<Section> Sections { get; set; }
    public virtual DbSet<SectionName> SectionNames { get; set; }
    public virtual DbSet<SectionAbbreviation> SectionAbbreviations { get; set; }

    public virtual DbSet<Instrument> Instruments { get; set; }
    public virtual DbSet<InstrumentName> InstrumentNames { get; set; }
    public virtual DbSet<InstrumentAbbreviation> InstrumentAbbreviations { get; set; }
    public virtual DbSet<SectionPrintDefault> SectionPrintDefaults { get; set; }
    public virtual DbSet<PaperUse> Papers { get; set; }
    public virtual DbSet<PrintConfiguration> PrintConfigurations { get; set; }

    public virtual DbSet<FileNameComponent> FileNameComponents { get; set; }
    public virtual DbSet<QuickInstrumentation> QuickInstrumentations { get; set; }

    public virtual DbSet<Entities.Canvas.CanvasTemplateType> CanvasTemplateTypes { get; set; }
    public virtual DbSet<Entities.Canvas.CanvasTemplate> CanvasTemplates { get; set; }
    public virtual DbSet<Entities.Canvas.CanvasObject> CanvasObjects { get; set; }
    public virtual DbSet<Entities.Canvas.RectangularCanvasObject> RectangularCanvasObjects { get; set; }
    public virtual DbSet<Entities.Canvas.TextFormattingCanvasObject> TextFormattingCanvasObjects { get; set; }
    public virtual DbSet<Entities.Canvas.TextCanvasObject> TextCanvasObjects { get; set; }
    public virtual DbSet<Entities.Canvas.PartInstrumentsCanvasObject> PartInstrumentsCanvasObjects { get; set; }
    public virtual DbSet<Entities.Canvas.PartNumbersCanvasObject> PartNumbersCanvasObjects { get; set; }
    public virtual DbSet<Entities.Canvas.WorkDetailsCanvasObject> WorkDetailsCanvasObjects { get; set; }
    public virtual DbSet<Entities.Canvas.ImageCanvasObject> ImageCanvasObjects { get; set; }
    public virtual DbSet<Entities.Canvas.RectangleCanvasObject> RectangleCanvasObjects { get; set; }

    public virtual DbSet<Entities.AppliedDataMigration> AppliedDataMigrations { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The null options are passed explicitly because a lambda used as an expression tree
        // cannot leave optional arguments out, so both directions use the serializer's defaults. A
        // dictionary holding key "a" with value "b" is stored as {"a":"b"}, and a stored text of
        // null reads back as an empty dictionary rather than a null one.
        modelBuilder.Entity<QuickInstrumentation>()
            .Property(e => e.DisplayNames)
            .HasConversion(
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                v => JsonSerializer.Deserialize<Dictionary<string, string>>(v, (JsonSerializerOptions?)null) ?? new Dictionary<string, string>());

        // Uses the same conversion as quick instrumentations, so a change to either one should be
        // made to both.
        modelBuilder.Entity<SectionPrintDefault>()
            .Property(e => e.DisplayNames)
            .HasConversion(
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                v => JsonSerializer.Deserialize<Dictionary<string, string>>(v, (JsonSerializerOptions?)null) ?? new Dictionary<string, string>());

        // The same name may appear under different sections, but one section cannot hold two
        // defaults with the same name.
        modelBuilder.Entity<SectionPrintDefault>()
            .HasIndex(item => new { item.SectionId, item.Name })
            .IsUnique();

        modelBuilder.Entity<PaperUse>()
            .HasIndex(paper => paper.BuiltInKey)
            .IsUnique();

        // Each paper can have at most one configuration per print type; adding a second one makes
        // SaveChanges fail.
        modelBuilder.Entity<PrintConfiguration>()
            .HasIndex(item => new { item.PaperId, item.PrintType })
            .IsUnique();
    }
}
