/*
 * Maps the library's entities to tables through Entity Framework Core. Each DbSet exposes one
 * entity type for querying and saving. OnModelCreating spells out how PartPrintOverride rows
 * relate to their section default, instrument and paper, and what happens to them when those rows
 * are deleted. It also stores display names and copy numbering as JSON text, seeds the built-in
 * ensemble, and adds the unique indexes, shared canvas columns and delete rules of the other
 * tables. The database provider and connection come entirely from the options handed to the
 * constructor.
 */
using rallezo.Domain.EfConverters;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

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

        modelBuilder.Entity<SectionPrintDefault>()
            .Property(e => e.CopyNumbering)
            .HasConversion(new JsonValueConverter<CopyNumberingSettings?>());

        modelBuilder.Entity<PartPrintOverride>()
            .Property(e => e.CopyNumbering)
            .HasConversion(new JsonValueConverter<CopyNumberingSettings?>());

        // The built-in ensemble exists from the first migration on, since new sections and quick
        // instrumentations point at it by default.
        modelBuilder.Entity<Ensemble>().HasData(BuiltInEnsembles.Ensembles);
        modelBuilder.Entity<EnsembleName>().HasData(BuiltInEnsembles.Names);

        modelBuilder.Entity<FileNamingProfile>()
            .HasIndex(profile => profile.EnsembleId)
            .IsUnique();

        // Only one default scheme per ensemble; any number of other schemes.
        modelBuilder.Entity<InstrumentationParsingScheme>()
            .HasIndex(scheme => scheme.EnsembleId)
            .IsUnique()
            .HasDatabaseName("IX_InstrumentationParsingSchemes_EnsembleID_Default")
            .HasFilter("IsDefault = 1");

        modelBuilder.Entity<InstrumentationParsingSegment>()
            .HasIndex(segment => new { segment.SchemeId, segment.Order })
            .IsUnique();

        // At most one section of an ensemble holds each role other than None.
        modelBuilder.Entity<Section>()
            .HasIndex(section => new { section.EnsembleId, section.Role })
            .IsUnique()
            .HasFilter("\"Role\" <> 0");

        // An instrument belongs to a section at most once.
        modelBuilder.Entity<SectionInstrument>()
            .HasKey(membership => new { membership.SectionId, membership.InstrumentId });

        // An ensemble or naming group that sections still use cannot be deleted.
        modelBuilder.Entity<Section>()
            .HasOne(section => section.Ensemble)
            .WithMany(ensemble => ensemble.Sections)
            .HasForeignKey(section => section.EnsembleId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<Section>()
            .HasOne(section => section.SectionNamingGroup)
            .WithMany(group => group.Sections)
            .HasForeignKey(section => section.SectionNamingGroupId)
            .OnDelete(DeleteBehavior.Restrict);

        // Cuts, shapes and lines keep their same-named settings in shared columns of the one
        // CanvasObjects table.
        modelBuilder.Entity<ShapeCanvasObject>(entity =>
        {
            entity.Property(o => o.StrokeHexColor).HasColumnName(nameof(ShapeCanvasObject.StrokeHexColor));
            entity.Property(o => o.FillHexColor).HasColumnName(nameof(ShapeCanvasObject.FillHexColor));
            entity.Property(o => o.StrokeWidth).HasColumnName(nameof(ShapeCanvasObject.StrokeWidth));
        });

        modelBuilder.Entity<CutCanvasObject>(entity =>
        {
            entity.Property(o => o.StrokeHexColor).HasColumnName(nameof(CutCanvasObject.StrokeHexColor));
            entity.Property(o => o.FillHexColor).HasColumnName(nameof(CutCanvasObject.FillHexColor));
            entity.Property(o => o.StrokeWidth).HasColumnName(nameof(CutCanvasObject.StrokeWidth));
        });

        modelBuilder.Entity<LineCanvasObject>(entity =>
        {
            entity.Property(o => o.LineStyle).HasColumnName(nameof(LineCanvasObject.LineStyle));
            entity.Property(o => o.StartArrowHead).HasColumnName(nameof(LineCanvasObject.StartArrowHead));
            entity.Property(o => o.EndArrowHead).HasColumnName(nameof(LineCanvasObject.EndArrowHead));
        });

        modelBuilder.Entity<FreeformLineCanvasObject>(entity =>
        {
            entity.Property(o => o.LineStyle).HasColumnName(nameof(FreeformLineCanvasObject.LineStyle));
            entity.Property(o => o.StartArrowHead).HasColumnName(nameof(FreeformLineCanvasObject.StartArrowHead));
            entity.Property(o => o.EndArrowHead).HasColumnName(nameof(FreeformLineCanvasObject.EndArrowHead));
        });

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

            // Deleting a paper clears it from the overrides that name it, so they fall back to
            // their section default's paper.
            entity.HasOne(o => o.Paper)
                  .WithMany()
                  .HasForeignKey(o => o.PaperId)
                  .OnDelete(DeleteBehavior.SetNull);
        });
    }
}
