/*
 * Maps the library's entities to tables through Entity Framework Core. Each DbSet exposes one
 * entity type for querying and saving. OnModelCreating spells out how PartPrintOverride rows
 * relate to their section default, instrument and paper, and what happens to them when those rows
 * are deleted. The database provider and connection come entirely from the options handed to the
 * constructor.
 */
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using Microsoft.EntityFrameworkCore;

namespace rallezo.Domain;

public class ApplicationDbContext : DbContext
{
    /// <summary>
    /// The options decide the provider and connection. The design-time factory, for example, passes
    /// options built for a SQLite file, and nothing here chooses or overrides them.
    /// </summary>
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
        : base(options)
    {
    }

    public virtual DbSet<Setting> Settings { get; set; }
    /// <summary>
    /// The null-forgiving initializer only quiets nullable warnings. DbContext assigns every DbSet
    /// property itself when it is constructed.
    /// </summary>
    public virtual DbSet<Family> Families { get; set; } = null!;
    public virtual DbSet<FamilyName> FamilyNames { get; set; } = null!;
    public virtual DbSet<Ensemble> Ensembles { get; set; } = null!;
    public virtual DbSet<EnsembleName> EnsembleNames { get; set; } = null!;
    public virtual DbSet<InstrumentationParsingScheme> InstrumentationParsingSchemes { get; set; } = null!;
    public virtual DbSet<InstrumentationParsingSegment> InstrumentationParsingSegments { get; set; } = null!;
    public virtual DbSet<Section> Sections { get; set; } = null!;
    public virtual DbSet<SectionName> SectionNames { get; set; } = null!;
    public virtual DbSet<SectionAbbreviation> SectionAbbreviations { get; set; } = null!;
    public virtual DbSet<SectionNamingGroup> SectionNamingGroups { get; set; } = null!;
    public virtual DbSet<Instrument> Instruments { get; set; } = null!;
    public virtual DbSet<SectionInstrument> SectionInstruments { get; set; } = null!;
    public virtual DbSet<InstrumentName> InstrumentNames { get; set; } = null!;
    public virtual DbSet<InstrumentAbbreviation> InstrumentAbbreviations { get; set; } = null!;
    public virtual DbSet<SectionPrintDefault> SectionPrintDefaults { get; set; } = null!;
    public virtual DbSet<PartPrintOverride> PartPrintOverrides { get; set; } = null!;
    public virtual DbSet<PaperUse> Papers { get; set; } = null!;
    public virtual DbSet<PrintConfiguration> PrintConfigurations { get; set; } = null!;
    public virtual DbSet<FileNameComponent> FileNameComponents { get; set; } = null!;
    public virtual DbSet<FileNamingProfile> FileNamingProfiles { get; set; } = null!;
    public virtual DbSet<QuickInstrumentation> QuickInstrumentations { get; set; } = null!;
    public virtual DbSet<CanvasTemplateType> CanvasTemplateTypes { get; set; } = null!;
    public virtual DbSet<CanvasTemplate> CanvasTemplates { get; set; } = null!;
    public virtual DbSet<CanvasObject> CanvasObjects { get; set; } = null!;
    public virtual DbSet<RectangularCanvasObject> RectangularCanvasObjects { get; set; } = null!;
    public virtual DbSet<TextFormattingCanvasObject> TextFormattingCanvasObjects { get; set; } = null!;
    public virtual DbSet<TextCanvasObject> TextCanvasObjects { get; set; } = null!;
    public virtual DbSet<PartInstrumentsCanvasObject> PartInstrumentsCanvasObjects { get; set; } = null!;
    public virtual DbSet<PartNumbersCanvasObject> PartNumbersCanvasObjects { get; set; } = null!;
    public virtual DbSet<PageNumbersCanvasObject> PageNumbersCanvasObjects { get; set; } = null!;
    public virtual DbSet<WorkDetailsCanvasObject> WorkDetailsCanvasObjects { get; set; } = null!;
    public virtual DbSet<ImageCanvasObject> ImageCanvasObjects { get; set; } = null!;
    public virtual DbSet<RectangleCanvasObject> RectangleCanvasObjects { get; set; } = null!;
    public virtual DbSet<OvalCanvasObject> OvalCanvasObjects { get; set; } = null!;
    public virtual DbSet<LineCanvasObject> LineCanvasObjects { get; set; } = null!;
    public virtual DbSet<FreeformCanvasObject> FreeformCanvasObjects { get; set; } = null!;
    public virtual DbSet<FreeformLineCanvasObject> FreeformLineCanvasObjects { get; set; } = null!;
    public virtual DbSet<CutCanvasObject> CutCanvasObjects { get; set; } = null!;
    public virtual DbSet<ExcerptCanvasObject> ExcerptCanvasObjects { get; set; } = null!;
    public virtual DbSet<AppliedDataMigration> AppliedDataMigrations { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // All explicit configuration covers PartPrintOverride; every other entity is mapped by
        // convention.
        modelBuilder.Entity<PartPrintOverride>(entity =>
        {
            // Deleting a SectionPrintDefault also deletes its part overrides, which it reaches
            // through its PartOverrides collection.
            entity.HasOne(o => o.SectionPrintDefault)
                  .WithMany(d => d.PartOverrides)
                  .HasForeignKey(o => o.SectionPrintDefaultId)
                  .OnDelete(DeleteBehavior.Cascade);

            // WithMany() takes no argument, so Instrument has no collection of overrides. Deleting
            // an instrument still removes every override that points at it.
            entity.HasOne(o => o.Instrument)
                  .WithMany()
                  .HasForeignKey(o => o.InstrumentId)
                  .OnDelete(DeleteBehavior.Cascade);

            // Restrict refuses to delete a paper while any override still references it. Those
            // overrides must be removed or pointed at another paper first.
            entity.HasOne(o => o.Paper)
                  .WithMany()
                  .HasForeignKey(o => o.PaperId)
                  .OnDelete(DeleteBehavior.Restrict);
        });
    }
}
